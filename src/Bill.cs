/*
 * Carries an order's bill data, which the plugin gets from Methods.GetBill, logs as JSON and
 * passes to BPOS.Payment.
 */
namespace Resto.Front.Api.BonusBagPlugin
{
    public class Bill
    {
        public int totalSum { get; set; }
        public int orderLen { get; set; }
        public string billNum { get; set; }
        public string billDate { get; set; }
        public GoodList goodList { get; set; }
    }
}
