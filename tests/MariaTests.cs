using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DeviceStandIn;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 3-9 on Maria TCP/IP against the device stand-in, behind the licence check.</summary>
    public class MariaTcpTests : IDisposable
    {
        readonly DeviceHarness harness = new DeviceHarness();
        readonly TcpListener device;
        readonly AbstractFiscal fiscal;
        readonly Cashier cashier = new Cashier();

        public MariaTcpTests()
        {
            var maria = new MariaDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            device = Program.ServeTcp(0, stream => maria.Serve(stream, stream, false));
            var port = ((IPEndPoint)device.LocalEndpoint).Port;
            // The fiscal is started in the constructor, so each test begins connected, with an
            // empty database under the new serial.
            fiscal = harness.StartFiscal(harness.Settings("MariaTcp", "IP", port: port));
        }

        public void Dispose()
        {
            fiscal.Dispose();
            device.Stop();
            harness.Dispose();
        }

        [Fact]
        public void SaleOfTwoDishesPrintsLinesCommentsAndPayments()
        {
            fiscal.DoOpenShift("Касир", cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            Assert.Equal(harness.Serial, fiscal.serialNumber);
            Assert.Equal(new[]
            {
                "MARIA <- FISC 'Борщ з пампушками' 2 x 85.00 = 170.00, discount 10.00, tax А 20.00%, code 0001",
                "MARIA <- FISC 'Кава' 1 x 45.50 = 45.50, tax Б 7.00%, code 0002",
            }, harness.DeviceCommands("MARIA <- FISC"));
            // The whole COMP line must match: the card sum as payment 4, cash 100.00, the RRN from
            // the slip text, and receipt lines totalling 205.50. That total is 2 × 85 − 10 = 160
            // for the borshch plus 45.50 for the coffee.
            Assert.Equal(new[] { "MARIA <- COMP sale 205.50, refund 0.00, payment 4: 105.50, 3: 0.00, 2: 0.00, cash: 100.00, RRN 123456789012 (receipt lines 205.50)" },
                harness.DeviceCommands("MARIA <- COMP"));
            Assert.Contains("MARIA <- TEXT comment 'КОД ТРАНЗ. 123456789012'", harness.DeviceCommands("MARIA <- TEXT"));
            Assert.Equal(100m, result.CashSum);
            Assert.Equal(205.50m, result.TotalIncomeSum);
        }

        [Fact]
        public void RefundPrintsReturnLinesAndTakesTheCashBack()
        {
            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(refund: true), cashier);

            Assert.Equal(new[]
            {
                "MARIA <- BFIS 'Борщ з пампушками' 2 x 85.00 = 170.00, discount 10.00, tax А 20.00%",
                "MARIA <- BFIS 'Кава' 1 x 45.50 = 45.50, tax Б 7.00%",
            }, harness.DeviceCommands("MARIA <- BFIS").Select(line => line.Substring(0, line.IndexOf(", code"))));
            Assert.StartsWith("MARIA <- COMP sale 0.00, refund 205.50, payment 4: 105.50", harness.DeviceCommands("MARIA <- COMP").Last());
            // After the sale and its refund, CashSum and TotalIncomeSum are both back at 0.
            Assert.Equal(0m, result.CashSum);
            Assert.Equal(0m, result.TotalIncomeSum);
        }

        [Fact]
        public void FiveDigitArticleCodeKeepsItsLastThreeDigitsAfterTheHexPair()
        {
            // The recursive CTE inserts ids 1 through 10008 into Products in the fiscal's own
            // database, before the cheque's dishes are added. Without these rows the same dishes
            // get codes 0001 and 0002, as the other tests expect; here the expected codes are A009
            // and A010.
            using (var ctx = new Database_Fiscal(fiscal.pathToFiscalDb))
                ctx.Database.ExecuteSqlCommand("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 10008) INSERT INTO Products (Id) SELECT i FROM n");

            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            Assert.Equal(new[] { "code A009", "code A010" }, harness.DeviceCommands("MARIA <- FISC").Select(line => line.Substring(line.LastIndexOf("code"))));
        }

        [Fact]
        public void SilentDeviceIsReportedAsNoAnswer()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                // The listener accepts connections but never answers, so the start must fail with
                // the plain no-answer message.
                Assert.Equal("Немає відповіді", harness.StartFailure(harness.Settings("MariaTcp", "IP", port: ((IPEndPoint)silent.LocalEndpoint).Port)));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void ConnectionToADeviceThatIsOffIsClosedBeforeEachNewTry()
        {
            // FreePort returns a loopback port that has just been released, so the connection
            // attempts fail with a SocketException.
            var connection = new ConnectionPort(new FiscalConfig(new FiscalCashRegisterSettings(harness.Settings("MariaTcp", "IP", port: DeviceHarness.FreePort()))));
            // Keeps the socket from before Open and the socket from the failed Open. Both must be
            // disposed afterwards, which shows that each attempt closes the previous socket before
            // trying again.
            var unused = connection.tcpClient.Client;
            Assert.ThrowsAny<SocketException>(() => connection.Open());
            var failed = connection.tcpClient.Client;
            Assert.ThrowsAny<SocketException>(() => connection.Reconnect());

            Assert.Throws<ObjectDisposedException>(() => unused.Available);
            Assert.Throws<ObjectDisposedException>(() => failed.Available);
        }

        [Fact]
        public void TheSameChequeIsNotPrintedTwice()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            fiscal.DoCheque(cheque, cashier);
            // Passing the same cheque object gives the same OrderId. The second call must not
            // print again (only one PREP), must show the already-paid message to the cashier, and
            // must still report success.
            var again = fiscal.DoCheque(cheque, cashier);

            Assert.Single(harness.DeviceCommands("MARIA <- PREP"));
            Assert.Contains(cashier.Shown, m => m.Contains("уже був успішно оплачений"));
            Assert.True(again.Success);
        }

        [Fact]
        public void DishWithoutTaxIsRefusedUnlessTheDefaultTaxIsAccepted()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            // With DefaultTax unset, a dish with no TaxId is refused with its name in the message,
            // and no COMP is sent.
            cheque.Sales[1].TaxId = null;
            var error = Assert.Throws<DeviceException>(() => fiscal.DoCheque(cheque, cashier));
            Assert.Equal("Не задано податок для страви Кава", error.Message);
            Assert.Empty(harness.DeviceCommands("MARIA <- COMP"));

            var withDefault = harness.StartFiscal(harness.Settings("MariaTcp", "IP", port: ((IPEndPoint)device.LocalEndpoint).Port, defaultTax: 3));
            cashier.Answer = false;
            Assert.Throws<DeviceException>(() => withDefault.DoCheque(cheque, cashier));
            cashier.Answer = true;
            withDefault.DoCheque(cheque, cashier);
            withDefault.Dispose();

            Assert.StartsWith("MARIA <- FISC 'Кава' 1 x 45.50 = 45.50, tax В 0.00%", harness.DeviceCommands("MARIA <- FISC").Last());
            Assert.Single(harness.DeviceCommands("MARIA <- COMP"));
        }

        [Fact]
        public void PayInPayOutXAndZReportsFollowTheDrawerAndShift()
        {
            // Status is 0 before any operation. After the pay-in, pay-out and X-report it reads 1,
            // and the Z-report brings it back to 0.
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);
            Assert.Equal(500m, fiscal.DoPayIn(500m, null, cashier).CashSum);
            Assert.Equal(300m, fiscal.DoPayOut(200m, null, cashier).CashSum);
            fiscal.DoXReport("Касир", cashier);
            Assert.Equal(1, fiscal.GetCashRegisterStatus(null).SessionStatus);

            var z = fiscal.DoZReport("Касир", cashier);

            Assert.Equal(new[] { "MARIA <- CAIO pay-in 500.00", "MARIA <- CAIO pay-out 200.00" }, harness.DeviceCommands("MARIA <- CAIO"));
            // Exactly one ZREP and one NREP are expected over the whole sequence.
            Assert.Single(harness.DeviceCommands("MARIA <- ZREP '1'"));
            Assert.Single(harness.DeviceCommands("MARIA <- NREP"));
            Assert.Equal(1, z.Session);
            Assert.Equal(300m, z.CashSum);
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);
            var data = fiscal.GetCashRegisterResult();
            Assert.Equal(harness.Serial, data.SerialNumber);
            Assert.Equal(4, data.DocumentNumber);
        }

        [Fact]
        public void PeriodArticleAndZCopyReportsReachTheDevice()
        {
            fiscal.GetPeriodReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), true);
            fiscal.GetPeriodReport(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false);
            fiscal.GetArticulReport(true);
            fiscal.DoZReportCopy(3);

            // The full and short period reports go as DOSZ and DOPZ, each with start and end dates
            // joined as yyyyMMdd. The Z-report copy is sent as a single PCNS command.
            Assert.Equal(new[] { "MARIA <- DOSZ '2026120120261209'" }, harness.DeviceCommands("MARIA <- DOSZ"));
            Assert.Equal(new[] { "MARIA <- DOPZ '2026110120261130'" }, harness.DeviceCommands("MARIA <- DOPZ"));
            Assert.Single(harness.DeviceCommands("MARIA <- ARTZ"));
            Assert.Equal(new[] { "MARIA <- PCNS '00000000032'" }, harness.DeviceCommands("MARIA <- PCNS"));
        }
    }
}
