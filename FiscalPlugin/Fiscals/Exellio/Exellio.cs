/*
 * Exellio plugs the Exellio register into the shared AbstractFiscal flow, reports its name and
 * type, and fetches the serial number through commandHandler.
 */
using FiscalPlugin.Fiscals;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.UI;

namespace FiscalPlugin.Fiscals.Exellio
{
    public class Exellio : AbstractFiscal, IIgnoreZeroPriceProduct, IFixedAlreadyProgrammedPrice
    {
        public Exellio(FiscalCashRegisterSettings settings) : base(settings) { }

        public override string name
        {
            get => "Exellio";
        }
        public override FiscalType fiscalType
        {
            get => FiscalType.Exellio;
        }

        /// <summary>
        /// Returns null without sending anything, so no shift-opening command reaches the device.
        /// </summary>
        public override CashRegisterResult DoOpenShift(string cashierName, IViewManager viewManager)
        {
            return null;
        }

        public override string GetSerialNumber()
        {
            return commandHandler.GetSerialNumber();
        }

        public bool allowChangeProgrammedArticlePrice => true;
    }
}
