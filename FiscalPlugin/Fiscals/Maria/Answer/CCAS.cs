/*
 * Describes a fixed-width device answer holding eight cash totals, such as start, end, pay-in,
 * pay-out and non-cash sums. Each field is marked as 11 raw characters, and 8 × 11 = 88 matches
 * the declared whole length.
 */
using FiscalPlugin.PacketAttributes;

namespace FiscalPlugin.Fiscals.Maria.Answer
{
    [FullRawClassLengthAttribute(88)]
    public class CCAS : MariaBaseDataPiece
    {
        public CCAS(string rawData) : base(rawData) { }
        [ParameterRawLength(11)]
        public decimal StartSum { get; set; }
        [ParameterRawLength(11)]
        public decimal PayIn { get; set; }
        [ParameterRawLength(11)]
        public decimal PayOut { get; set; }
        [ParameterRawLength(11)]
        public decimal IncomeSum { get; set; }
        [ParameterRawLength(11)]
        public decimal OutcomeSum { get; set; }
        [ParameterRawLength(11)]
        public decimal EndSum { get; set; }
        [ParameterRawLength(11)]
        public decimal NonCashPayments { get; set; }
        [ParameterRawLength(11)]
        public decimal NonCashRefounds { get; set; }
    }
}
