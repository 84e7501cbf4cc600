// Stand-in for the front's plug-in API (Resto.Front.Api.V5): the data types the plug-in reads.
using Resto.Front.Api.V5.Data.Payments;
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Resto.Front.Api.V5.Data.Cheques
{
    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }

    /// <summary>
    /// What a plug-in adds to a cash cheque; AfterCheque is printed below it.
    /// </summary>
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }
}

namespace Resto.Front.Api.V5.Data.Common
{
    public enum EntityEventType
    {
        Created,
        Updated,
        Removed
    }

    public class EntityChangedEventArgs<T> : EventArgs
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType)
        {
            Entity = entity;
            EventType = eventType;
        }

        public T Entity { get; }
        public EntityEventType EventType { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Orders
{
    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        DateTime OpenTime { get; }
        decimal ResultSum { get; }
        IEnumerable<IOrderItem> Items { get; }
        IEnumerable<IPaymentItem> Payments { get; }
    }

    public interface IOrderItem
    {
        string Name { get; }
        decimal Amount { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Payments
{
    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface IPaymentItem
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }
}

namespace Resto.Front.Api.V5.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.V5.Data.Organization
{
    public interface IPointOfSale
    {
    }
}

namespace Resto.Front.Api.V5.Data.View
{
    public enum InputTypes
    {
        Card
    }

    /// <summary>
    /// Which input tabs the extended numeric popup offers.
    /// </summary>
    public class ExtendedInputSettings
    {
        public bool EnableBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
        public bool EnableNumericString { get; set; }
        public string TabTitleBarcode { get; set; }
        public string TabTitleNumericString { get; set; }
    }

    public interface IInputResult
    {
    }

    public interface ICardInputResult : IInputResult
    {
        string Track2 { get; }
    }

    public interface IBarcodeInputResult : IInputResult
    {
        string Barcode { get; }
    }

    public interface INumericStringInputResult : IInputResult
    {
        string NumericString { get; }
    }
}
