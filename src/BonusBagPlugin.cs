/*
 * Acts as the plugin entry point. The constructor registers four buttons, handlers for session
 * opening, session closing and cheque printing, an OrderWatcher and the payment processor. It
 * pushes each subscription on a stack, which Dispose unwinds in reverse before saving Storage.
 * CashChequePrinting accrues bonuses through BPOS.Payment mode 0 for orders whose stored record
 * has spend = 0. The watcher's order-deleted and payment-deleted events reverse stored
 * transactions through CashBack unless operation_in_progress is set. Session opening writes the
 * current time to a "date" file, which both reports use as the start of their period, and session
 * closing clears Storage. InitializeUiDispatcher gives the CardWindow dialogs a WPF dispatcher
 * when the host has none.
 */
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Threading;
using System.Windows;
using System.Threading;


namespace Resto.Front.Api.BonusBagPlugin
{
    [PluginLicenseModuleId(21034918)]
    public class BonusBagPlugin : IFrontPlugin
    {
        /// <summary>
        /// The first active payment type tied to this plugin's processor, or null when the host
        /// lists none.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                return PluginContext.Operations.GetActivePaymentTypes(paymentProcessor).FirstOrDefault();
            }
        }

        /// <summary>
        /// Set only by BonusBagPaymentProcessor.ReturnPayment for the length of a return. Both
        /// watcher handlers check it first.
        /// </summary>
        public static bool operation_in_progress { get; set; }
        static BonusBagPaymentProcessor paymentProcessor;
        /// <summary>
        /// Enables the manual card-number tab in ShowBalance's input popup.
        /// </summary>
        public static bool debug = true;
        /// <summary>
        /// A stack, so Dispose releases subscriptions in the reverse order of their creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;

        public void Dispose()
        {
            // Unwinding in reverse removes the payment-system registration before the processor is
            // disposed, and removes the OrderChanged subscription before the watcher is disposed.
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            // Saves the order records after the handlers are gone, so no handler changes them
            // during the save.
            Storage.Save();
            if (uiThread != null)
                ShutdownUiDispatcher();
        }

        private Object lock_object = new Object();
        /// <summary>
        /// The UI thread that InitializeUiDispatcher started; null when the host owns the
        /// Application or the start failed before it.
        /// </summary>
        private static Thread uiThread;

        public BonusBagPlugin()
        {
            subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("BonusBagPlugin started...");
            try
            {
               
                subscriptions.Push(PluginContext.Integration.AddButton("САКВОЯЖ Бонус - показать баланс", ShowBalance));
                subscriptions.Push(PluginContext.Integration.AddButton("САКВОЯЖ Бонус - краткий отчет", Report));
                subscriptions.Push(PluginContext.Integration.AddButton("САКВОЯЖ Бонус - отчет", SummaryReport));
                subscriptions.Push(PluginContext.Integration.AddButton("САКВОЯЖ Бонус - проверка карты", TestCard));
                subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionClosing(CafeSessionClosing));
                subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionOpening(CafeSessionOpening));
                subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashChequePrinting));


                OrderWatcher w = new OrderWatcher();
                subscriptions.Push(w);
                // The watcher is pushed before its OrderChanged subscription, so on disposal the
                // subscription ends first and only then is the watcher disposed.
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(w));
                w.OnOrderDeleted += Watcher_OnOrderDeleted;
                w.OnPaymentTypeDeleted += Watcher_OnPaymentTypeDeleted;

                paymentProcessor = new BonusBagPaymentProcessor();
                subscriptions.Push(paymentProcessor);
                subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));

                // Runs last and blocks until a UI dispatcher is running, so Application.Current
                // exists before any CardWindow is shown.
                InitializeUiDispatcher();
            }
            catch(Exception em)
            {
                // Only logs. Subscriptions pushed before the failure stay on the stack, and
                // Dispose releases them later.
                PluginContext.Log.Error(em.ToString());
            }
        }

        /// <summary>
        /// Reverses any stored transaction of a deleted order, whether it was a spend or an
        /// accrual. The record is removed only when CashBack returns 0.
        /// </summary>
        private void Watcher_OnOrderDeleted(object sender, IOrder e)
        {
            if (operation_in_progress)
                return;
            try
            {
                var data = Storage.GetData(e.Id);
                if (data != null)
                {
                    PluginContext.Log.Info("Возврат бонусов");
                    String result = null;
                    // Without an rrn there is no transaction to reverse, and the record is left in
                    // place.
                    if (String.IsNullOrEmpty(data.rrn))
                        return;
                    if (BPOS.CashBack(data.rrn, data.card_number, out result) != 0)
                    {
                        PluginContext.Log.Error("Не удалось вернуть бонусы");
                        return;
                    }
                    PluginContext.Log.Info("Бонусы возвращены");
                    Storage.RemoveData(e.Id);
                }
            }
            catch (Exception em)
            {
                PluginContext.Log.Error(em.ToString());
            }
        }

        /// <summary>
        /// Only records marked spend == 1 are reversed. Accrual is posted at cheque printing, so it
        /// is not reversed here.
        /// </summary>
        private void Watcher_OnPaymentTypeDeleted(object sender, IOrder e)
        {
            if (operation_in_progress)
                return;

            try
            {
                var data = Storage.GetData(e.Id);
                if (data != null && data.spend == 1)
                {
                    PluginContext.Log.Info("Возврат бонусов");
                    String result = null;
                    if (String.IsNullOrEmpty(data.rrn))
                        return;
                    if (BPOS.CashBack(data.rrn, data.card_number, out result) != 0)
                    {
                        PluginContext.Log.Error("Не удалось вернуть бонусы");
                        return;
                    }
                    PluginContext.Log.Info("Бонусы возвращены");
                    Storage.RemoveData(e.Id);
                }
            }
            catch (Exception em)
            {
                PluginContext.Log.Error(em.ToString());
            }
        }

        public void CafeSessionOpening(IReceiptPrinter printer, IProgressBar pb)
        {
            // Overwrites the "date" file each time a session opens. Report and SummaryReport read
            // it back as the start of their period.
            using (StreamWriter f = new StreamWriter(System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "date")))
            {
                // Written in the current culture's format, which DateTime.Parse in the reports
                // reads back under the same culture.
                f.WriteLine(DateTime.Now.ToString());
            }
        }

        public CashCheque CashChequePrinting(Guid orderId)
        {
            try
            {
                var data = Storage.GetData(orderId);
                // The order is taken out of the watcher's list before any check, whether or not a
                // record exists.
                OrderWatcher.Orders.RemoveAll(a => a == orderId);
                if (data != null)
                {
                    // spend is set to 1 only after a successful spend in OnPaymentAdded. Any other
                    // order with a card record earns bonuses here instead.
                    if (data.spend == 0)
                    {
                        Bill b = Methods.GetBill(orderId);
                        PluginContext.Log.Info(Newtonsoft.Json.JsonConvert.SerializeObject(b));

                        string result;
                        var val = BPOS.Payment(data.card_number, 0, orderId, b, out result, out string rrn, out int balance);
                        // The failure is shown to the cashier and null is returned, so no bonus
                        // text is added to the cheque.
                        if (val < 0)
                        {
                            PluginContext.Log.Info(BPOS.GetErrorMessageString(val));
                            PluginContext.Operations.AddErrorMessage(BPOS.GetErrorMessageString(val), "САКВОЯЖ Бонус");
                            return null;
                        }
                        // The rrn is stored before any text is printed, so Watcher_OnOrderDeleted
                        // can reverse this accrual later.
                        Storage.SetRRN(orderId, rrn);
                        PluginContext.Operations.AddNotificationMessage("Начисление бонусов успешно", "САКВОЯЖ Бонус");
                        if (string.IsNullOrEmpty(result))
                            return null;
                        PluginContext.Log.Info(result);
                        // Appends the service's response to the end of the printed cheque.
                        return new CashCheque { AfterCheque = GenerateDoc(result) };
                    }
                    else
                        return null;
                }
                return null;
            }
            catch (Exception em)
            {
                PluginContext.Log.Error(em.ToString());
                // Any exception gives the same null result as an order without a record.
                return null;
            }
        }

        public static XElement GenerateDoc(string receipt)
        {
            XElement doc = new XElement("doc");

            // Splitting on CR and LF with empty entries removed drops blank lines. For example,
            // "A\r\n\r\nB" gives two left elements, "A" and "B".
            foreach (String str in receipt.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                doc.Add(new XElement("left", str));
            }

            return doc;
        }

        public void CafeSessionClosing(IReceiptPrinter printer, IProgressBar pb)
        {
            // Clears every stored order record and persists the empty store. After this point the
            // watcher handlers find no record to reverse.
            Storage.RemoveAllData();
            Storage.Save();
        }

        /// <summary>
        /// Tries two card readers one after the other: the host's card popup, then the CardWindow
        /// dialog. The track each one returns is shown as a notification.
        /// </summary>
        public void TestCard(IViewManager vm, IReceiptPrinter printer, IProgressBar pb)
        {
            var res = vm.ShowInputPopup("Проведите картой", InputTypes.Card) as ICardInputResult;
            if(res == null)
            {
                PluginContext.Operations.AddErrorMessage("Карта не считана", "САКВОЯЖ Бонус");
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage(res.Track2, "САКВОЯЖ Бонус");
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                CardWindow c = new CardWindow();

                c.ShowDialog();

                PluginContext.Operations.AddNotificationMessage(c.Track, "САКВОЯЖ Бонус");

            });
        }

        public void Report(IViewManager vm, IReceiptPrinter printer, IProgressBar pb)
        {
            string fName = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "date");
            // Falls back to today's midnight when no session start is on file. For example, with
            // no file, a report at 15:00 covers 00:00 to 15:00.
            DateTime from = DateTime.Now.Date;
            if (System.IO.File.Exists(fName))
            {
                // Uses the time written by CafeSessionOpening, so the report covers the current
                // session up to now.
                from = DateTime.Parse(System.IO.File.ReadAllText(fName));
            }

            string receipt = BPOS.Report(from, DateTime.Now);

            printer.Print(new ReceiptSlip { Doc = GenerateDoc(receipt) });

            PluginContext.Operations.AddNotificationMessage("Отчет успешно напечатан", "САКВОЯЖ Бонус");
        }

        public void SummaryReport(IViewManager vm, IReceiptPrinter printer, IProgressBar pb)
        {
            string fName = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "date");
            // Same period rule as Report: from the last session start, or from today's midnight
            // when the file is missing.
            DateTime from = DateTime.Now.Date;
            if (System.IO.File.Exists(fName))
            {
                from = DateTime.Parse(System.IO.File.ReadAllText(fName));
            }

            string receipt = BPOS.ReportSummary(from, DateTime.Now);

            printer.Print(new ReceiptSlip { Doc = GenerateDoc(receipt) });

            PluginContext.Operations.AddNotificationMessage("Отчет успешно напечатан", "САКВОЯЖ Бонус");
        }

        public void ShowBalance(IViewManager vm, IReceiptPrinter printer, IProgressBar pb)
        {
            try
            {
                PluginContext.Log.Info("Проверка баланса");

                
                // Barcode and card-swipe tabs are always enabled; manual number entry is available
                // only while debug is true.
                ExtendedInputSettings settings = new ExtendedInputSettings()
                {
                    EnableBarcode = true,
                    EnableCardSlider = true,
                    TabTitleBarcode = "Штрих-код",
                    EnableNumericString = debug,
                    TabTitleNumericString = "Введите номер карты"
                };

                var data = vm.ShowExtendedNumericInputPopup("Считайте карту", "", settings);
                // Takes the first non-null of card track 2, barcode and typed number, depending on
                // which tab produced the result.
                var text = ((data as ICardInputResult)?.Track2)
                      ?? ((data as IBarcodeInputResult)?.Barcode)
                      ?? ((data as INumericStringInputResult)?.NumericString);

                if (text == null)
                {
                    PluginContext.Log.Warn("Карта не считана");
                    PluginContext.Operations.AddWarningMessage("Карта не считана", "САКВОЯЖ Бонус");
                    return;
                }

                PluginContext.Log.Info("Номер карты: " + text);


                String result; 
                var balance_result = BPOS.GetBalance(text, out result);

                PluginContext.Log.Info("Result if GetBalance: " + balance_result);

                // A non-negative code means success, yet the result text can still be null, and
                // that case is reported as a failed lookup.
                if (balance_result >= 0)
                {
                    if (result != null)
                    {
                        PluginContext.Log.Info(result);
                        printer.Print(new ReceiptSlip { Doc = GenerateDoc(result) });
                        // The yes/no popup only displays the balance text; the answer is ignored.
                        vm.ShowYesNoPopup("Баланс карты. Для закрытия нажмите одну из кнопок", result);
                    }
                    else
                    {
                        PluginContext.Log.Warn("Не удалось получить баланс");
                        PluginContext.Operations.AddWarningMessage("Не удалось получить баланс", "САКВОЯЖ Бонус");
                    }
                }
                else
                {
                    PluginContext.Log.Warn(BPOS.GetErrorMessageString(balance_result));
                    PluginContext.Operations.AddWarningMessage(BPOS.GetErrorMessageString(balance_result), "САКВОЯЖ Бонус");
                }

            }
            catch (Exception em)
            {
                PluginContext.Log.Error(em.ToString());
                PluginContext.Operations.AddWarningMessage("Не удалось получить баланс", "САКВОЯЖ Бонус");
            }
        }





        private static void InitializeUiDispatcher()
        {
            // When the host already has a WPF Application, its dispatcher is used and no thread is
            // started, so uiThread stays null.
            if (System.Windows.Application.Current != null)
            {
                return;
            }

            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // WPF needs an STA thread, so a dedicated one runs the Application's dispatcher
                // loop.
                uiThread = new Thread(() =>
                {
                    var app = new System.Windows.Application();
                    // Explicit shutdown keeps the dispatcher running after a CardWindow closes;
                    // otherwise closing the last window could end the Application.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;

                    StartupEventHandler startupHandler = null;
                    // Signals once when Run starts the Application and then detaches itself, so
                    // the handler does not stay attached to Startup.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Blocks the plugin constructor until the dispatcher is running. The event is
                // disposed only after this wait returns.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Stops the dispatcher and waits for its thread to exit. Called only for the thread that
        /// InitializeUiDispatcher started.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            System.Windows.Application.Current.Dispatcher.InvokeShutdown();
            // Join waits until app.Run returns on the UI thread, so the thread has finished before
            // disposal completes.
            System.Windows.Application.Current.Dispatcher.Thread.Join();
        }
    }
}
