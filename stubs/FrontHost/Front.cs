// Stand-in for the front program: it loads the plug-in as the front does and runs typed
// commands through what the plug-in registered. One command a line; a popup reads its answer
// from the next line, an empty line reads nothing.
using Resto.Front.Api.BonusBagPlugin;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Common;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.View;
using Resto.Front.Api.V5.Exceptions;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FrontHost
{
    public class Front : IOperationService, IIntegrationService, INotificationService, IViewManager, IReceiptPrinter, ILog,
        IObservable<EntityChangedEventArgs<IOrder>>
    {
        private readonly string dataPath;
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly List<Tuple<string, Action<IViewManager, IReceiptPrinter, IProgressBar>>> buttons =
            new List<Tuple<string, Action<IViewManager, IReceiptPrinter, IProgressBar>>>();
        private readonly List<Action<IReceiptPrinter, IProgressBar>> sessionOpening = new List<Action<IReceiptPrinter, IProgressBar>>();
        private readonly List<Action<IReceiptPrinter, IProgressBar>> sessionClosing = new List<Action<IReceiptPrinter, IProgressBar>>();
        private readonly List<Func<Guid, CashCheque>> chequePrinting = new List<Func<Guid, CashCheque>>();
        private readonly List<IObserver<EntityChangedEventArgs<IOrder>>> observers = new List<IObserver<EntityChangedEventArgs<IOrder>>>();
        private IExternalPaymentProcessor processor;
        private PaymentType paymentType;
        private IFrontPlugin plugin;
        private int lastOrderNumber;

        public List<Order> Orders { get; } = new List<Order>();

        public Front(string dataPath, TextReader input, TextWriter output)
        {
            this.dataPath = Path.GetFullPath(dataPath);
            this.input = input;
            this.output = output;
        }

        public static void Main(string[] args)
        {
            Front front = new Front(args.Length > 0 ? args[0] : "data", Console.In, Console.Out);
            front.Load();
            front.Run();
        }

        public void Load()
        {
            PluginContext.Log = this;
            PluginContext.Operations = this;
            PluginContext.Integration = this;
            PluginContext.Notifications = this;
            plugin = new BonusBagPlugin();
        }

        /// <summary>
        /// Runs the commands up to quit or the end of the input, then unloads the plug-in.
        /// </summary>
        public void Run()
        {
            string line;
            while ((line = input.ReadLine()) != null && line.Trim() != "quit")
            {
                Execute(line);
            }
            try
            {
                plugin.Dispose();
            }
            catch (Exception em)
            {
                output.WriteLine("Unload failed: " + em.Message);
            }
        }

        public void Execute(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            try
            {
                Order order = words.Length > 1 && words[0] != "button" && words[0] != "order"
                    ? Orders.First(a => a.Number == int.Parse(words[1])) : null;
                switch (words[0])
                {
                    case "open":
                        sessionOpening.ToList().ForEach(a => a(this, null));
                        break;
                    case "close":
                        sessionClosing.ToList().ForEach(a => a(this, null));
                        break;
                    case "buttons":
                        for (int i = 0; i < buttons.Count; i++)
                            output.WriteLine((i + 1) + ". " + buttons[i].Item1);
                        break;
                    case "button":
                        buttons[int.Parse(words[1]) - 1].Item2(this, this, null);
                        break;
                    case "order":
                        order = new Order { Number = ++lastOrderNumber };
                        foreach (string price in words.Skip(1))
                            order.ItemList.Add(new Item { Name = "Item " + (order.ItemList.Count + 1), Amount = 1, Sum = decimal.Parse(price, CultureInfo.InvariantCulture) });
                        Orders.Add(order);
                        Changed(order, EntityEventType.Created);
                        output.WriteLine("Order " + order.Number);
                        break;
                    case "pay":
                        Pay(order);
                        break;
                    case "unpay":
                        order.PaymentList.RemoveAll(a => a.Type == paymentType);
                        Changed(order, EntityEventType.Updated);
                        break;
                    case "return":
                        Payment payment = order.PaymentList.First(a => a.Type == paymentType);
                        processor.ReturnPayment(payment.Sum, order.Id, paymentType.Id, Guid.NewGuid(), null, null, this, this, null, null);
                        order.PaymentList.Remove(payment);
                        Changed(order, EntityEventType.Updated);
                        output.WriteLine("Payment returned");
                        break;
                    case "cheque":
                        List<CashCheque> after = chequePrinting.Select(a => a(order.Id)).ToList();
                        Show(order);
                        after.Where(a => a != null && a.AfterCheque != null).ToList().ForEach(a => PrintDoc(a.AfterCheque));
                        break;
                    case "delete":
                        Orders.Remove(order);
                        Changed(order, EntityEventType.Removed);
                        break;
                    case "show":
                        Show(order);
                        break;
                    default:
                        output.WriteLine("Unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception em)
            {
                output.WriteLine("Failed: " + em.Message);
            }
        }

        /// <summary>
        /// As the front does: CollectData, then the payment item for what is left to pay, then
        /// OnPaymentAdded. CollectData's card window is WPF; where it cannot run, the failure is
        /// printed and the payment goes on with what is stored.
        /// </summary>
        private void Pay(Order order)
        {
            try
            {
                processor.CollectData(order.Id, paymentType.Id, null, this, this, null, null);
            }
            catch (PaymentActionFailedException em)
            {
                output.WriteLine("Payment aborted: " + em.Message);
                return;
            }
            catch (Exception em)
            {
                output.WriteLine("CollectData failed: " + em.Message);
            }
            Payment payment = new Payment { Type = paymentType, Sum = order.ResultSum - order.PaymentList.Sum(a => a.Sum) };
            order.PaymentList.Add(payment);
            Changed(order, EntityEventType.Updated);
            processor.OnPaymentAdded(order, payment, null, this, this, this, null, null);
        }

        private void Show(Order order)
        {
            output.WriteLine("Order " + order.Number);
            order.ItemList.ForEach(a => output.WriteLine("  " + a.Name + " " + a.Sum));
            order.PaymentList.ForEach(a => output.WriteLine("  Paid " + a.Type.Name + " " + a.Sum));
            output.WriteLine("  Total " + order.ResultSum);
        }

        private void PrintDoc(XElement doc)
        {
            foreach (XElement line in doc.Elements())
                output.WriteLine("  | " + line.Value);
        }

        private void Changed(IOrder order, EntityEventType type)
        {
            foreach (var observer in observers.ToList())
                observer.OnNext(new EntityChangedEventArgs<IOrder>(order, type));
        }

        private string Ask(string title)
        {
            output.WriteLine("? " + title);
            string line = input.ReadLine();
            return string.IsNullOrWhiteSpace(line) ? null : line.Trim();
        }

        public void Print(ReceiptSlip slip)
        {
            output.WriteLine("Slip:");
            PrintDoc(slip.Doc);
        }

        public void Info(string message) => output.WriteLine("log: " + message);

        public void Warn(string message) => output.WriteLine("log warn: " + message);

        public void Error(string message) => output.WriteLine("log error: " + message);

        public void AddNotificationMessage(string message, string title) => output.WriteLine("[notification] " + title + ": " + message);

        public void AddWarningMessage(string message, string title) => output.WriteLine("[warning] " + title + ": " + message);

        public void AddErrorMessage(string message, string title) => output.WriteLine("[error] " + title + ": " + message);

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor paymentProcessor) => paymentProcessor != null && paymentProcessor == processor ? new[] { paymentType } : new IPaymentType[0];

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentProcessor)
        {
            processor = paymentProcessor;
            paymentType = new PaymentType { Name = paymentProcessor.PaymentSystemKey };
            output.WriteLine("Payment system: " + paymentProcessor.PaymentSystemKey);
            return new Subscription(() => processor = null);
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Orders.First(a => a.Id == order.Id).PaymentList.Remove((Payment)paymentItem);
            Changed(order, EntityEventType.Updated);
        }

        public void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal sumWithoutTips, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            ((Payment)paymentItem).Sum = sum;
            Changed(order, EntityEventType.Updated);
        }

        /// <summary>
        /// The stand-in checks no pin.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => null;

        public IOrder GetOrderById(Guid orderId) => Orders.First(a => a.Id == orderId);

        /// <summary>
        /// Adds a subscriber to a list; disposing the answer takes it out again.
        /// </summary>
        private static IDisposable Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Subscription(() => list.Remove(item));
        }

        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback) => Add(buttons, Tuple.Create(caption, callback));

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(dataPath).FullName;

        public IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IProgressBar> callback) => Add(sessionOpening, callback);

        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IProgressBar> callback) => Add(sessionClosing, callback);

        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> callback) => Add(chequePrinting, callback);

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => this;

        public IDisposable Subscribe(IObserver<EntityChangedEventArgs<IOrder>> observer) => Add(observers, observer);

        public int ShowChooserPopup(string title, IList<string> items, int selectedIndex, ButtonWidth buttonWidth)
        {
            for (int i = 0; i < items.Count; i++)
                output.WriteLine("  " + i + ". " + items[i]);
            string answer = Ask(title);
            return answer == null ? -1 : int.Parse(answer);
        }

        public IInputResult ShowInputPopup(string title, InputTypes inputTypes)
        {
            string answer = Ask(title);
            return answer == null ? null : new Input { Track2 = answer };
        }

        public IInputResult ShowExtendedNumericInputPopup(string title, string subtitle, ExtendedInputSettings settings)
        {
            string answer = Ask(title);
            return answer == null ? null : new Input { NumericString = answer };
        }

        public bool ShowYesNoPopup(string title, string message)
        {
            output.WriteLine(message);
            return Ask(title) == "y";
        }
    }
}
