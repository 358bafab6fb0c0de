/*
 * Runs fiscal jobs against an MgDevice that listens for HTTP on a free local port, with the
 * plug-in set to the "MG" model over "IP" at that address. Each test drives the plug-in's public
 * calls and then checks both the returned sums and the request lines the harness recorded in its
 * device log. It finds those lines by their start, so the order of the lines in the log is the
 * order in which the device received the requests. The harness, the listener and the plug-in are
 * all built in the constructor and released in Dispose. xUnit makes a new instance for each test,
 * so no device state is carried from one test into the next.
 */
using System;
using System.Linq;
using System.Net;
using DeviceStandIn;
using Resto.Front.Api.Exceptions;
using Xunit;

namespace FiscalPlugin.Tests
{
    /// <summary>Jobs 3-9 on MG N707TS over HTTP against the device stand-in, behind the licence check.</summary>
    public class MgTests : IDisposable
    {
        readonly DeviceHarness harness = new DeviceHarness();
        readonly HttpListener device;
        readonly AbstractFiscal fiscal;
        readonly Cashier cashier = new Cashier();

        public MgTests()
        {
            var port = DeviceHarness.FreePort();
            device = new MgDevice { Log = harness.DeviceLog, SerialNumber = harness.Serial }.Listen(port);
            // The address carries the port chosen above, so the plug-in reaches this listener and
            // no other one.
            fiscal = harness.StartFiscal(harness.Settings("MG", "IP", address: "127.0.0.1:" + port));
        }

        public void Dispose()
        {
            // Releases the plug-in first, then the listener it talks to, and the harness that owns
            // the log last.
            fiscal.Dispose();
            device.Close();
            harness.Dispose();
        }

        /// <summary>
        /// Receipts and cash-in or cash-out documents all go to /cgi/chk, so this prefix gives the
        /// fiscal documents in the order they were sent, and leaves out the report requests under
        /// /cgi/proc.
        /// </summary>
        string[] Documents() => harness.DeviceCommands("MG <- POST /cgi/chk");

        [Fact]
        public void SaleOfTwoDishesIsOneDocumentWithDiscountPaymentsAndSlip()
        {
            fiscal.DoOpenShift("Касир", cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);

            Assert.Equal(harness.Serial, fiscal.serialNumber);
            var sale = Assert.Single(Documents());
            // A sale opens with key "F". The first dish is 2 × 85.0 = 170.0, and the discount of
            // -10.0 follows it directly, giving 160.0. The second dish adds 45.50, for a total of
            // 205.50. The cash payment uses "no" 1 and is followed by the slip's bank comment.
            Assert.StartsWith("MG <- POST /cgi/chk {\"F\":[" +
                "{\"S\":{\"code\":\"1\",\"price\":85.0,\"qty\":2.000,\"name\":\"Борщ з пампушками\",\"tax\":\"1\"}},{\"D\":{\"sum\":-10.0}}," +
                "{\"S\":{\"code\":\"2\",\"price\":45.50,\"qty\":1.000,\"name\":\"Кава\",\"tax\":\"2\"}}," +
                "{\"P\":{\"sum\":100.0,\"no\":1}},{\"C\":{\"cm\":\"ПРИВАТБАНК\"}}", sale);
            // The card's RRN comment goes just before the card payment, which uses "no" 4 and
            // covers 205.50 − 100 = 105.50. The order number closes the document.
            Assert.Contains("{\"C\":{\"cm\":\"RRN: 123456789012\"}},{\"P\":{\"sum\":105.50,\"no\":4}},{\"C\":{\"cm\":\"Номер замовлення 17\"}}]}", sale);
            Assert.Equal(100m, result.CashSum);
            Assert.Equal(205.50m, result.TotalIncomeSum);
            Assert.Equal(1, fiscal.GetCashRegisterStatus(null).SessionStatus);
        }

        [Fact]
        public void SlipOfAChequePaidWithTwoCardsIsPrintedOnce()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            // The two card sums are 55.50 + 50 = 105.50, the same card total as the one-card
            // cheque, so the receipt still balances at 205.50.
            cheque.CardPayments[0].Sum = 55.50m;
            cheque.CardPayments.Add(new Resto.Front.Api.Data.Device.Tasks.ChequePayment { Sum = 50m });

            fiscal.DoCheque(cheque, cashier);

