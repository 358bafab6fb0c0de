/*
 * JSON models for the register's payment report and cash tape. GetCashRegisterResult reads
 * PaymentsSumInMemory from the payments report. The tape classes nest receipts holding a comment,
 * sale lines and a payment under the device's one-letter keys.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace FiscalPlugin.Fiscals.MG.MGJsonModels.Response
{
    public class PaymentsSumInMemory
    {
        public int no { get; set; }
        /// <summary>
        /// The only field GetCashRegisterResult reads: the first entry alone and the total of all
        /// entries.
        /// </summary>
        public decimal sum { get; set; }
    }

    public class PaymentsTable
    {
        public int id { get; set; }
        public int Param { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The JsonObject string only sets the contract id; the key a Comment sits under comes from the
    /// owning property's JsonProperty, here "C".
    /// </summary>
    [JsonObject("C")]
    public class Comment
    {
        [JsonProperty(PropertyName = "cm")]
        public string text { get; set; }
    }

    [JsonObject("F")]
    public class SaleReceipt
    {
        [JsonProperty("C")]
        public Comment Coment { get; set; }

        /// <summary>
        /// One entry per sold line, under the key "S".
        /// </summary>
        [JsonProperty("S")]
        public List<Sale> Sale { get; set; }

        [JsonProperty("P")]
        public Payment Payment { get; set; }
    }

    public class CashRegisterTape
    {
        public int id { get; set; }
        public int no { get; set; }
        public int beg_id { get; set; }
        public int oper_id { get; set; }
        public int datetime { get; set; }
        public int DI { get; set; }
        /// <summary>
        /// Receipts of this tape entry, under the key F.
        /// </summary>
        public List<SaleReceipt> F { get; set; }
    }

    

    [JsonObject("P")]
    public class Payment
    {
        public int no { get; set; }
        public string name { get; set; }
        /// <summary>
        /// Payment amounts here are double, unlike the decimal sum in PaymentsSumInMemory.
        /// </summary>
        public double sum { get; set; }
        public double rrn { get; set; }
        public double card { get; set; }
        public double bank { get; set; }
        public double term { get; set; }
        public double authcode { get; set; }
        public double fee { get; set; }
        public double paysyst { get; set; }
    }

    public class Root
    {
    }

    [JsonObject("S")]
    public class Sale
    {
        public int code { get; set; }
        public string uktzed { get; set; }
        public string excise { get; set; }
        public string name { get; set; }
        public double qty { get; set; }
        public double price { get; set; }
        public double sum { get; set; }
        public int dep { get; set; }
        public int grp { get; set; }
        public int tax { get; set; }
    }
}
