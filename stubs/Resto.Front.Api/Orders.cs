// Stand-in for iikoFront's order side: plain in-memory orders, items and edit sessions. An edit
// session only collects changes; SubmitChanges applies them to the orders the host keeps.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.JournalEvents;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api
{
    public class Guest : IGuest
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class ProductGroup : IProductGroup
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class RemovalType : IRemovalType
    {
        public string Name { get; set; }
        public WriteoffType WriteoffType { get; set; }
    }

    public class OrderModifierItem : IOrderModifierItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public decimal Amount { get; set; }
        public IProduct Product { get; set; }
        public IProductGroup ProductGroup { get; set; }
    }

    public class OrderProductItem : IOrderProductItem, INewOrderProductItemStub
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IProduct Product { get; set; }
        public string ProductCustomName { get; set; }
        public decimal Amount { get; set; }
        public OrderItemStatus Status { get; set; }
        public IGuest Guest { get; set; }
        public string Comment { get; set; }
        public List<OrderModifierItem> Modifiers { get; } = new List<OrderModifierItem>();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
    }

    public class OrderCompoundItem : IOrderCompoundItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public IOrderProductItem PrimaryComponent { get; set; }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public List<IOrderRootItem> RootItems { get; } = new List<IOrderRootItem>();
        public IReadOnlyList<IOrderRootItem> Items => RootItems;
    }

    public class Credentials : ICredentials
    {
        public string Pin { get; set; }
    }

    public class EditSession : IEditSession
    {
        internal readonly List<Action<InMemoryHost>> Changes = new List<Action<InMemoryHost>>();

        static Order Target(InMemoryHost host, IOrder order) => (Order)host.GetOrderById(order.Id);

        static OrderProductItem Item(InMemoryHost host, IOrder order, INewOrderProductItemStub item) =>
            (OrderProductItem)Target(host, order).RootItems.Single(i => i.Id == item.Id);

        public void DeleteOrderItem(IOrder order, IOrderRootItem item) =>
            Changes.Add(host => Target(host, order).RootItems.RemoveAll(i => i.Id == item.Id));

        public void DeletePrintedOrderItems(string comment, WriteoffOptions options, IOrder order, IReadOnlyList<IOrderRootItem> items) =>
            Changes.Add(host =>
            {
                Target(host, order).RootItems.RemoveAll(i => items.Any(d => d.Id == i.Id));
                PluginContext.Log.Info($"Deleted printed items of order {order.Number}: {comment}, removal type {options.RemovalType.Name}");
            });

        public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IGuest guest)
        {
            var item = new OrderProductItem { Amount = amount, Product = product, Guest = guest, Status = OrderItemStatus.Added };
            Changes.Add(host => Target(host, order).RootItems.Add(item));
            return item;
        }

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrder order, INewOrderProductItemStub productItem) =>
            Changes.Add(host => Item(host, order, productItem).Modifiers.Add(new OrderModifierItem { Amount = amount, Product = product, ProductGroup = productGroup }));

        public void ChangeOrderItemComment(string comment, IOrder order, INewOrderProductItemStub productItem) =>
            Changes.Add(host => Item(host, order, productItem).Comment = comment);

        public void SetProductItemCustomName(string name, IOrder order, INewOrderProductItemStub productItem) =>
            Changes.Add(host => Item(host, order, productItem).ProductCustomName = name);

        public void CreateJournalEvent(string name, Severity severity, string message) =>
            Changes.Add(host => host.Journal.Add($"{severity} {name}: {message}"));
    }
}
