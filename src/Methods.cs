/*
 * Turns a front order into the Bill that BPOS.Payment posts, reading the order by id through
 * PluginContext.Operations and copying each item's name, amount and sum.
 */
using Resto.Front.Api.V5;
using System;
using System.Linq;

namespace Resto.Front.Api.BonusBagPlugin
{
    public static class Methods
    {
        /// <summary>
        /// Builds the Bill of an order for BPOS.Payment; sums are in hundredths.
        /// </summary>
        public static Bill GetBill(Guid orderId)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            GoodList goods = new GoodList();
            foreach (var item in order.Items)
            {
                // Multiplying by 100 and casting truncates toward zero, so 12.345 becomes 1234;
                // totalSum is converted the same way.
                goods.Add(new GoodList.Good { name = item.Name, amount = item.Amount, sum = (int)(item.Sum * 100) });
            }

            return new Bill
            {
                totalSum = (int)(order.ResultSum * 100),
                orderLen = goods.Count,
                billNum = order.Number.ToString(),
                billDate = order.OpenTime.ToString("yyyy-MM-ddTHH:mm:ss"),
                goodList = goods
            };
        }
    }
}
