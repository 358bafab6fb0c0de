/*
 * Describes the device answer with the last cheque, document and closed-document numbers, the
 * article table mode and the Z-report number. The field widths 10+10+10+1+1+1+4 add up to the
 * declared 37 characters.
 */
using FiscalPlugin.PacketAttributes;

namespace FiscalPlugin.Fiscals.Maria.Answer
{
    [FullRawClassLengthAttribute(37)]
    public class GLCN : MariaBaseDataPiece
    {
        public GLCN(string rawData) : base(rawData) {}

        [ParameterRawLength(10)]
        public int LastChequeNumber { get; set; }
        [ParameterRawLength(10)]
        public int LastDocumentNumber { get; set; }
        [ParameterRawLength(10)]
        public int LastClosedDocumentNumber { get; set; }
        [ParameterRawLength(1)]
        public MariaArticleMode ArticleTableMode { get; set; }
        [ParameterRawLength(1)]
        public int NotUse { get; set; }
        [ParameterRawLength(1)]
        public int FiscalReportZeroing { get; set; }
        [ParameterRawLength(4)]
        public int FiscalReportNumber { get; set; }
    }
}
