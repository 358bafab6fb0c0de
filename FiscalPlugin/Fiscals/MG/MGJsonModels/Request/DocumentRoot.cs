/*
 * Builds the JSON request tree for an MG fiscal device from a front-end ChequeTask, using short
 * Newtonsoft.Json keys. The cheque constructor of DocumentRoot walks sales, then cash payments,
 * then card payments, then the order number, and turns each into a ChequeLine that fills one of
 * its slots. Null slots and null lists are left out of the JSON, so each line serializes under a
 * single key. A refund moves the built list from "F" to "R", while the decimal constructor builds
 * a one-line cash in/out document instead.
 */
namespace FiscalPlugin.Fiscals.MG.MGJsonModels.Request
{
    using Newtonsoft.Json;
    using Resto.Front.Api.Data.Device.Tasks;
    using StringExtensions.PaymentTransaction;
    using System;
    using System.Collections.Generic;

    public class DocumentRoot
    {
        [JsonProperty("F", NullValueHandling = NullValueHandling.Ignore)]
        public List<ChequeLine> Cheque { get; set; }
        [JsonProperty("R", NullValueHandling = NullValueHandling.Ignore)]
        public List<ChequeLine> ReturnCheque { get; set; }
        [JsonProperty("IO", NullValueHandling = NullValueHandling.Ignore)]
        public List<ChequeLine> InputOutput { get; set; }
        /// <summary>
        /// NonFiscalCheque is not set by either constructor here; its "P" key sits at the root, so
        /// it does not clash with the "P" payment key inside ChequeLine.
        /// </summary>
        [JsonProperty("P", NullValueHandling = NullValueHandling.Ignore)]
        public List<ChequeLine> NonFiscalCheque { get; set; }


        public DocumentRoot(ChequeTask chequeTask)
        {

            Cheque = new List<ChequeLine>();
            foreach (ChequeSale sale in chequeTask.Sales)
            {
                // Each sale line is followed by a discount line only when its discount or increase
                // is non-zero.
                Cheque.Add(new ChequeLine() { Sale = new Sale(sale) });
                if (sale.DiscountSum.Value == 0 && sale.IncreaseSum.Value == 0) continue;
                // The net adjustment is the increase minus the discount, so a discount of 5 and an
                // increase of 2 give -3, and a negative sum acts as a discount.
                decimal allDiscountAndIncrease = 0;
                allDiscountAndIncrease -= sale.DiscountSum.Value;
                allDiscountAndIncrease += sale.IncreaseSum.Value;
                Cheque.Add(new ChequeLine() { Discount = new Discount() { Sum = allDiscountAndIncrease } });
            }
            // Cash payments are always listed before card payments.
            foreach (ChequePayment payment in chequeTask.CashPayments)
            {
                Cheque.Add(new ChequeLine() { Payment = new Payment(payment, true) { Sum = payment.Sum } });
            }
            foreach (ChequePayment payment in chequeTask.CardPayments)
            {
                // The transaction text is written only once, before the payment equal to the first
                // card payment, and only when it holds an RRN.
                if (payment == chequeTask.CardPayments[0] && chequeTask.TextAfterCheque.ContainRRN())
                    foreach(string line in chequeTask.TextAfterCheque.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each non-empty line of the text becomes its own comment line, and
                        // RemoveEmptyEntries drops blank lines.
                        Cheque.Add(new ChequeLine() { Coment = new Comment() { text = line } });
                    }
                Cheque.Add(new ChequeLine() { Payment = new Payment(payment, false) { Sum = payment.Sum } });
            }
            // An order number of 0 means no order, so no comment line is added; the text reads
            // "Order number N" in Ukrainian.
            if (chequeTask.OrderNumber != 0)
                Cheque.Add(new ChequeLine() { Coment = new Comment() { text = $"Номер замовлення {chequeTask.OrderNumber}" } });

            // For a refund the same list object moves to ReturnCheque, and nulling Cheque keeps
            // "F" out of the JSON.
            if (chequeTask.IsRefund)
            {
                this.ReturnCheque = Cheque;
                this.Cheque = null;
            }
        }
        //In-out
        public DocumentRoot(decimal inputOutputSum)
        {
            InputOutput = new List<ChequeLine>() { new ChequeLine() { InputOutput = new InputOutput() { Sum = inputOutputSum } } };            
        }
    }

    /// <summary>
    /// The constructors in this file fill only one property per line, so each line serializes as an
    /// object with one key such as "S", "D", "P" or "C".
    /// </summary>
    public class ChequeLine
    {
        [JsonProperty("S", NullValueHandling = NullValueHandling.Ignore)]
        public Sale Sale { get; set; }
        [JsonProperty("D", NullValueHandling = NullValueHandling.Ignore)]
        public Discount Discount { get; set; }
        [JsonProperty("P", NullValueHandling = NullValueHandling.Ignore)]
        public Payment Payment { get; set; }
        [JsonProperty("C", NullValueHandling = NullValueHandling.Ignore)]
        public Comment Coment { get; set; }
        [JsonProperty("IO", NullValueHandling = NullValueHandling.Ignore)]
        public InputOutput InputOutput { get; set; }
    }

