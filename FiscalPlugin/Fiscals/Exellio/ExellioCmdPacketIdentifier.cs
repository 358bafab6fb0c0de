/*
 * Maps each Exellio command to the single byte that identifies it in a packet.
 */
namespace FiscalPlugin.Fiscals.Exellio
{
    public enum ExellioCmdPacketIdentifier : byte
    {       
        getTime = (byte)'>',
        /// <summary>
        /// getSerial and getVersion share 'Z', and saleProduct and saleProductAlcohol share ':'.
        /// Equal enum values cannot be told apart by ToString or by separate switch cases.
        /// </summary>
        getSerial = (byte)'Z',
        getVersion = (byte)'Z',
        getCurrentSums = (byte)'n',
        getStatus = (byte)'J',
        programArticle = (byte)'k',
        printTextLine = (byte)'6',
        openFiscalReceipt = (byte)'0',
        openReturnReceipt = (byte)'U',
        saleProduct = (byte)':',
        discountIncreasePercent = (byte)'h',
        discountIncreaseAbsolute = (byte)'i',
        saleProductAlcohol = (byte)':',
        closeFiscalReceipt = (byte)'8',
        subTotal = (byte)'5',
        payCardFiscalReceipt = (byte)'x',
        cancellationOpenedReceipt = (byte)'9',
        payInOut = (byte)'F',
        cutPaper = (byte)'-',
        /// <summary>
        /// A char cast to byte keeps its code unit's value, so 'ï' becomes 0xEF.
        /// </summary>
        openDrawer = (byte)'\x87',
        dayReports = (byte)'E',
        lastZReportInfo = (byte)'@',
        setCashierName = (byte)'f',
        setCashierPassword = (byte)'e',
        periodReportSimple = (byte)'O',
        periodReportFull = (byte)'^',
        articleReport = (byte)'o',
        openTextDocument = (byte)'`',
        zReportCopy = (byte)'ï',
        playMelody = (byte)'P',
        sessionDuration = (byte)'.',
        taxExchange = (byte)'z',
    }

}
