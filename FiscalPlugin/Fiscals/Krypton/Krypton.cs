/*
 * Krypton driver on AbstractFiscal that prints articul and period reports as a text document. Each
 * report sends an open-text-document request, the report command and a close-cheque request, in
 * that order, through the shared command handler. StartFiscal runs the base start first and then
 * reads the device version from the handler.
 */
using System;
using FiscalPlugin.Fiscals.Exellio;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class Krypton : AbstractFiscal
    {
        /// <summary>
        /// Set only by StartFiscal, from a handler that must implement IVersionable; with any other
        /// handler the as-cast gives null and the call throws.
        /// </summary>
        FiscalVersion fiscalVersion;
        public override string name => "Krypton";
        public override FiscalType fiscalType => FiscalType.Krypton;

        public Krypton(FiscalCashRegisterSettings settings) : base(settings)
        {

        }

        public override CashRegisterResult DoOpenShift(string cashierName, IViewManager viewManager)
        {
            return null;
        }

        public override string GetSerialNumber()
        {
            return commandHandler.GetSerialNumber();
        }

        public override void GetArticulReport(bool isZreport)
        {
            // The cast needs the creator to be a KryptonCommandCreator; with any other type, as
            // yields null and this line throws NullReferenceException.
            commandHandler.SendRequest((commandCreator as KryptonCommandCreator).OpenTextDocument());
            commandHandler.SendRequest(commandCreator.PrintArticulReport(isZreport));
            commandHandler.SendRequest((commandCreator as KryptonCommandCreator).CloseCheque(true));
        }

        public override void GetPeriodReport(DateTime dateFrom, DateTime dateTo, bool simple)
        {
            commandHandler.SendRequest((commandCreator as KryptonCommandCreator).OpenTextDocument());
            commandHandler.SendRequest(commandCreator.GetPeriodReport(dateFrom, dateTo, simple));
            commandHandler.SendRequest((commandCreator as KryptonCommandCreator).CloseCheque(true));
        }

        public override void StartFiscal(FiscalConfig config)
        {
            base.StartFiscal(config);
            fiscalVersion = (commandHandler as IVersionable).GetVersion();
        }

    }
}
