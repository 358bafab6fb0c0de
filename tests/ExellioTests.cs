using System;
using System.Linq;
using DeviceStandIn;
using FiscalPlugin.Fiscals.Exellio;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 3-9 on Exellio over a pseudo-terminal COM port, behind the licence check.</summary>
    public class ExellioTests : IDisposable
    {
        /// <summary>
        /// The number names the COM44 and DEV44 links that socat creates in the working folder.
        /// </summary>
        const int Com = 44;
        readonly DeviceHarness harness = new DeviceHarness();
        readonly PseudoTerminal port;
        readonly AbstractFiscal fiscal;
        readonly Cashier cashier = new Cashier();

        public ExellioTests()
        {
            var exellio = new ExellioDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial };
            port = new PseudoTerminal(Com, exellio.Serve);
            fiscal = harness.StartFiscal(harness.Settings("Exellio", "COM", com: Com));
        }

        public void Dispose()
        {
            // The fiscal must stop using COM44 before the pseudo-terminal and its links are
            // removed.
            fiscal.Dispose();
            port.Dispose();
            harness.Dispose();
        }

        [Fact]
        public void LastFieldOfAnAnswerWithoutAClosingCommaIsRead()
        {
            // A raw answer whose data ends with the field 150 and no comma after it. ReadString(2)
            // must still return that last field.
            var answer = new byte[] { 0x01, 0x2A, 0x20, (byte)'n', (byte)'P', (byte)',', (byte)'1', (byte)'5', (byte)'0', 0x04, 0x80, 0x80, 0x80, 0x80, 0x80, 0x80, 0x05, 0x30, 0x30, 0x30, 0x30, 0x03 };

            Assert.Equal("150", new ExellioSimplePacket(answer).ReadString(2));
        }

        [Fact]
        public void SaleWithDiscountInTheLineCardSlipAndClosure()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            // The excise stamp on the coffee must travel on its own sale command.
            cheque.Sales[1].CommodityMark = "АБВГ012345";
            var result = fiscal.DoCheque(cheque, cashier);

            Assert.Equal(harness.Serial, fiscal.serialNumber);
            // Expected commands run from the open receipt onward, with comment commands (6)
            // removed and the first eight kept. Each article is programmed with k before its sale,
            // the discount rides on the sale line, and cash and card payments come before the
            // close.
            Assert.Equal(new[]
            {
                "EXELLIO <- 0 open receipt",
                "EXELLIO <- k program article 1 'Борщ з пампушками' 85.00 tax А",
                "EXELLIO <- : sale article 1 'Борщ з пампушками' tax А: 2 x 85.00, discount 10.00",
                "EXELLIO <- k program article 2 'Кава' 45.50 tax Б",
                "EXELLIO <- : sale article 2 'Кава' tax Б: 1 x 45.50, excise stamp АБВГ012345",
                "EXELLIO <- 5 cash 100.00",
                "EXELLIO <- 5 card 105.50",
                "EXELLIO <- 8 close receipt",
            }, harness.DeviceCommands("EXELLIO <- ").SkipWhile(l => !l.Contains("open receipt")).Where(l => !l.StartsWith("EXELLIO <- 6")).Take(8));
            // The RRN line from the slip text becomes a printed comment.
            Assert.Contains("EXELLIO <- 6 comment 'КОД ТРАНЗ. 123456789012'", harness.DeviceCommands("EXELLIO <- 6"));
            Assert.Single(harness.DeviceCommands("EXELLIO    receipt closed: sale 205.50, cash 100.00, card 105.50"));
            // CashSum is 100 because only the cash payment enters the drawer. TotalIncomeSum is
            // the whole 205.50, that is 100 cash plus 105.50 card.
            Assert.Equal(100m, result.CashSum);
            Assert.Equal(205.50m, result.TotalIncomeSum);
        }

        [Fact]
        public void ArticleNameLongerThanTwoLinesIsSentInLinesOf24Characters()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            // The long name must be cut every 24 characters, with the remainder last. The pieces
            // are joined by tabs after the ,0000, field of the logged P packet.
            cheque.Sales[0].Name = "Борщ український з пампушками та часником і сметаною";
            var log = RecordingLog.During(() => fiscal.DoCheque(cheque, cashier));

            // RecordingLog.During captures the plug-in's WriteData lines. The article packet is
            // the first line starting with P that holds the name.
            var article = log.Lines.First(l => l.StartsWith("WriteData: P") && l.Contains("Борщ"));
            Assert.Equal(new[] { "Борщ український з пампу", "шками та часником і смет", "аною" }, article.Substring(article.IndexOf(",0000,") + 6).Split('\t'));
        }

        [Fact]
        public void DeviceThatOnlySignalsItIsBusyIsReportedAsNoAnswer()
        {
            using (new PseudoTerminal(45, (input, output) => Program.ServeFrames(input, output, 0x01, frame => frame[frame.Count - 1] == 0x03, request => new byte[] { 0x16 })))
                Assert.Equal("Немає відповіді від фіскалу", harness.StartFailure(harness.Settings("Exellio", "COM", com: 45)));
        }

        [Fact]
        public void RefundTakesTheCashBack()
        {
            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);
            // The sale comes first so the refund has cash to take back. The refund opens with U,
            // and CashSum falls back to 0 after 100 in and 100 out.
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(refund: true), cashier);

            Assert.Single(harness.DeviceCommands("EXELLIO <- U open refund receipt"));
            Assert.Single(harness.DeviceCommands("EXELLIO    receipt closed: refund 205.50, cash 100.00, card 105.50"));
            Assert.Equal(0m, result.CashSum);
        }

        [Fact]
        public void CashInAndOutReportsAndRegisterData()
        {
            // DoOpenShift returns null and leaves SessionStatus at 0. The status reads 1 only
            // after the pay-in and pay-out.
            Assert.Null(fiscal.DoOpenShift("Касир", cashier));
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);
            // The drawer goes from 0 to 500, then 500 − 200 = 300. The pay-out is sent through the
            // same F command as −200.00.
            Assert.Equal(500m, fiscal.DoPayIn(500m, null, cashier).CashSum);
            Assert.Equal(300m, fiscal.DoPayOut(200m, null, cashier).CashSum);
            Assert.Equal(1, fiscal.GetCashRegisterStatus(null).SessionStatus);
            fiscal.DoXReport("Касир", cashier);
            var z = fiscal.DoZReport("Касир", cashier);
            fiscal.GetPeriodReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), true);
            fiscal.GetPeriodReport(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false);
            fiscal.GetArticulReport(false);

            // Length > 26 drops the shorter F lines, leaving the two that carry the amounts.
            Assert.Equal(new[] { "EXELLIO <- F pay in/out 500.00", "EXELLIO <- F pay in/out -200.00" }, harness.DeviceCommands("EXELLIO <- F pay in/out ").Where(l => l.Length > 26));
            Assert.Equal(new[] { "EXELLIO <- E X-report", "EXELLIO <- E Z-report" }, harness.DeviceCommands("EXELLIO <- E"));
            // Exactly one delete-all-articles command is expected over the whole sequence.
            Assert.Single(harness.DeviceCommands("EXELLIO <- k delete all articles"));
            Assert.Equal(2, z.Session);
            Assert.Equal(300m, z.CashSum);
            // The full period report goes as O and the short one as ^. Each has the same first
            // field, followed by start and end dates as ddMMyy.
            Assert.Equal(new[] { "EXELLIO <- O 0000,011226,091226", "EXELLIO <- ^ 0000,011126,301126" },
                harness.DeviceCommands("EXELLIO <- O").Concat(harness.DeviceCommands("EXELLIO <- ^")));
            Assert.Single(harness.DeviceCommands("EXELLIO <- o"));
            // This model has no Z-report copy: the call throws NotImplementedException with the
            // text shown to the user.
            Assert.Equal("Дана модель не підтримує друку копії Z-звіту.", Assert.Throws<NotImplementedException>(() => fiscal.DoZReportCopy(1)).Message);
        }

        [Fact]
        public void PayOutOfMoreThanTheDrawerHoldsReachesTheCashierAsTheDeviceErrorText()
        {
            var error = Assert.ThrowsAny<Exception>(() => fiscal.DoPayOut(50m, null, cashier));
            Assert.Equal("Помилка внесення/вилучення.\nНедостатньо коштів у фіскальній касі, наявно 0\n", error.Message);
        }
    }
}
