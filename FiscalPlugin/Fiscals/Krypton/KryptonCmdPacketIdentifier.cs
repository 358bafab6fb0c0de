/*
 * Gives the byte offsets of header fields in a Krypton packet and the byte code of each Krypton
 * command.
 */
namespace FiscalPlugin.Fiscals.Krypton
{
    /// <summary>
    /// Each offset is one past the previous: ID 0, SIZE1 1, SEQ 2, CMD1 3, CMD2 4. Inserting a
    /// member shifts every field after it.
    /// </summary>
    public enum BytePosition : int
    {
        ID = 0,
        SIZE1 = ID + 1,
        SEQ = SIZE1 + 1,
        CMD1 = SEQ + 1,
        CMD2 = CMD1 +1,
    }
    public enum KryptonCmdPacketIdentifier : byte
    {
        getTime = (byte)'!',
        getSerial = (byte)'B',
        getVersion = (byte)'\x80',
        /// <summary>
        /// Characters above 0x7F are cast to their single-byte code, so 'à' becomes 0xE0.
        /// </summary>
        getCurrentSums = (byte)'à',
        getStatus = (byte)'\xA0',
        programArticle = (byte)'$',
        programArticleWithRequiredTaxSet = (byte)'*',
        openFiscalReceipt = (byte)'c',
        saleProduct = (byte)'d',
        discountIncreasePercent = (byte)'h',
        discountIncreaseAbsolute = (byte)'i',
        saleProductAlcohol = (byte)'|',
        closeFiscalReceipt = (byte)'e',
        payFiscalReceipt = (byte)'g',
        subTotal = (byte)'m',
        payCardFiscalReceipt = (byte)'x',
        cancellationOpenedReceipt = (byte)'k',
        payInOut = (byte)'n',
        payInOutExtend = (byte)'w',
        cutPaper = (byte)'\x86',
        openDrawer = (byte)'\x87',
        dayReports = (byte)'\xA1',
        dayInfoCounters = (byte)'â',
        setCashierParams = (byte)'/',
        periodReport = (byte)'\xA2',
        articleReport = (byte)'\xA4',
        openTextDocument = (byte)'`',
        zReportCopy = (byte)'ï',
        printComment = (byte)'a',
        /// <summary>
        /// binary, nak and syn are raw control bytes rather than command letters, with NAK 0x15 and
        /// SYN 0x16 as in ASCII.
        /// </summary>
        binary = 0x01,
        nak = 0x15,
        syn = 0x16,

    }
}
