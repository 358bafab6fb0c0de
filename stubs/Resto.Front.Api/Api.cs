// Stand-in for iikoFront's plug-in API (Resto.Front.Api): the plug-in entry, services, orders and UI.
// Only the types and members the plug-in uses; plain, it grants and checks nothing.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.JournalEvents;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
    }

    public interface IOperationService
    {
        IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        IRestaurant GetHostRestaurant();
        ICredentials AuthenticateByPin(string pin);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession editSession);
        IProduct GetProductById(Guid productId);
        IProduct TryGetProductById(Guid productId);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IRemovalType> GetActiveRemovalTypes();
        void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items);
    }

    /// <summary>An event whose subscribers answer whether they handled it.</summary>
    public interface IHandledEvent<T>
    {
        IDisposable Subscribe(Func<T, bool> handler);
    }

    public interface INotificationService
    {
        IHandledEvent<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned { get; }
    }

    public interface IIntegrationService
    {
        string GetApplicationVersion();
        string GetDataStorageDirectoryPath();
    }

    /// <summary>The host's log: each line to the console.</summary>
    public class ConsoleLog : ILog
    {
        public void Info(string message) => Console.WriteLine("INFO  " + message);
        public void InfoFormat(string format, params object[] args) => Info(string.Format(format, args));
        public void Warn(string message) => Console.WriteLine("WARN  " + message);
        public void WarnFormat(string format, params object[] args) => Warn(string.Format(format, args));
        public void Error(string message) => Console.WriteLine("ERROR " + message);
    }

    /// <summary>What the host hands the plug-in; the example (or a test) fills it.</summary>
    public static class PluginContext
    {
        public static ILog Log { get; set; } = new ConsoleLog();
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static Action OnShutdown { get; set; }

        public static void Shutdown() => OnShutdown?.Invoke();
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) { ModuleId = moduleId; }
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class DeviceException : Exception
    {
        public DeviceException(string message, params object[] args)
            : base(args.Length == 0 ? message : string.Format(message, args)) { }
    }

    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { string Name { get; } }
    public interface ICredentials { }
    public interface ICafeSession { }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CompanyName { get; }
        int? CrmId { get; }
    }
}

namespace Resto.Front.Api.Data.JournalEvents
{
    public enum Severity { Debug, Info, Warning, Error }
}

namespace Resto.Front.Api.Data.Orders
{
    public interface IProduct { Guid Id { get; } string Name { get; } string DescriptionForeign { get; } }
    public interface IProductGroup { Guid Id { get; } string Name { get; } }
    public interface IGuest { Guid Id { get; } string Name { get; } }

    public enum OrderItemStatus { Added, PrintedNotCooking, CookingStarted, CookingCompleted, Served }
    public enum WriteoffType { None, Cafe, Waste }

    public interface IRemovalType
    {
        string Name { get; }
        WriteoffType WriteoffType { get; }
    }

    public class WriteoffOptions
    {
        public IRemovalType RemovalType { get; private set; }
        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions { RemovalType = removalType };
    }

    public interface IOrderItem { Guid Id { get; } }
    public interface IOrderRootItem : IOrderItem { }
    public interface IOrderCookingItem : IOrderRootItem { }

    public interface IOrderModifierItem : IOrderItem
    {
        decimal Amount { get; }
        IProduct Product { get; }
        IProductGroup ProductGroup { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        string ProductCustomName { get; }
        decimal Amount { get; }
        OrderItemStatus Status { get; }
        IGuest Guest { get; }
        string Comment { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderProductItem PrimaryComponent { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        void DeleteOrderItem(IOrder order, IOrderRootItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IReadOnlyList<IOrderRootItem> items);
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest);
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrder order, INewOrderProductItemStub productItem);
        void ChangeOrderItemComment(string comment, IOrder order, INewOrderProductItemStub productItem);
        void SetProductItemCustomName(string name, IOrder order, INewOrderProductItemStub productItem);
        void CreateJournalEvent(string name, Severity severity, string message);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order item added in an edit session, before SubmitChanges.</summary>
    public interface INewOrderProductItemStub { Guid Id { get; } }
}

namespace Resto.Front.Api.UI
{
    public enum ButtonWidth { Small, Medium, Large }

    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        void ShowClosePopup(string title, string message);
        void ShowErrorPopup(string message);
        bool ShowYesNoPopup(string title, string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth);
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword);
    }
}
