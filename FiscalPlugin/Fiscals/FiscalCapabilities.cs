/*
 * Capability interfaces that a device class implements to offer optional features: Z-report
 * copies, sales without article programming, error text, excise-stamp limits, skipping zero-price
 * dishes, fixed programmed prices, paying a whole cheque at once, and reading the version. Code
 * checks them by interface type, as EmulatorCommandCreator does for
 * ICanSaleWithoutArticleProgramming through GetInterface.
 */
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;

namespace FiscalPlugin.Fiscals
{
    internal interface ICanPrintZReportCopy
    {
        ISimplePacket ZReportCopy(int number);
    }

    /// <summary>
    /// EmulatorCommandHandler implements this with a getter fixed to false.
    /// </summary>
    public interface ICanSaleWithoutArticleProgramming
    {
        bool NeedArticleProgramming { get; set; }
    }

    public interface IErrorInfo
    {
        string GetErrorDescription(byte[] errorCode);
    }

    internal interface IExciseStampLimitable
    {
        int MaximumStampsForItem { get; set; }
        bool CanSetDifferentStampsToItem { get; set; }
        bool CanAddStampToFractionalItem { get; set; }
        int MaximumItemCountWithStamp { get; set; }
        bool ForAnyItemNeedSeparateStamp { get; set; }
    }

    /// <summary>
    /// Страви з нульовою ціною не передаються у фіскал.
    /// </summary>
    internal interface IIgnoreZeroPriceProduct
    {
    }

    public interface IFixedAlreadyProgrammedPrice
    {
        bool allowChangeProgrammedArticlePrice { get; }
    }

    /// <summary>
    /// Takes the whole cheque, so all payments are built into one packet.
    /// </summary>
    public interface IGroupPaymentCheque
    {
        ISimplePacket PayCheque(ChequeTask cheque);
    }

    internal interface IVersionable
    {
        FiscalVersion GetVersion();
    }
}
