// Stand-in for the front's plug-in API (Resto.Front.Api.V5): only what the plug-in calls.
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Common;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Data.Security;
using Resto.Front.Api.V5.Data.Organization;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.V5
{
    /// <summary>
    /// The front's services for the loaded plug-in; the front sets them before it creates the plug-in.
    /// </summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; }
        public static IOperationService Operations { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static INotificationService Notifications { get; set; }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }

    public interface IExternalPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void Pay(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context, IProgressBar progressBar);
    }

    public interface IOperationService
    {
        IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor processor);
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor processor);
        void AddNotificationMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        void AddErrorMessage(string message, string title);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal sumWithoutTips, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        ICredentials AuthenticateByPin(string pin);
        IOrder GetOrderById(Guid orderId);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter, IProgressBar> callback);
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IDisposable SubscribeOnCafeSessionOpening(Action<IReceiptPrinter, IProgressBar> callback);
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IProgressBar> callback);
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> callback);
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
    }
}

namespace Resto.Front.Api.V5.Attributes
{
    /// <summary>
    /// The licence module that the front checks before it loads the plug-in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Exceptions
{
    /// <summary>
    /// Thrown by a payment processor to abort the payment action; the front shows the message.
    /// </summary>
    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message)
        {
        }
    }
}

namespace Resto.Front.Api.V5.Extensions
{
    public interface IPaymentDataContext
    {
    }
}
