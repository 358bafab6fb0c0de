/*
 * Drives a Maria 304T fiscal register on top of AbstractFiscal, with commandCreator building
 * packets and commandHandler sending them over connPort. StartFiscal has to run first: it opens
 * the port and runs the handshake, cashier setup and tax reading. It also reads the document
 * counters and serial number, opens the per-serial database, and hooks handler steps onto the base
 * class's before-sale, before-open and before-close events. Cheques are paid as a group, the Z
 * report optionally bumps the report number and reconnects the port, and a fake result reports
 * success from the register's current state.
 */
using System.IO;
using System.Threading;
using FiscalPlugin.Fiscals;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using System;
using FiscalPlugin.PacketInfo;
using StringExtensions.PaymentTransaction;
using System.Text;

namespace FiscalPlugin.Fiscals.Maria
{
    public class Maria : AbstractFiscal, IGroupPaymentCheque, ICanSaleWithoutArticleProgramming, IFixedAlreadyProgrammedPrice, IIgnoreZeroPriceProduct
    {
        public override string name { get { return "Марія 304Т"; } }
        public override FiscalType fiscalType { get { return FiscalType.Maria; } }

        /// <summary>
        /// This always reports false, and the setter ignores any value.
        /// </summary>
        public bool NeedArticleProgramming
        {
            get => false;
            set { }
        }

        public bool allowChangeProgrammedArticlePrice => false;

        public Maria(FiscalCashRegisterSettings settings) : base(settings)
        { }

        /// <summary>
        /// Opening a shift sends no command and only returns the register state from the handler.
        /// </summary>
        public override CashRegisterResult DoOpenShift(string cashierName, IViewManager viewManager)
        {
            return commandHandler.GetCashRegisterResult();
        }

        public override string GetSerialNumber()
        {
            return commandHandler.GetSerialNumber();
        }

        /// <summary>
        /// When the text after the cheque carries an RRN, the transaction data goes out as a
        /// separate request first and its response is discarded; only the GroupPay response is
        /// returned.
        /// </summary>
        public ISimplePacket PayCheque(ChequeTask cheque)
        {
            if (!string.IsNullOrEmpty(cheque.TextAfterCheque) && cheque.TextAfterCheque.ContainRRN())
            {
                commandHandler.SendRequest(((MariaCommandCreator)commandCreator).SetTranzactionData(cheque));
            }
            return commandHandler.SendRequest(((MariaCommandCreator)commandCreator).GroupPay(cheque));
        }

