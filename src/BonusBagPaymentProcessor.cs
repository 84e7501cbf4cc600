/*
 * Connects the host's external payment flow to a bonus-card service. CollectData reads a card
 * through a CardWindow dialog on the WPF dispatcher, asks BPOS for its balance and keeps a
 * per-order BPOSData record in Storage. OnPaymentAdded later reads that record and asks the
 * cashier whether to accrue or spend. Accruing deletes the payment item, which leaves the record
 * for the cheque-printing handler in BonusBagPlugin to accrue. Spending calls BPOS.Payment and
 * resizes the payment to the allowed amount. ReturnPayment, which EmergencyCancelPayment also
 * uses, reverses the transaction through BPOS.CashBack using the stored rrn.
 */
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using Resto.Front.Api.V5.Data.Organization;
using System.Windows;
using Resto.Front.Api.V5.Data.Common;

namespace Resto.Front.Api.BonusBagPlugin
{
    public sealed class BonusBagPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the host's cross-domain
        /// proxy to the processor does not expire while the plugin is loaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
        public string PaymentSystemKey
        {
            get { return "BonusBag"; }
        }
        public string PaymentSystemName
        {
            get { return "САКВОЯЖ Бонус"; }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            PluginContext.Log.Info("Collect data for order " + orderId.ToString());
            try
            {
                // Drops any record left from an earlier collection for this order, so the card
                // read now is the one later steps use.
                Storage.RemoveData(orderId);
                String card_number = null;

                // Invoke runs the modal dialog synchronously on the WPF UI thread; that thread may
                // be one that BonusBagPlugin.InitializeUiDispatcher started. card_number is
                // therefore assigned before Invoke returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CardWindow c = new CardWindow();
                    
                    c.ShowDialog();
                    card_number = c.Track;
                });


                // A null Track from the dialog stops the payment with a failure that the host
                // reports.
                if (card_number == null)
                    throw new PaymentActionFailedException("Карта не считана");

                PluginContext.Log.Info(card_number);
                String err = null;
                // GetBalance signals errors with negative codes, which GetErrorMessageString turns
                // into text; err receives the service's result text.
                Int32 bal = BPOS.GetBalance(card_number, out err);
                PluginContext.Log.Info("Result of get balance: " + bal);

                bool offline = false;
                // The error path runs for a negative code or for empty result text. For -501 the
                // code shows a no-connection warning and continues in offline mode. Example: bal =
                // -501 gives offline = true, and the record is stored with balance -501. Any other
                // case fails with BPOS's message for the code, or with a generic one when that
                // message is empty.
                if (bal < 0 || String.IsNullOrEmpty(err))
                {
                    if (bal == -501)
                    {
                        string mess = "Нет связи с сервером. Начисление бонусов за данную покупку будет проведено автоматически после восстановления соединения";
                        PluginContext.Operations.AddWarningMessage(mess, "САКВОЯЖ Бонус");
                        offline = true;
                    }
                    else
                    {
                        String errorMessage = BPOS.GetErrorMessageString(bal);
                        if (string.IsNullOrEmpty(errorMessage))
                        {
                            errorMessage = "Ошибка";
                        }

                        throw new PaymentActionFailedException(errorMessage);
                    }
                }

