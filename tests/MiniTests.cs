/*
 * Runs fiscal jobs against a MiniDevice served over a pseudo-terminal, with the plug-in set to the
 * "Mini" model over "COM" on the same port number. The device's log lines start with "MINI <- "
 * and a command code for each frame received. Lines that report the device's own events, such as a
 * closed receipt, start with "MINI" and spaces. Tests filter the log by these prefixes to check
 * which commands were sent and in what order. The device can be made to leave a receipt open or to
 * spoil answers, which the tests use to check how the plug-in recovers.
 */
using System;
using System.Linq;
using DeviceStandIn;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 3-9 on Mini over a pseudo-terminal COM port, behind the licence check. The Z-report waits
    /// a minute for the device to come back (Mini.DoZReport).</summary>
    public class MiniTests : IDisposable
    {
        /// <summary>
        /// The same number is given to the pseudo-terminal and to the plug-in settings, so both
        /// meet on one port.
        /// </summary>
        const int Com = 42;
        readonly DeviceHarness harness = new DeviceHarness();
        readonly MiniDevice mini;
        readonly PseudoTerminal port;
        readonly AbstractFiscal fiscal;
        readonly Cashier cashier = new Cashier();

        public MiniTests()
        {
            mini = new MiniDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial + "MN" };
            // Bytes written to the port are handed to mini.Serve.
            port = new PseudoTerminal(Com, mini.Serve);
            fiscal = harness.StartFiscal(harness.Settings("Mini", "COM", com: Com));
        }

        public void Dispose()
        {
            fiscal.Dispose();
            port.Dispose();
            harness.Dispose();
        }

        [Fact]
        public void OpenShiftThenSaleWithDiscountCardSlipAndExciseStamp()
        {
            fiscal.DoOpenShift("Олена", cashier);
            var cheque = DeviceHarness.TwoDishCheque();
            // Only the second dish gets a stamp, so only the second dish is followed by an E5
            // command.
            cheque.Sales[1].CommodityMark = "АБВГ012345";
            var result = fiscal.DoCheque(cheque, cashier);

            Assert.Equal(harness.Serial + "MN", fiscal.serialNumber);
            // The first three "00" commands write settings table rows before anything else is
            // sent.
            Assert.Equal(new[] { "MINI <- 00 settings table 49 row 0: 03", "MINI <- 00 settings table 51 row 0: 01", "MINI <- 00 settings table 18 row 6: 01" },
                harness.DeviceCommands("MINI <- 00").Take(3));
            Assert.Single(harness.DeviceCommands("MINI <- OB"));
            // Each dish is programmed with 30 just before its O1 sale line. The discount O3
            // follows its own dish. Cash goes to register 0 (100.00) and card goes to register 2
            // (105.50, carrying the RRN).
            Assert.Equal(new[]
            {
                "MINI <- 30 program article 1 'Борщ з пампушками' tax 1",
                "MINI <- O1 sale article 1 'Борщ з пампушками' tax 1: 2.000 x 85.00",
                "MINI <- O3 discount 10.00",
                "MINI <- 30 program article 2 'Кава' tax 2",
                "MINI <- O1 sale article 2 'Кава' tax 2: 1.000 x 45.50",
                "MINI <- E5 excise stamp АБВГ012345",
                "MINI <- O2 payment register 0: 100.00",
                "MINI <- O2 payment register 2: 105.50, RRN 123456789012",
            }, harness.DeviceCommands("MINI <- ").Where(l => new[] { "30", "O1", "O3", "E5", "O2" }.Any(c => l.StartsWith("MINI <- " + c))));
            // The transaction code from the slip is also printed as an O5 comment.
            Assert.Contains("MINI <- O5 comment 'КОД ТРАНЗ. 123456789012'", harness.DeviceCommands("MINI <- O5"));
            // The closing line shows the split: 100.00 cash + 105.50 non-cash = 205.50.
            Assert.Single(harness.DeviceCommands("MINI    receipt 1 closed: sale 205.50, cash 100.00, non-cash 105.50"));
            Assert.Equal(100m, result.CashSum);
            Assert.Equal(205.50m, result.TotalIncomeSum);
        }

        [Fact]
        public void RefundTakesTheCashBack()
        {
            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(refund: true), cashier);

            Assert.Single(harness.DeviceCommands("MINI <- O8 open refund receipt"));
            // Two cheques with two dishes each make four sale lines but only two 30 commands. Each
            // article is programmed once, and the refund reuses what the sale programmed.
            Assert.Equal(2, harness.DeviceCommands("MINI <- 30").Length);
            // The refund is receipt 2 and takes back the same 100.00 cash and 105.50 non-cash.
            Assert.Single(harness.DeviceCommands("MINI    receipt 2 closed: refund 205.50, cash 100.00, non-cash 105.50"));
            Assert.Equal(0m, result.CashSum);
        }

        [Fact]
        public void ChequeLeftOpenIsCancelledWhenTheCashierAgrees()
        {
            mini.LeaveReceiptOpen();
            // With only the receipt left open and no shift, the status still reports 0.
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);

            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            // The plug-in asks whether to cancel the receipt left open, and the test cashier's
            // answer lets it go on.
            Assert.Contains("На фіскалі відкрито чек, попередньо анулювати його?", cashier.Shown);
            // One O4 cancel followed by one close of receipt 1 shows that the open receipt was
            // cleared once before the new sale.
            Assert.Single(harness.DeviceCommands("MINI <- O4 cancel receipt"));
            Assert.Single(harness.DeviceCommands("MINI    receipt 1 closed"));
        }

        [Fact]
        public void CashInAndOutXReportAndRegisterData()
        {
            Assert.Equal(500m, fiscal.DoPayIn(500m, null, cashier).CashSum);
            Assert.Equal(300m, fiscal.DoPayOut(200m, null, cashier).CashSum);
            fiscal.DoXReport("Касир", cashier);

            // The O6 filter catches both pay-in and pay-out lines, in the order they were sent.
            Assert.Equal(new[] { "MINI <- O6 pay-in 500.00", "MINI <- O6 pay-in 500.00", "MINI <- O6 pay-out 200.00" }, harness.DeviceCommands("MINI <- O6"));
            Assert.Single(harness.DeviceCommands("MINI <- OB"));
            Assert.Single(harness.DeviceCommands("MINI <- OC report X"));
            var status = fiscal.GetCashRegisterStatus(null);
            Assert.Equal(1, status.SessionStatus);
            Assert.Equal(1, fiscal.GetCashRegisterResult().Session);
            // 300 + 30000000 = 30000300, so a sum in the tens of millions comes back whole.
            Assert.Equal(30000300m, fiscal.DoPayIn(30000000m, null, cashier).CashSum);
        }

        [Fact]
        public void AnswersOutOfStepAreRetriedAFewTimesThenRefusedAndTheNextRequestIsRetriedAgain()
        {
            // With spoiled answers that never stop, the retries run out and harness.Failure gets
            // the plug-in's text for a bad answer.
            mini.AnswerNextWith(0x30, int.MaxValue);
            Assert.Equal("Фіскал надав некоректну відповідь", harness.Failure(() => fiscal.GetCashRegisterStatus(null)));

            // Four spoiled answers are more than the retries cover, so the call fails with a
            // DeviceException.
            mini.AnswerNextWith(21, 4);
            Assert.StartsWith("Помилка відповіді фіскалу: ", Assert.Throws<DeviceException>(() => fiscal.GetCashRegisterStatus(null)).Message);
            // One spoiled answer is covered by a retry and the call succeeds. This also shows that
            // the failures before it left the plug-in usable.
            mini.AnswerNextWith(21, 1);
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);
        }

        [Fact]
        public void ZReportWaitsOnlyUntilThePortIsOpenAgain()
        {
            // RecordingLog keeps the plug-in's log lines written during the Z report.
            var log = RecordingLog.During(() => fiscal.DoZReport("Касир", cashier));

            Assert.Single(harness.DeviceCommands("MINI <- OC report Z"));
            // The 60 s wait and reconnect is logged exactly once for the whole Z report.
            Assert.Single(log.Lines, "Port is closed, sleep 60s and reconnect");
            Assert.Contains("Z-Report, SN " + harness.Serial + "MN done", log.Lines);
        }

        [Fact]
        public void PayOutOfMoreThanTheDrawerHoldsIsRefusedWithTheDeviceErrorText()
        {
            // The drawer is empty in a new test, so a pay-out of 50 would make the cash negative,
            // and the device refuses it.
            var error = Assert.Throws<DeviceException>(() => fiscal.DoPayOut(50m, null, cashier));
            Assert.Equal("16, отрицательная сумма", error.Message);
        }

        [Fact]
        public void PeriodArticleAndZCopyReports()
        {
            fiscal.GetPeriodReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), true);
            fiscal.GetPeriodReport(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false);
            fiscal.GetArticulReport(true);
            fiscal.DoZReportCopy(3);

            // Offset 18 is the length of "MINI <- OC report ". A line such as "MINI <- OC report
            // period short <last word>" becomes "period short". The true passed to
            // GetArticulReport shows up as "with zeroing".
            Assert.Equal(new[] { "period short", "period full", "articles with zeroing", "Z copy" },
                harness.DeviceCommands("MINI <- OC report ").Select(l => l.Substring(18, l.LastIndexOf(' ') - 18)));
        }
    }
}