    /// <summary>
    /// DocumentRoot sets only Sum, so prc and all stay null and are omitted.
    /// </summary>
    public class Discount
    {
        [JsonProperty("sum", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Sum { get; set; }
        [JsonProperty("prc", NullValueHandling = NullValueHandling.Ignore)]
        public long? Prc { get; set; }
        [JsonProperty("all", NullValueHandling = NullValueHandling.Ignore)]
        public long? All { get; set; }
    }

    //Внесення-видача
    public class InputOutput
    {
        /// <summary>
        /// Sum is a non-nullable decimal, so NullValueHandling has no effect and sum is always
        /// written.
        /// </summary>
        [JsonProperty("sum", NullValueHandling = NullValueHandling.Ignore)]
        public decimal Sum { get; set; }
    }

    public class Payment
    {
        public Payment(ChequePayment payment, bool isCash)
        {
            this.Sum = payment.Sum;
            // A non-empty register id is parsed with Convert.ToInt32, which throws on non-numeric
            // text; without one, cash gets 1 and card gets 4.
            this.No = !string.IsNullOrEmpty(payment.PaymentRegisterId) ?
                Convert.ToInt32(payment.PaymentRegisterId) : (isCash ? 1 : 4);

            // Card details are filled only for a non-cash payment whose comment holds an RRN;
            // otherwise they stay null and are left out.
            if (isCash || string.IsNullOrEmpty(payment.Comment)) return;
            if (!(payment.Comment.ContainRRN())) return;

            Rrn = payment.Comment.GetRRN();
            Bank = payment.Comment.BankId();
            Card = payment.Comment.CreditCardNUmber();
            Term = payment.Comment.PaymentTerminalId();
            Authcode = payment.Comment.ConfirmationCode();
            Paysyst = payment.Comment.PaymentSystemName();
        }
        /// <summary>
        /// Sum and No have no null handling because both are non-nullable and are always written.
        /// </summary>
        [JsonProperty("sum")]
        public decimal Sum { get; set; }
        [JsonProperty("no")]
        public int No { get; set; }
        [JsonProperty("fee", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Fee { get; set; }
        [JsonProperty("rrn", NullValueHandling = NullValueHandling.Ignore)]
        public string Rrn { get; set; }
        [JsonProperty("bank", NullValueHandling = NullValueHandling.Ignore)]
        public string Bank { get; set; }
        [JsonProperty("card", NullValueHandling = NullValueHandling.Ignore)]
        public string Card { get; set; }
        [JsonProperty("term", NullValueHandling = NullValueHandling.Ignore)]
        public string Term { get; set; }
        [JsonProperty("authcode", NullValueHandling = NullValueHandling.Ignore)]
        public string Authcode { get; set; }
        /// <summary>
        /// Fee and Needsign are never set by the constructor, so they are omitted.
        /// </summary>
        [JsonProperty("needsign", NullValueHandling = NullValueHandling.Ignore)]
        public long? Needsign { get; set; }
        [JsonProperty("paysyst", NullValueHandling = NullValueHandling.Ignore)]
        public string Paysyst { get; set; }
    }

    [JsonObject("C")]
    public class Comment
    {
        /// <summary>
        /// With the default null handling, a null text is written as "cm": null.
        /// </summary>
        [JsonProperty(PropertyName = "cm")]
        public string text { get; set; }
    }

    public class Sale
    {
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("price")]
        public decimal Price { get; set; }
        private decimal qty;
        [JsonProperty("qty", NullValueHandling = NullValueHandling.Ignore)]
        public decimal? Qty { get { return qty + 0.000M; } set { qty = (decimal)value; } }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("tax")]
        public string Tax { get; set; }
        [JsonProperty("uktzed", NullValueHandling = NullValueHandling.Ignore)]
        public string Uktzed { get; set; }
        [JsonProperty("excise", NullValueHandling = NullValueHandling.Ignore)]
        public List<Excise> Excise { get; set; }
        [JsonProperty("flg", NullValueHandling = NullValueHandling.Ignore)]
        public long? Flg { get; set; }
        public Sale(ChequeSale chequeSale)
        {
            this.Code = chequeSale.Code;
            this.Price = chequeSale.Price.Value;
            this.Qty = chequeSale.Amount;
            this.Name = chequeSale.Name;
            this.Tax = chequeSale.TaxId;
            if (!string.IsNullOrEmpty(chequeSale.CommodityMark))
            {   
                Excise = new List<Excise>();
                // One Excise entry is added per unit, and the loop runs while i is below Qty. A
                // quantity of 2 gives 2 entries, but 2.5 gives 3, each carrying the same mark.
                for (int i = 0; i < Qty; i++)
                    Excise.Add(new Excise(chequeSale.CommodityMark));
            }
            // Spaces are stripped, so "2203 00 09" becomes "22030009"; a null code stays null and
            // is omitted.
            this.Uktzed = chequeSale.TaricCode?.Replace(" ", "");
        }
    }
    public class Excise
    {
        [JsonProperty("stamp")]
        public string Stamp { get; set; }
        public Excise(string stamp)
        {
            this.Stamp = stamp;
        }
    }
}
