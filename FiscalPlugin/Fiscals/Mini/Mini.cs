/*
 * Drives the Mini fiscal printer on top of AbstractFiscal. Opening a shift writes three device
 * settings and then registers the cashier. The Z-report clears device-side and program articles
 * before closing the port and waiting for it to come back. Commands are built by commandCreator,
 * which must be a MiniCommandCreator for the settings calls, and are sent through commandHandler.
 * The nested struct holds two-byte command codes.
 */
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.UI;
using System;
using System.Text;
using System.Threading;

namespace FiscalPlugin.Fiscals.Mini
{
    public class Mini : AbstractFiscal
    {
        public Mini()
        {
            this.needSleepOnZreport = true;
        }

        public Mini(FiscalCashRegisterSettings settings) : base(settings)
        {
            this.needSleepOnZreport = true;
        }

        public override string name
        {
            get
            {
                return "Міні ФП";
            }
        }

        public override FiscalType fiscalType
        {
            get
            {
                return FiscalType.MiniFp;
            }
        }

        public override CashRegisterResult DoOpenShift(string cashierName, IViewManager viewManager)
        {
            Logger.GetLogger().Info("Do open shift");
            // The as-cast yields null for any other creator type, so these calls throw unless
            // commandCreator is a MiniCommandCreator.
            commandHandler.SendRequest((commandCreator as MiniCommandCreator).SetSettings(49, 0, 3)); //вимикаємо синхронізацію рро при відкритті
            commandHandler.SendRequest((commandCreator as MiniCommandCreator).SetSettings(51, 0, 1)); //вимикаємо синхронізацію рро при закритті
            commandHandler.SendRequest((commandCreator as MiniCommandCreator).SetSettings(18, 6, 1)); //виставляємо код оподаткування 6. (Міні поки працює не в в усіх)
            RegisterCashierAndSetName(cashierName);
            // The SendRequest replies are discarded; the returned result comes from
            // commandHandler.GetCashRegisterResult.
            return commandHandler.GetCashRegisterResult();
        }

        public override string GetSerialNumber()
        {
            Logger.GetLogger().Info("Get Mini serial number");
            return this.commandHandler.GetSerialNumber();
        }

        public ISimplePacket RegisterCashierAndSetName(string cashierName)
        {
            // The name field is fixed at 24 bytes. The chosen name is encoded as Windows-1251 and
            // cut at 24 bytes, and the unused tail stays zero. When DefaultCashierName is on, the
            // configured Cashier replaces the name passed in.
            byte[] payload = new byte[24];
            byte[] cashierNameBfr = Encoding.GetEncoding(1251).GetBytes(FRsettings.DefaultCashierName.Value ? FRsettings.Cashier.Value : cashierName);
            Buffer.BlockCopy(cashierNameBfr, 0, payload, 0, cashierNameBfr.Length > 24 ? 24 : cashierNameBfr.Length);
            Logger.GetLogger().Info("Set cashier name: " + (FRsettings.DefaultCashierName.Value ? FRsettings.Cashier.Value : cashierName));
            // Registration is sent before the name setting, and only the name setting's reply is
            // returned.
            commandHandler.SendRequest(commandCreator.RegistrationCashier());
            return commandHandler.SendRequest((commandCreator as MiniCommandCreator).SetSettings(3, 0, payload)); //Set cashier name
        }

        public override CashRegisterResult DoZReport(string cashierName, IViewManager viewManager)
        {
            PluginContext.Log.Info("Z-Report, SN " + serialNumber);
            commandHandler.SendRequest(commandCreator.ZReport());
            // Handlers that implement INeedArticleManualClear get an explicit clear after the
            // Z-report; program articles are cleared for every handler.
            if (this.commandHandler is INeedArticleManualClear)
            {
                (this.commandHandler as INeedArticleManualClear).ManualClearArticles();
            }

            this.programArticleHandler.ClearProgramArticles();
            connPort.Close();

            // While the port reports closed, each pass waits a full minute and then reconnects,
            // for at most 4 passes. This call can therefore block for about four minutes, and it
            // returns the handler's result even if the port never reopens.
            int timeSleep = 4;
            while (connPort.IsOpen() == false && timeSleep != 0)
            {
                timeSleep--;
                Logger.GetLogger().Info("Port is closed, sleep 60s and reconnect");
                Thread.Sleep(1000 * 60);
                connPort.Reconnect();
            }
            PluginContext.Log.Info("Z-Report, SN " + serialNumber + " done");

            return commandHandler.GetCashRegisterResult();
        }

        /// <summary>
        /// Some entries carry identical bytes: OA and ERR, RFP and READFP, ID and RSETT. The arrays
        /// are static and shared, so changing an element changes it for every user.
        /// </summary>
        public struct Commmand
        {
            public static byte[] ID = { 0x30, 0x31 };
            public static byte[] OC = { 0x4F, 0x43 };
            public static byte[] GM = { 0x47, 0x4D };
            public static byte[] GS = { 0x47, 0x53 };
            public static byte[] O1 = { 0x4F, 0x31 };
            public static byte[] O2 = { 0x4F, 0x32 };
            public static byte[] O3 = { 0x4F, 0x33 };
            public static byte[] O4 = { 0x4F, 0x34 };
            public static byte[] O5 = { 0x4F, 0x35 };
            public static byte[] O6 = { 0x4F, 0x36 };
            public static byte[] O8 = { 0x4F, 0x38 };
            public static byte[] OA = { 0x4F, 0x41 };
            public static byte[] OB = { 0x4F, 0x42 };
            public static byte[] PT = { 0x50, 0x54 };
            public static byte[] SM = { 0x53, 0x4d };
            public static byte[] DO = { 0x44, 0x4f };
            public static byte[] PA = { 0x33, 0x30 };
            public static byte[] RP = { 0x37, 0x30 };
            public static byte[] RTC = { 0x39, 0x31 };
            public static byte[] RFP = { 0x30, 0x34 };
            public static byte[] ACZ = { 0x45, 0x35 };
            public static byte[] ERR = { 0x4F, 0x41 };
            public static byte[] WSETT = { 0x30, 0x30 };
            public static byte[] RSETT = { 0x30, 0x31 };
            public static byte[] READFP = { 0x30, 0x34 };
        }
    }
}
