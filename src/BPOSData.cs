using System;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// The card and bonus operation stored per order by Storage.
    /// </summary>
    public class BPOSData
    {
        public string card_number { get; set; }
        public int balance { get; set; }
        public Guid order { get; set; }
        public bool offline { get; set; }
        /// <summary>
        /// 1 when the order spends bonuses, 0 when it earns them.
        /// </summary>
        public int spend { get; set; }
        public string rrn { get; set; }
    }
}
