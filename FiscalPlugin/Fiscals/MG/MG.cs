/*
 * Adapts the shared AbstractFiscal base to one device type. The serial-number and open-shift calls
 * go straight to commandHandler. PayCheque casts commandCreator to MGCommandCreator to build a
 * single request for the whole cheque, then sends it.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Exceptions;


namespace FiscalPlugin.Fiscals.MG
{
    public class MG : AbstractFiscal, IGroupPaymentCheque
    {
        public static string fiscalName = "MG N707TS TCP/IP";
        public static string username = "1";
        public static string password = "0";

        public override string name => fiscalName;

        public override FiscalType fiscalType => FiscalType.MG;


        public MG(FiscalCashRegisterSettings settings) : base(settings)
        {
        }

        public override string GetSerialNumber()
        {
            return commandHandler.GetSerialNumber();
        }
        
        public ISimplePacket PayCheque(ChequeTask cheque)
        {
            // The cast throws InvalidCastException unless the base class was given an
            // MGCommandCreator.
            var request = ((MGCommandCreator)commandCreator).CreateCheque(cheque);
            return commandHandler.SendRequest(request);
        }
        public override CashRegisterResult DoOpenShift(string cashierName, Resto.Front.Api.UI.IViewManager viewManager)
        {
            // Only asks commandHandler for a cash-register result; cashierName and viewManager are
            // not used.
            return commandHandler.GetCashRegisterResult();
        }

        
    }
}
