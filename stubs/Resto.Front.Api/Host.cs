// Stand-in for iikoFront itself: a plain in-memory host behind PluginContext that the example
// (or a test) fills and installs. It keeps what the plug-in registers and answers its look-ups.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public class Product : IProduct
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string DescriptionForeign { get; set; }
    }

    public class Restaurant : IRestaurant
    {
        public string CompanyName { get; set; }
        public int? CrmId { get; set; }
    }

    public class InMemoryHost : IOperationService, INotificationService, IIntegrationService
    {
        public string ApplicationVersion { get; set; } = "8.0.0.0";
        public string DataFolder { get; set; }
        public Restaurant Restaurant { get; set; } = new Restaurant { CompanyName = "Demo restaurant" };
        public List<ICashRegisterFactory> CashRegisterFactories { get; } = new List<ICashRegisterFactory>();
        public List<(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback)> OrderEditButtons { get; } =
            new List<(string, Action<(IOrder, IOperationService, IViewManager)>)>();
        public Dictionary<Guid, IProduct> Products { get; } = new Dictionary<Guid, IProduct>();
        public Dictionary<Guid, IOrder> Orders { get; } = new Dictionary<Guid, IOrder>();
        public List<string> NotificationMessages { get; } = new List<string>();
        public List<string> Journal { get; } = new List<string>();
        public List<IRemovalType> RemovalTypes { get; } = new List<IRemovalType> { new RemovalType { Name = "Без списання", WriteoffType = WriteoffType.None } };
        readonly BarcodeScanEvent barcodeScanned = new BarcodeScanEvent();

        /// <summary>Makes this host the one PluginContext hands to the plug-in.</summary>
        public void Install()
        {
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
        }

        public string GetApplicationVersion() => ApplicationVersion;
        public string GetDataStorageDirectoryPath() => DataFolder;
        public IRestaurant GetHostRestaurant() => Restaurant;

        public IDisposable RegisterCashRegisterFactory(ICashRegisterFactory factory)
        {
            CashRegisterFactories.Add(factory);
            return new Registration(() => CashRegisterFactories.Remove(factory));
        }

        /// <summary>
        /// iconGeometry is ignored here, whereas iikoFront draws it as the button's icon.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry)
        {
            var button = (caption, callback);
            OrderEditButtons.Add(button);
            return new Registration(() => OrderEditButtons.Remove(button));
        }

        /// <summary>
        /// The timeout is not used, so the message stays in NotificationMessages with no expiry,
        /// whereas iikoFront hides a notification once its timeout passes.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null)
        {
            NotificationMessages.Add($"{source}: {message}");
            PluginContext.Log.Info($"Notification [{source}] {message}");
        }

        public IProduct GetProductById(Guid productId) =>
            TryGetProductById(productId) ?? throw new KeyNotFoundException($"No product {productId}");

        public IProduct TryGetProductById(Guid productId) =>
            Products.TryGetValue(productId, out var product) ? product : null;

        public IOrder GetOrderById(Guid orderId) =>
            TryGetOrderById(orderId) ?? throw new KeyNotFoundException($"No order {orderId}");

        public IOrder TryGetOrderById(Guid orderId) =>
            Orders.TryGetValue(orderId, out var order) ? order : null;

        public IHandledEvent<(string barcode, IOrder order, IOperationService os, IViewManager vm)> OrderEditBarcodeScanned => barcodeScanned;

        /// <summary>Hands a scanned barcode to the subscribers, as the order screen does; true when one handled it.</summary>
        public bool ScanBarcode(string barcode, IOrder order, IViewManager vm) =>
            barcodeScanned.Raise((barcode, order, this, vm));

        public ICredentials AuthenticateByPin(string pin) => new Credentials { Pin = pin };
        public IEditSession CreateEditSession() => new EditSession();
        public IReadOnlyList<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;

        public void SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            foreach (var change in ((EditSession)editSession).Changes)
                change(this);
        }

        /// <summary>Sends items to the kitchen printer: they are printed from then on.</summary>
        public void PrintOrderItems(ICredentials credentials, IOrder order, IReadOnlyList<IOrderCookingItem> items)
        {
            foreach (var item in items.OfType<OrderProductItem>())
            {
                item.Status = OrderItemStatus.PrintedNotCooking;
                PluginContext.Log.Info($"Kitchen print, order {order.Number}: {item.Amount} x {item.ProductCustomName ?? item.Product.Name} {item.Comment}");
            }
        }

        /// <summary>Keeps an order, and its products for look-up.</summary>
        public void AddOrder(Order order)
        {
            Orders[order.Id] = order;
            foreach (var item in order.RootItems)
            {
                var product = (item as IOrderProductItem ?? (item as IOrderCompoundItem)?.PrimaryComponent)?.Product;
                if (product != null)
                    Products[product.Id] = product;
            }
        }

        class BarcodeScanEvent : IHandledEvent<(string barcode, IOrder order, IOperationService os, IViewManager vm)>
        {
            readonly List<Func<(string, IOrder, IOperationService, IViewManager), bool>> handlers =
                new List<Func<(string, IOrder, IOperationService, IViewManager), bool>>();

            public IDisposable Subscribe(Func<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> handler)
            {
                handlers.Add(handler);
                return new Registration(() => handlers.Remove(handler));
            }

            public bool Raise((string, IOrder, IOperationService, IViewManager) scan) =>
                handlers.ToList().Any(handler => handler(scan));
        }

        class Registration : IDisposable
        {
            Action dispose;
            public Registration(Action dispose) { this.dispose = dispose; }
            public void Dispose() { dispose?.Invoke(); dispose = null; }
        }
    }
}
