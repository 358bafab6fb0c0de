/*
 * Tests handling of excise stamps in orders through the shared in-memory host. It covers scanning,
 * the order-screen button that takes a typed stamp, and sending the stamp with a receipt. Each
 * test adds an order with two items to the host. The order holds beer ×2 with status Added and
 * vodka ×1 already printed. The cashier's Choice picks the item the stamp goes to. The chosen item
 * is replaced by one that carries the stamp in its custom name and comment, and the item's status
 * decides the comment prefix and whether the replacement is printed again. At the receipt, the
 * plug-in sends the stamp to the device and gives the dish back its plain product name.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 11-13: an excise stamp scanned into an order, typed on the order-screen button, found at the receipt.</summary>
    public class StampTests : IDisposable
    {
        const string Stamp = "АБВГ012345";
        readonly DeviceHarness harness = new DeviceHarness();
        readonly Cashier cashier = new Cashier();
        readonly Resto.Front.Api.Product beer = new Resto.Front.Api.Product { Name = "Пиво світле" };
        readonly Resto.Front.Api.Product vodka = new Resto.Front.Api.Product { Name = "Горілка 50 мл" };
        readonly Order order = new Order { Number = 12 };
        /// <summary>
        /// Static and shared by every test, so orders added in earlier tests stay in it.
        /// </summary>
        static InMemoryHost Host => DeviceHarness.Host;

        public StampTests()
        {
            // The two statuses are the two cases the tests compare: an item not yet sent, and one
            // already printed to the kitchen.
            order.RootItems.Add(new OrderProductItem { Product = beer, Amount = 2, Status = OrderItemStatus.Added });
            order.RootItems.Add(new OrderProductItem { Product = vodka, Amount = 1, Status = OrderItemStatus.PrintedNotCooking });
            Host.AddOrder(order);
        }

        public void Dispose() => harness.Dispose();

        /// <summary>
        /// Indexes the order's current items. After a replacement the new item sits after the
        /// untouched one, so Item(1) is the replaced dish.
        /// </summary>
        OrderProductItem Item(int index) => (OrderProductItem)order.Items[index];

        [Fact]
        public void ScannedStampReplacesTheChosenItemByOneNamedAndCommentedWithIt()
        {
            cashier.Choice = 0;

            // True means the scan was taken as a stamp and consumed.
            Assert.True(Host.ScanBarcode(Stamp, order, cashier));

            // The beer was chosen (Choice 0), and its replacement now comes after the vodka.
            Assert.Equal(new[] { "Горілка 50 мл", "Пиво світле" }, order.Items.Cast<OrderProductItem>().Select(i => i.Product.Name));
            var replaced = Item(1);
            Assert.Equal("Пиво світле АКЦЗМ: " + Stamp, replaced.ProductCustomName);
            // An unprinted item gets the two-hash comment, and its amount and Added status are
            // kept.
            Assert.Equal("## АКЦЗМ: " + Stamp, replaced.Comment);
            Assert.Equal(2, replaced.Amount);
            Assert.Equal(OrderItemStatus.Added, replaced.Status);
            Assert.Contains(Host.Journal, e => e.Contains($"Сканування акцизної марки {Stamp} до страви Пиво світле у замовленні 12"));
        }

        [Fact]
        public void StampOnAPrintedItemReplacesItAndPrintsTheNewOneAgain()
        {
            cashier.Choice = 1;

            Host.ScanBarcode(Stamp, order, cashier);

            var replaced = Item(1);
            Assert.Equal("Горілка 50 мл АКЦЗМ: " + Stamp, replaced.ProductCustomName);
            // A printed item gets three hashes and a second line telling the kitchen not to cook
            // it, because the replacement is printed again.
            Assert.Equal("### АКЦЗМ: " + Stamp + "\r\nТехнічна операція, страву НЕ ГОТУВАТИ!", replaced.Comment);
            Assert.Equal(OrderItemStatus.PrintedNotCooking, replaced.Status);
            // The replacement takes the place of the old item, so the order still has two items.
            Assert.Equal(2, order.Items.Count);
        }

        [Fact]
        public void OlderFrontSplitsAPrintedItemIntoUnitsWithItsModifiersAndPrintsThemAll()
        {
            var version = FiscalPlugin.currentFrontVersion;
            // Front version 6.4 takes the older path. The version is static and shared, so the
            // finally block puts it back even if the scan throws.
            FiscalPlugin.currentFrontVersion = new Version(6, 4);
            Item(1).Amount = 2.5m;
            Item(1).Modifiers.Add(new OrderModifierItem { Amount = 1, Product = new Resto.Front.Api.Product { Name = "Лимон" } });
            cashier.Choice = 1;
            try
            {
                Host.ScanBarcode(Stamp, order, cashier);
            }
            finally
            {
                FiscalPlugin.currentFrontVersion = version;
            }

            var units = order.Items.Skip(1).Cast<OrderProductItem>().ToList();
            // Amount 2.5 is split into whole units and a remainder: 1, 1 and 0.5. Skip(1) passes
            // over the beer, which stays first.
            Assert.Equal(new[] { 1m, 1m, 0.5m }, units.Select(i => i.Amount));
            // Every unit gets its own copy of the item's modifier.
            Assert.All(units, i => Assert.Equal("Лимон", i.AssignedModifiers.Single().Product.Name));
            Assert.All(units, i => Assert.Equal(OrderItemStatus.PrintedNotCooking, i.Status));
        }

        [Fact]
        public void ScanThatIsNoStampIsLeftToTheHost()
        {
            // These digits are not a stamp, so the scan is left to the host: no dialog is shown
            // and no item changes.
            Assert.False(Host.ScanBarcode("4820000000017", order, cashier));
            Assert.Empty(cashier.Shown);
            Assert.Null(Item(0).ProductCustomName);
        }

        [Fact]
        public void StampWithNoDishChosenIsNotSaved()
        {
            // With no Choice set on the cashier, the scan is still consumed, but no item is
            // changed and a notification says so.
            Assert.True(Host.ScanBarcode(Stamp, order, cashier));

            Assert.Contains("РРО: Марку не збережено, страву не було вибрано", Host.NotificationMessages);
            Assert.Null(Item(0).ProductCustomName);
            Assert.Null(Item(1).ProductCustomName);
        }

        [Fact]
        public void ButtonRefusesTextThatIsNoStampAndTakesOneThatIs()
        {
            var button = Host.OrderEditButtons.Single(b => b.caption == "Ввести акцизну марку для РРО");
            cashier.Typed = "12345";
            // The callback takes the order, the host and the cashier as one tuple, as the host
            // hands them over.
            button.callback((order, Host, cashier));
            Assert.Contains("Увага Це не акцизна марка, не можливо додати", cashier.Shown);
            Assert.Null(Item(0).ProductCustomName);

            cashier.Typed = Stamp;
            cashier.Choice = 0;
            button.callback((order, Host, cashier));
            // After a valid stamp, the beer is replaced just as in a scan, and its replacement
            // moves to index 1.
            Assert.Equal("Пиво світле АКЦЗМ: " + Stamp, Item(1).ProductCustomName);
        }

        [Fact]
        public void ReceiptSendsTheStampFromNameOrCommentAndGivesTheDishItsOwnName()
        {
            var maria = new MariaDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint on
            // the next line.
            var device = Program.ServeTcp(0, stream => maria.Serve(stream, stream, false));
            var fiscal = harness.StartFiscal(harness.Settings("MariaTcp", "IP", port: ((IPEndPoint)device.LocalEndpoint).Port));
            var cheque = DeviceHarness.TwoDishCheque();
            cheque.OrderId = order.Id;
            cheque.Sales[0].ProductId = beer.Id;
            // The stamp travels in the first dish's name, and a second stamp travels in the other
            // dish's comment.
            cheque.Sales[0].Name = "Пиво світле АКЦЗМ: " + Stamp;
            cheque.Sales[1].Comment = "## АКЦЗМ: АБВГ054321";

            fiscal.DoCheque(cheque, cashier);
            fiscal.Dispose();
            // Stops the plug-in and the device before the log is read.
            device.Stop();

            // Both places are searched, so each stamp is sent as its own ACLD command in dish
            // order.
            Assert.Equal(new[] { "MARIA <- ACLD excise stamp " + Stamp, "MARIA <- ACLD excise stamp АБВГ054321" }, harness.DeviceCommands("MARIA <- ACLD"));
            // The FISC line sells the dish under its name without the stamp suffix.
            Assert.StartsWith("MARIA <- FISC 'Пиво свiтле' 2 x 85.00", harness.DeviceCommands("MARIA <- FISC")[0]);
            // ProductId links the sale back to the beer, and the cheque's name is reset to the
            // product's own name.
            Assert.Equal("Пиво світле", cheque.Sales[0].Name);
            Assert.Contains(Host.Journal, e => e.Contains($"Друк акцизної марки {Stamp} до страви Пиво світле у замовленні 12"));
        }
    }
}
