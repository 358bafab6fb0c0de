/*
 * Handles excise-stamp barcodes scanned while an order is being edited. A subscription passes each
 * scan to OnStampScan, which asks the cashier to pick one order line and then replaces that line
 * with new items carrying the stamp in their name and comment. Lines already printed are deleted
 * without write-off and reprinted after the change is submitted, and their comment warns that they
 * must not be cooked. All edits go through one edit session submitted under the plugin PIN, and
 * any failure inside that block ends in an error popup instead of an exception.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using System;
using System.Linq;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.JournalEvents;
using System.Collections.Generic;

namespace FiscalPlugin
{
    public static class BarcodeScanHandler
    {
        /// <summary>
        /// Upper bound on the length of the stamp label plus the product name; the product name is
        /// cut to fit, so a 20-character label leaves 55 characters for the name.
        /// </summary>
        static int maximumDishLength = 75;
        /// <summary>
        /// Added on a second comment line to re-added items whose originals had already been
        /// printed, joined to the label by rowSeparator.
        /// </summary>
        public static string techInformationAboutDelete = "Технічна операція, страву НЕ ГОТУВАТИ!";
        public static string rowSeparator = "\r\n";
        public static string exciseStampPrefix = " АКЦЗМ: ";

        /// <summary>
        /// Returns the subscription handle, and disposing it stops scans from reaching OnStampScan.
        /// The tuple carries the barcode, order, operation service and view manager in that order.
        /// </summary>
        public static IDisposable HandleBarcodeScanNew()
        {
            return PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(x =>
            {
                return OnStampScan(x.Item1, x.Item2, x.Item3, x.Item4);
            });
        }

        /// <summary>
        /// Returns false only for codes that are not excise stamps; every other path returns true,
        /// including an empty order, a cancelled choice and a caught error.
        /// </summary>
        internal static bool OnStampScan(string barcode, IOrder order, IOperationService os, IViewManager vm)
        {
            if (!barcode.IsExciseStamp())
            {
                PluginContext.Log.Info($"Scanned info no ExciseStamp {barcode} in order {order.Id} ");

                return false;
            }
            PluginContext.Log.Info($"ExciseStamp {barcode} in order {order.Id} ");

            var orderItems = order.Items;

            // An empty order has nothing to attach a stamp to, so the error popup ends the
            // handling.
            if (orderItems.Count() == 0)
            {
                vm.ShowErrorPopup("Немає товарів у замовленні яким можна присвоїти марку");
                return true;
            }

            // Numbering starts at 1 for display, but the chooser's answer is used as a zero-based
            // index into order.Items. The two line up because the list is built from the same
            // sequence in the same order.
            int countDishes = 1;

            // Each entry is the number plus the custom name when it is non-empty, otherwise the
            // product name; compound items use their primary component, so an item named Beer with
            // no custom name shows as "1 Beer".
            var dishes =
                    new List<string>(orderItems.Select
                    (
                        y => (countDishes++) + " " + (string.IsNullOrEmpty(y is IOrderCompoundItem ? (y as IOrderCompoundItem).PrimaryComponent.ProductCustomName : (y as IOrderProductItem).ProductCustomName) ? (y is IOrderCompoundItem ? (y as IOrderCompoundItem).PrimaryComponent.Product.Name : (y as IOrderProductItem).Product.Name) : y is IOrderCompoundItem ? (y as IOrderCompoundItem).PrimaryComponent.ProductCustomName : (y as IOrderProductItem).ProductCustomName)
                    )
            );

            var exciseStamp = barcode.FindExciseStamp();

            var itemNumber = vm.ShowChooserPopup("Марка " + exciseStamp + " для страви:", dishes, -1, ButtonWidth.Large);

            PluginContext.Log.Info($"Try set excise stamp {barcode} in order {order.Id} to dish number {itemNumber}");

            // -1 is treated as no dish chosen: the order is left untouched and only a notification
            // is shown.
            if (itemNumber == -1)
            {
                PluginContext.Log.Info($"Not set dish for stamp");

                PluginContext.Operations.AddNotificationMessage("Марку не збережено, страву не було вибрано", "РРО");

                return true;
            }

            try
            {
                var editSession = os.CreateEditSession();

                // Stamps can't be attached to compound items; this throw lands in the catch below
                // and becomes an error popup.
                if (order.Items[itemNumber] is IOrderCompoundItem)
                {
                    throw new DeviceException("Не можливо додати марку до страви зі схемою модифікаторів");

                }
                var orderProductItem = (IOrderProductItem)order.Items[itemNumber];

                // First throws if no active removal type matches either the fixed name or
                // WriteoffType.None, and that exception is also caught below.
                var removalType = os.GetActiveRemovalTypes().First(type =>
                    type.Name == "Сканування акцизної марки у замовлення" || type.WriteoffType == WriteoffType.None
                );
                bool wasPrintedBefore = false;


                // Any status other than Added goes through DeletePrintedOrderItems without
                // write-off. The flag then decides the comment marker and whether the new items
                // are reprinted after submit.
                if (orderProductItem.Status != OrderItemStatus.Added)
                {
                    PluginContext.Log.Info($"Delete printed order item {orderProductItem.Id}");
                    editSession.DeletePrintedOrderItems(
                        "Сканування акцизної марки у замовлення",
                        WriteoffOptions.WithoutWriteoff(removalType),
                        order,
                        new List<IOrderRootItem> { orderProductItem }
                    );

                    wasPrintedBefore = true;
                }
                else
                {
                    PluginContext.Log.Info($"Delete order item {orderProductItem.Id}");
                    editSession.DeleteOrderItem(order, orderProductItem);
                }

                PluginContext.Log.Info($"Add renew order item {orderProductItem.Id} x {orderProductItem.Amount} ");

                var stampLabel = FiscalPlugin.exciseStampPrefix + barcode.FindExciseStamp();

                var productName = orderProductItem.Product.Name;

                // Keeps name plus label within maximumDishLength by shortening only the product
                // name; the label is always kept whole.
                if ((stampLabel + productName).Length > maximumDishLength)
                {
                    productName = productName.Substring(0, maximumDishLength - stampLabel.Length);
                }

                var nameWithStamp = productName + stampLabel;

                // Newer front versions take the whole amount in one item. Older ones get one item
                // per whole unit and a separate item for any fractional remainder.
                if (FiscalPlugin.currentFrontVersion >= FiscalPlugin.versionCanAddManyCountProductWithCode)
                {
                    var newOrderProduct = editSession.AddOrderProductItem(orderProductItem.Amount, orderProductItem.Product, os.GetOrderById(order.Id), orderProductItem.Guest);

                    if (orderProductItem.AssignedModifiers.Count() != 0)
                    {
                        foreach (var modifier in orderProductItem.AssignedModifiers)
                        {
                            // Modifier amounts are truncated to whole numbers by Decimal.ToInt32,
                            // here and in both branches below.
                            editSession.AddOrderModifierItem(Decimal.ToInt32(modifier.Amount), modifier.Product, modifier.ProductGroup, os.GetOrderById(order.Id), newOrderProduct);
                        }
                    }

                    if (wasPrintedBefore)
                    {
                        // Printed originals get the "###" marker plus the do-not-cook notice;
                        // unprinted ones get "##" with the label only.
                        editSession.ChangeOrderItemComment("###" + stampLabel + rowSeparator + techInformationAboutDelete, os.GetOrderById(order.Id), newOrderProduct);
                    }
                    else
                    {
                        editSession.ChangeOrderItemComment("##" + stampLabel, os.GetOrderById(order.Id), newOrderProduct);
                    }

                    PluginContext.Log.Info($"Set new order item name with excise stamp {nameWithStamp}");

                    editSession.SetProductItemCustomName(nameWithStamp, os.GetOrderById(order.Id), newOrderProduct);
                }
                else
                {
                    // Fractional part of the amount: for 2.5 the loop adds two items of 1, and the
                    // block below adds one item of 0.5.
                    var tail = (orderProductItem.Amount % 1);

                    for (decimal ix = orderProductItem.Amount - tail; ix > 0; ix--)
                    {
                        var newOrderProduct = editSession.AddOrderProductItem(1, orderProductItem.Product, os.GetOrderById(order.Id), orderProductItem.Guest);

                        if (orderProductItem.AssignedModifiers.Count() != 0)
                        {
                            foreach (var modifier in orderProductItem.AssignedModifiers)
                            {
                                editSession.AddOrderModifierItem(Decimal.ToInt32(modifier.Amount), modifier.Product, modifier.ProductGroup, os.GetOrderById(order.Id), newOrderProduct);
                            }
                        }

                        if (wasPrintedBefore)
                        {
                            editSession.ChangeOrderItemComment("###" + stampLabel + rowSeparator + techInformationAboutDelete, os.GetOrderById(order.Id), newOrderProduct);
                        }
                        else
                        {
                            editSession.ChangeOrderItemComment("##" + stampLabel, os.GetOrderById(order.Id), newOrderProduct);
                        }

                        PluginContext.Log.Info($"Add new order item with excise stamp {nameWithStamp} in name");
                        editSession.SetProductItemCustomName(nameWithStamp, os.GetOrderById(order.Id), newOrderProduct);
                    }

                    // Only a fractional remainder gets its own item, with the same modifiers,
                    // comment and name as the whole units.
                    if (tail != 0)
                    {
                        var newOrderProduct = editSession.AddOrderProductItem(tail, orderProductItem.Product, os.GetOrderById(order.Id), orderProductItem.Guest);

                        foreach (var modifier in orderProductItem.AssignedModifiers)
                        {
                            editSession.AddOrderModifierItem(Decimal.ToInt32(modifier.Amount), modifier.Product, modifier.ProductGroup, os.GetOrderById(order.Id), newOrderProduct);
                        }

                        if (wasPrintedBefore)
                        {
                            editSession.ChangeOrderItemComment("###" + stampLabel + rowSeparator + techInformationAboutDelete, os.GetOrderById(order.Id), newOrderProduct);
                        }
                        else
                        {
                            editSession.ChangeOrderItemComment("##" + stampLabel, os.GetOrderById(order.Id), newOrderProduct);
                        }

                        PluginContext.Log.Info($"Set new order item name with excise stamp {nameWithStamp}");

                        editSession.SetProductItemCustomName(nameWithStamp, os.GetOrderById(order.Id), newOrderProduct);
                    }
                }
                editSession.CreateJournalEvent("Плагін РРО", Severity.Info,
                    $"Сканування акцизної марки {barcode.FindExciseStamp()} до страви {orderProductItem.Product.Name} у замовленні {order.Number}");

                // The edit session, including the journal event, is submitted here under the
                // plugin PIN; an exception before this line skips the submit.
                os.SubmitChanges(os.AuthenticateByPin(FiscalPlugin.authPin), editSession);

                if (wasPrintedBefore)
                {
                    var changedOrder = os.GetOrderById(order.Id);

                    // Number of new items to reprint is 1 on newer versions, otherwise the ceiling
                    // of the amount; 2.5 gives 3, matching two whole-unit items plus the tail.
                    var newItemsCount = FiscalPlugin.currentFrontVersion >= FiscalPlugin.versionCanAddManyCountProductWithCode ? 1 : (int)Math.Ceiling(orderProductItem.Amount);
                    // Takes the last N cooking items in their original order, relying on the new
                    // items being at the end of the order.
                    var lastItems = changedOrder.Items.OfType<IOrderCookingItem>().Reverse().Take(newItemsCount).Reverse().ToArray();

                    os.PrintOrderItems(os.AuthenticateByPin(FiscalPlugin.authPin), changedOrder, lastItems);
                }

                Logger.GetLogger().Info("Save excise stamp " + barcode + " to item " + orderProductItem.Product.Name);

            }
            catch (Exception ex)
            {
                // Errors are logged with their stack trace and shown to the cashier, and the
                // method still returns true.
                Logger.GetLogger().Error(ex.Message);
                Logger.GetLogger().Error(ex.StackTrace);

                vm.ShowErrorPopup("Помилка додавання акцизної марки. " + ex.Message);
            }
            return true;
        }
    }
}
