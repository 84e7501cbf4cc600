// Stand-in for the front program: its in-memory orders, payments and popup answers.
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.View;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FrontHost
{
    public class Order : IOrder
    {
        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; set; }
        public DateTime OpenTime { get; } = DateTime.Now;
        public decimal ResultSum => ItemList.Sum(a => a.Sum);
        public List<Item> ItemList { get; } = new List<Item>();
        public List<Payment> PaymentList { get; } = new List<Payment>();
        public IEnumerable<IOrderItem> Items => ItemList;
        public IEnumerable<IPaymentItem> Payments => PaymentList;
    }

    public class Item : IOrderItem
    {
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public decimal Sum { get; set; }
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class Payment : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
    }

    /// <summary>
    /// What a popup read: a swiped track or a typed number.
    /// </summary>
    public class Input : ICardInputResult, INumericStringInputResult, IBarcodeInputResult
    {
        public string Track2 { get; set; }
        public string NumericString { get; set; }
        public string Barcode { get; set; }
    }

    public class Subscription : IDisposable
    {
        private readonly Action dispose;

        public Subscription(Action dispose)
        {
            this.dispose = dispose;
        }

        public void Dispose()
        {
            dispose();
        }
    }
}
