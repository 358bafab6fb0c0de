using System;
using System.Linq;
using DeviceStandIn;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 3-9 on Krypton over a pseudo-terminal COM port, behind the licence check.</summary>
    public class KryptonTests : IDisposable
    {
        const int Com = 43;
        readonly DeviceHarness harness = new DeviceHarness();
        readonly KryptonDevice krypton;
        readonly PseudoTerminal port;
        readonly AbstractFiscal fiscal;
        readonly Cashier cashier = new Cashier();

        public KryptonTests()
        {
            krypton = new KryptonDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            port = new PseudoTerminal(Com, krypton.Serve);
            fiscal = harness.StartFiscal(harness.Settings("Krypton", "COM", com: Com));
        }

        public void Dispose()
        {
            fiscal.Dispose();
            port.Dispose();
            harness.Dispose();
        }

        [Fact]
        public void SaleWithDiscountSubtotalCardSlipAndClosure()
        {
            fiscal.DoOpenShift("Касир", cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            Assert.Equal(harness.Serial, fiscal.serialNumber);
            // Here the discount goes as its own pay/discount command of −10.00 right after the
            // sale line. The cash 100.00 also goes through pay/discount, and the card payment
            // carries the RRN from the slip text. Comment and subtotal lines are filtered out and
            // checked separately.
            Assert.Equal(new[]
            {
                "KRYPTON <- open receipt 1;1;0",
                "KRYPTON <- program article 1;Борщ з пампушками;0;1;01;     ",
                "KRYPTON <- sale article 1 'Борщ з пампушками' tax 1: 2.000 x 85.00",
                "KRYPTON <- pay / discount -10.00",
                "KRYPTON <- program article 2;Кава;1;1;01;     ",
                "KRYPTON <- sale article 2 'Кава' tax 2: 1.000 x 45.50",
                "KRYPTON <- pay / discount 0;100.00;",
                "KRYPTON <- card payment 2;105.50;123456789012",
                "KRYPTON <- close receipt 1",
            }, harness.DeviceCommands("KRYPTON <- ").SkipWhile(l => !l.Contains("open receipt")).Where(l => !l.Contains("comment") && !l.Contains("subtotal")).Take(9));
            // Exactly one subtotal command is expected for the receipt.
            Assert.Equal(new[] { "KRYPTON <- subtotal 3" }, harness.DeviceCommands("KRYPTON <- subtotal"));
            Assert.Contains("KRYPTON <- comment КОД ТРАНЗ. 123456789012", harness.DeviceCommands("KRYPTON <- comment"));
            // DeviceCommands matches by prefix, so exactly one closed-receipt line must start with
            // these sums.
            Assert.Single(harness.DeviceCommands("KRYPTON    receipt closed: sale 205.50, cash 100.00, card 105.50"));
            Assert.Equal(100m, result.CashSum);
            Assert.Equal(205.50m, result.TotalIncomeSum);
        }

        [Fact]
        public void RefundTakesTheCashBack()
        {
            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(refund: true), cashier);

            // The refund uses the same open receipt command, with its last field 1 instead of 0.
            Assert.Single(harness.DeviceCommands("KRYPTON <- open receipt 1;1;1"));
            Assert.Single(harness.DeviceCommands("KRYPTON    receipt closed: refund 205.50, cash 100.00, card 105.50"));
            Assert.Equal(0m, result.CashSum);
        }

        [Fact]
        public void OpenReceiptErrorIsClearedAndTheReceiptRetried()
        {
            krypton.LeaveReceiptOpen();

            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            Assert.Equal(new[] { "KRYPTON <- open receipt 1;1;0", "KRYPTON -> error 000B", "KRYPTON <- cancel receipt 0", "KRYPTON <- open receipt 1;1;0" },
                harness.DeviceCommands("KRYPTON ").SkipWhile(l => !l.Contains("open receipt")).Take(4));
            Assert.Single(harness.DeviceCommands("KRYPTON    receipt closed"));
        }

        [Fact]
        public void CashInAndOutReportsAndRegisterData()
        {
            // 500 in and then 200 out leaves 300 in the drawer; the pay-out is sent as −200.00.
            Assert.Equal(500m, fiscal.DoPayIn(500m, null, cashier).CashSum);
            Assert.Equal(300m, fiscal.DoPayOut(200m, null, cashier).CashSum);
            fiscal.DoXReport("Касир", cashier);
            var z = fiscal.DoZReport("Касир", cashier);
            fiscal.GetPeriodReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), true);
            fiscal.GetArticulReport(false);
            fiscal.DoZReportCopy(1);

            Assert.Equal(new[] { "KRYPTON <- pay in/out 1;500.00", "KRYPTON <- pay in/out 1;-200.00" }, harness.DeviceCommands("KRYPTON <- pay in/out"));
            // The X-report goes as day report 1 and the Z-report as day report 0, in that order.
            Assert.Equal(new[] { "KRYPTON <- day report 1", "KRYPTON <- day report 0" }, harness.DeviceCommands("KRYPTON <- day report"));
            Assert.Equal(1, z.Session);
            Assert.Equal(300m, z.CashSum);
            Assert.NotNull(fiscal.GetCashRegisterStatus(null));
            // The period and article reports are each wrapped between an open text document and
            // close receipt 0. Status, serial, sums and counter queries sent in between are
            // filtered out. What remains must be exactly these commands in this order, ending with
            // the Z-report copy.
            Assert.Equal(new[]
            {
                "KRYPTON <- open text document", "KRYPTON <- period report 011226;091226;0", "KRYPTON <- close receipt 0",
                "KRYPTON <- open text document", "KRYPTON <- article report 0;999999", "KRYPTON <- close receipt 0",
                "KRYPTON <- Z-report copy 1;1;0",
            }, harness.DeviceCommands("KRYPTON <- ").SkipWhile(l => !l.Contains("text document")).Where(l => !l.Contains("counters") && !l.Contains("sums") && !l.Contains("serial") && !l.Contains("status")));
        }

        [Fact]
        public void PayOutOfMoreThanTheDrawerHoldsReachesTheCashierAsTheDeviceErrorText()
        {
            // The device's own error code and text must reach the caller as the exception message,
            // unchanged.
            var error = Assert.ThrowsAny<Exception>(() => fiscal.DoPayOut(50m, null, cashier));
            Assert.Equal("080B, Недостаточно наличности для выполнения операции", error.Message);
        }
    }
}
