using System.Collections.Generic;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// The order's items as sent in a Bill; sums are in hundredths.
    /// </summary>
    public class GoodList : List<GoodList.Good>
    {
        public class Good
        {
            public string name { get; set; }
            public decimal amount { get; set; }
            public int sum { get; set; }
        }
    }
}