        public override void StartFiscal(FiscalConfig config)
        {
            Logger.GetLogger().Info(String.Format("Try start fiscal Maria {0}, {1}", config.portName, config.baudRate));
            connPort = new ConnectionPort(config);
            commandHandler.SetPort(connPort);
            // The port is attached to the handler and opened before any request, and CashierName
            // is set from settings because RegisterCashier reads it back below.
            connPort.Open();
            (commandHandler as MariaCommandHandler).CashierName = FRsettings.Cashier.Value;
            ((MariaCommandHandler)commandHandler).SendInitialRequest();
            ((MariaCommandHandler)commandHandler).SendRequest(((MariaCommandCreator)commandCreator).SetCrcMode(false));
            ((MariaCommandHandler)commandHandler).RegisterServiceMan();
            ((MariaCommandHandler)commandHandler).RegisterCashier(((MariaCommandHandler)commandHandler).CashierName);
            ((MariaCommandHandler)commandHandler).GetTaxes();
            // The counters response is decoded as code page 866 before GLCN parses it.
            MariaSimplePacket response = (MariaSimplePacket)((MariaCommandHandler)commandHandler).GetFiscalDocumentsNumbersAndArticleMode();
            global::FiscalPlugin.Fiscals.Maria.Answer.GLCN glcn = new global::FiscalPlugin.Fiscals.Maria.Answer.GLCN(Encoding.GetEncoding(866).GetString(response.Data));
            Logger.GetLogger().Info(String.Format("Номер чеку: {0}, документу {1}, закритого {2}, Z-звіт {3}. Режим артикульної таблиці {4}",
                glcn.LastChequeNumber, glcn.LastDocumentNumber, glcn.LastClosedDocumentNumber, glcn.FiscalReportNumber, glcn.ArticleTableMode));
            // Any non-zero article table mode is switched to RegistrationNew.
            if ((byte)glcn.ArticleTableMode != 0)
            {
                ((MariaCommandHandler)commandHandler).SetArticleMode(MariaArticleMode.RegistrationNew);
            }

            // The database path and sqlConnector are keyed by serial number, so an empty serial
            // aborts startup with a DeviceException.
            serialNumber = GetSerialNumber();
            if (String.IsNullOrEmpty(serialNumber))
            {
                Logger.GetLogger().Info("Serial number empty");
                throw new DeviceException("Не вдалось прочитати серійний номер фіскалу");
            }
            pathToFiscalDb = Path.Combine(FiscalPlugin.newPathToPluginData, serialNumber + ".db");
            sqlConnector.Initilize(serialNumber);
            // Multicast handlers run in subscription order, so the tax scheme is set before the
            // excise stamp for each sale item.
            BeforeSaleItemOperations += ((MariaCommandHandler)commandHandler).SetTaxSchemeBeforeSale;
            BeforeSaleItemOperations += ((MariaCommandHandler)commandHandler).SetExciseStamp;
            // Before a cheque opens, any cheque left open is cancelled first, and only then are
            // the rounding sums set; rounding is activated before close.
            BeforeOpenChequeOperations += (ChequeTask x) =>
            {
                ((MariaCommandHandler)commandHandler).TryCancelOpenedCheque();
                return null;
            };
            BeforeOpenChequeOperations += ((MariaCommandHandler)commandHandler).ChequeSumsRoundSet;
            BeforeCloseCheque += ((MariaCommandHandler)commandHandler).ChequeSumsRoundActivate;
        }

        public override CashRegisterResult DoZReport(string cashierName, IViewManager viewManager)
        {
            PluginContext.Log.Info("Z-Report Maria, SN " + serialNumber);

            // When the handler's zReportPrinted flag is set, a session-open packet with a report
            // increment is sent before the Z report.
            if (((MariaCommandHandler)commandHandler).zReportPrinted)
            {
                PluginContext.Log.Info("Increment z-report number before print, SN " + serialNumber);
                ISimplePacket response = ((MariaCommandCreator)commandCreator).OpenSessionWuthReportIncrement();
                commandHandler.SendRequest(response);
            }
            commandHandler.SendRequest(commandCreator.ZReport());
            if (commandHandler is global::FiscalPlugin.HandlersProperties.INeedArticleManualClear)
            {
                ((global::FiscalPlugin.HandlersProperties.INeedArticleManualClear)commandHandler).ManualClearArticles();
            }
            // After the Z report, the handler-specific article clear runs if supported, and then
            // the plugin's record of programmed articles is cleared.
            programArticleHandler.ClearProgramArticles();

            // The port is always reconnected, and with needSleepOnZreport it is also closed for 60
            // seconds, blocking the calling thread, before reconnecting again.
            connPort.Reconnect();

            if (needSleepOnZreport)
            {
                connPort.Close();
                System.Threading.Thread.Sleep(60000);
                connPort.Reconnect();
            }

            return commandHandler.GetCashRegisterResult();
        }

        /// <summary>
        /// No cheque is printed; the current register state is read inside a Database_Fiscal scope
        /// on pathToFiscalDb.
        /// </summary>
        public override CashRegisterResult GetFakeFiscalResult(in ChequeTask chequeTask)
        {
            PluginContext.Log.Info("Return fake status with sum in register");
            using (new Database_Fiscal(pathToFiscalDb))
            {
                CashRegisterResult result = commandHandler.GetCashRegisterResult();
                decimal sum = 0.00M;
                foreach (ChequePayment payment in chequeTask.CardPayments)
                    sum += payment.Sum;
                // Success is forced on, the cash and income totals are cleared, and SaleNumber
                // goes up by one, so 41 becomes 42.
                result.Success = true;
                result.CashSum = null;
                if (result.SaleNumber != null) result.SaleNumber = result.SaleNumber + 1;
                result.TotalIncomeSum = null;

                return result;
            }
        }
    }
}