                // Keyed by order id. OnPaymentAdded reads the offline flag from this record, and
                // the later spend and rrn updates go into it.
                Storage.AddData(new BPOSData
                {
                    card_number = card_number,
                    balance = bal,
                    order = orderId,
                    offline = offline
                });
            }
            catch (PaymentActionFailedException em)
            {
                PluginContext.Log.Error(em.Message);
                throw;
            }
            catch (Exception em)
            {
                // Any other exception is logged in full and rethrown as
                // PaymentActionFailedException, so the host sees the same failure type as on the
                // explicit paths.
                PluginContext.Log.Error(em.ToString());
                throw new PaymentActionFailedException(em.Message);
            }
        }

        public void Dispose()
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            // An emergency cancel is handled exactly like a return, so it also sets
            // operation_in_progress and reverses through CashBack.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context, progressBar);
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            PluginContext.Log.Info("OnPaymentAdded");
            try
            {
                // If CollectData stored no record, data is null and the next line throws. The
                // catch at the end then shows the error and removes the payment item.
                BPOSData data = Storage.GetData(order.Id);
                var items = new List<string>
                {
                    "Начислить",
                    "Списать"
                };
                // Defaults to accrue, so an offline card skips the chooser and always takes the
                // accrue path. The code treats chooser result 0 as accrue, -1 as cancelled, and
                // any other value (1 here) as spend.
                int action = 0;
                if (!data.offline)
                {
                    action = viewManager.ShowChooserPopup("Выберите действие:", items, -1, ButtonWidth.Third);
                }
                if (action == 0)
                {
                    if(!data.offline)
                        PluginContext.Operations.AddNotificationMessage("По карте " + data.card_number + " будет произведено начисление бонусов", "САКВОЯЖ Бонус");
                    OrderWatcher.Orders.RemoveAll(a => a == order.Id);
                    // No sum is taken from the card when accruing, so the payment item is removed
                    // under the configured PIN. The record stays with spend unset, and
                    // CashChequePrinting accrues on it when the cheque prints.
                    operationService.DeletePaymentItem(paymentItem, order, operationService.AuthenticateByPin(Properties.Settings.Default.pin));
                    return;
                }
                else if (action == -1)
                {
                    // This plain exception goes to the general catch below, which shows the
                    // message and removes the payment item just like a failure.
                    throw new Exception("Действие отменено");
                }
                Bill b = Methods.GetBill(order.Id);
                PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(b));

                string result;
                // Mode 1 requests a spend; CashChequePrinting uses mode 0 for accrual. balance
                // returns the amount the server allows, which the code divides by 100 below.
                var val = BPOS.Payment(data.card_number, 1, order.Id, b, out result, out string rrn, out int balance);
                if (val < 0)
                    throw new PaymentActionFailedException(BPOS.GetErrorMessageString(val));
                // Marks the order as spend once the server took bonuses, so CashChequePrinting will
                // not also accrue bonuses on it; a refused or zero spend earns instead.
                if (balance > 0)
                    Storage.SetSpend(order.Id);
                PluginContext.Log.Info(result);
                // The rrn is what ReturnPayment and the order watcher handlers pass to
                // BPOS.CashBack to reverse this transaction.
                Storage.SetRRN(order.Id, rrn);

                // Prints the service's response text as a slip, one left-aligned line per
                // non-empty line.
                printer.Print(new ReceiptSlip { Doc = BonusBagPlugin.GenerateDoc(result) });

                if (balance > 0)
                {
                    // The server figure is divided by 100 before it is used as a sum. For example,
                    // 45000 becomes 450.00.
                    decimal max_spend = ((decimal)balance / 100);

                    // Caps spending so at least min_sum remains to be paid, and at 0 when the bill is
                    // below min_sum. Example: a bill of 500 with min_sum 100 and a balance of 450
                    // gives a spend of 400.
                    if ((order.ResultSum - max_spend) < Properties.Settings.Default.min_sum)
                    {
                        max_spend = Math.Max(0, order.ResultSum - Properties.Settings.Default.min_sum);
                    }

                    // The payment item becomes exactly the spend amount. When the cap above yields
                    // 0, the item is set to 0 rather than removed.
                    operationService.ChangePaymentItemSum(max_spend, max_spend, max_spend, paymentItem, order, operationService.AuthenticateByPin(Properties.Settings.Default.pin));
                }
                else
                {
                    // A zero or negative spend allowance falls back to accrual, in the same way as
                    // choosing accrue above.
                    PluginContext.Operations.AddNotificationMessage("По карте " + data.card_number + " будет произведено начисление бонусов", "САКВОЯЖ Бонус");
                    OrderWatcher.Orders.RemoveAll(a => a == order.Id);
                    operationService.DeletePaymentItem(paymentItem, order, operationService.AuthenticateByPin(Properties.Settings.Default.pin));
                }
            }
            catch (Exception em)
            {
                // Every failure, cancellation included, ends here. The error is shown and the
                // payment item is deleted, and nothing is rethrown to the host.
                PluginContext.Log.Error(em.ToString());
                PluginContext.Operations.AddErrorMessage(em.Message, "САКВОЯЖ Бонус");
                OrderWatcher.Orders.RemoveAll(a => a == order.Id);
                operationService.DeletePaymentItem(paymentItem, order, operationService.AuthenticateByPin(Properties.Settings.Default.pin));
            }
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {          
            // Always returns false and does nothing else.
            return false;
        }

        /// <summary>
        /// Does nothing; bonuses are taken in OnPaymentAdded when the payment item is added.
        /// </summary>
        public void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar)
        {
            // The flag makes Watcher_OnOrderDeleted and Watcher_OnPaymentTypeDeleted return early
            // while the return runs, so they don't issue a second CashBack. The finally block
            // clears it on every outcome.
            BonusBagPlugin.operation_in_progress = true;
            PluginContext.Log.Info("Return payment");
            try
            {
                // A null orderId throws here. The general catch turns that into a
                // PaymentActionFailedException.
                BPOSData data = Storage.GetData(orderId.Value);
                String result = null;

                OrderWatcher.Orders.RemoveAll(a => a == orderId.Value);
                var val = BPOS.CashBack(data.rrn, data.card_number, out result);

                // The response slip is printed before the result code is checked, so it also
                // prints for a failed return.
                if (!String.IsNullOrEmpty(result))
                    printer.Print(new ReceiptSlip { Doc = BonusBagPlugin.GenerateDoc(result) });

                // Any non-zero result counts as failure. The record is then kept, because only the
                // line after this check removes it.
                if (val != 0)
                {
                    throw new PaymentActionFailedException("Возврат неуспешен");
                }

                Storage.RemoveData(orderId.Value);
            }
            catch (PaymentActionFailedException em)
            {
                PluginContext.Log.Error(em.Message);
                throw;
            }
            catch (Exception em)
            {
                PluginContext.Log.Error(em.ToString());
                throw new PaymentActionFailedException(em.Message);
            }
            finally
            {
                BonusBagPlugin.operation_in_progress = false;
            }
        }
    }
}
