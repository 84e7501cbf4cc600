/*
 * Tracks which orders hold a payment of the plugin's payment type by keeping their ids in a static
 * list shared by every instance. OnNext runs for each order change: an update carrying a payment
 * whose type id matches BonusBagPlugin.PaymentType lists the order, and a later update without one
 * unlists it and raises OnPaymentTypeDeleted.
 */
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Common;
using Resto.Front.Api.V5.Data.Orders;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.BonusBagPlugin
{
    /// <summary>
    /// Watches order changes. Orders holds the orders that carry a bonus payment; an order that
    /// loses it raises OnPaymentTypeDeleted, a removed order raises OnOrderDeleted.
    /// </summary>
    public class OrderWatcher : IObserver<EntityChangedEventArgs<IOrder>>, IDisposable
    {
        public static List<Guid> Orders = new List<Guid>();

        public event EventHandler<IOrder> OnOrderDeleted;
        public event EventHandler<IOrder> OnPaymentTypeDeleted;

        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            IOrder order = value.Entity;
            if (value.EventType == EntityEventType.Removed)
            {
                // OnOrderDeleted fires for every removed order, whether or not its id was listed.
                Orders.RemoveAll(a => a == order.Id);
                OnOrderDeleted?.Invoke(this, order);
                return;
            }

            // While PaymentType is null nothing matches, so each listed order drops out on its
            // next update and raises OnPaymentTypeDeleted.
            var type = BonusBagPlugin.PaymentType;
            if (type != null && order.Payments.Any(a => a.Type.Id == type.Id))
            {
                if (!Orders.Contains(order.Id))
                    Orders.Add(order.Id);
            }
            else if (Orders.Remove(order.Id))
            {
                OnPaymentTypeDeleted?.Invoke(this, order);
            }
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnCompleted()
        {
        }

        public void Dispose()
        {
            OnOrderDeleted = null;
            OnPaymentTypeDeleted = null;
        }
    }
}