            var sale = Assert.Single(Documents());
            // Matches the escaped RRN comment as literal text. Exactly one match shows that the
            // slip is added once per receipt and not once per card payment.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(sale, System.Text.RegularExpressions.Regex.Escape("{\"C\":{\"cm\":\"RRN: 123456789012\"}}")));
            Assert.Contains("{\"P\":{\"sum\":55.50,\"no\":4}},{\"P\":{\"sum\":50.0,\"no\":4}}", sale);
        }

        [Fact]
        public void RefundIsAReturnDocumentAndTakesTheSumsBack()
        {
            fiscal.DoCheque(DeviceHarness.TwoDishCheque(), cashier);
            var result = fiscal.DoCheque(DeviceHarness.TwoDishCheque(refund: true), cashier);

            // A refund opens the document with key "R" where a sale uses "F". Last() takes the
            // refund and skips the sale sent just before it.
            Assert.StartsWith("MG <- POST /cgi/chk {\"R\":[{\"S\":{\"code\":\"1\"", Documents().Last());
            // The refund takes back the 100 cash from the sale, so the drawer cash and the income
            // both end at 0.
            Assert.Equal(0m, result.CashSum);
            Assert.Equal(0m, result.TotalIncomeSum);
        }

        [Fact]
        public void CashInAndOutXAndZReportsAndRegisterData()
        {
            Assert.Equal(500m, fiscal.DoPayIn(500m, null, cashier).CashSum);
            // The pay-out is subtracted from the 500 paid in: 500 − 200 = 300.
            Assert.Equal(300m, fiscal.DoPayOut(200m, null, cashier).CashSum);
            fiscal.DoXReport("Касир", cashier);
            var z = fiscal.DoZReport("Касир", cashier);

            // Both cash operations are "IO" documents with a signed sum, and the pay-out is posted
            // as -200.0.
            Assert.Equal(new[] { "MG <- POST /cgi/chk {\"IO\":[{\"IO\":{\"sum\":500.0}}]}", "MG <- POST /cgi/chk {\"IO\":[{\"IO\":{\"sum\":-200.0}}]}" }, Documents());
            Assert.Single(harness.DeviceCommands("MG <- GET /cgi/proc/printreport?10"));
            Assert.Single(harness.DeviceCommands("MG <- GET /cgi/proc/printreport?0"));
            // The Z report reports session 1 and empties the drawer (cash 0). Status 0 afterwards
            // means the shift is closed.
            Assert.Equal(1, z.Session);
            Assert.Equal(0m, z.CashSum);
            Assert.Equal(0, fiscal.GetCashRegisterStatus(null).SessionStatus);
            Assert.Equal(harness.Serial, fiscal.GetCashRegisterResult().SerialNumber);
        }

        [Fact]
        public void PeriodArticleAndZCopyReports()
        {
            // The bool picks the report type: true is sent as 3 and false as 1, with both dates
            // written as year-month-day.
            fiscal.GetPeriodReport(new DateTime(2026, 12, 1), new DateTime(2026, 12, 9), true);
            fiscal.GetPeriodReport(new DateTime(2026, 11, 1), new DateTime(2026, 11, 30), false);
            fiscal.GetArticulReport();
            fiscal.DoZReportCopy(3);

            Assert.Equal(new[]
            {
                "MG <- GET /cgi/proc/printfmreport?3&2026-12-01&2026-12-09",
                "MG <- GET /cgi/proc/printfmreport?1&2026-11-01&2026-11-30",
                "MG <- GET /cgi/proc/printreport?20",
                "MG <- GET /cgi/proc/printmmcjrn?3&0&0",
            }, harness.DeviceCommands("MG <- GET /cgi/proc/"));
        }

        [Fact]
        public void DeviceRefusalReachesTheCashierAsItsErrorText()
        {
            var cheque = DeviceHarness.TwoDishCheque();
            cheque.CashPayments[0].Sum = 50m;

            // Cash of 50 with the unchanged card 105.50 leaves the 205.50 total short. The device
            // refuses, and the plug-in raises DeviceException.
            var error = Assert.Throws<DeviceException>(() => fiscal.DoCheque(cheque, cashier));

            // The message joins the device's error code with a text for it, so the cashier sees
            // both.
            Assert.Equal("xDF, Невірна сума платежу", error.Message);
            Assert.Single(harness.DeviceCommands("MG -> {\"err\":{\"e\":\"xDF\"}}"));
        }
    }
}
