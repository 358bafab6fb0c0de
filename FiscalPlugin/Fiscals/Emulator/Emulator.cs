/*
 * Acts as a cash register that needs no device: shift, X and Z reports and status queries return a
 * fixed successful result carrying this emulator's serial number and the current time. The
 * constructor and StartFiscal derive the fiscal database path from that serial number. StartFiscal
 * must run before sales because it sets up the SQL connector and hooks the command handler's tax,
 * excise, rounding and open-cheque cancellation steps into the base class's sale and cheque
 * events. PayCheque sends transaction data and a group payment through the command handler, logs
 * the cheque, and returns a separately built payment packet.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.UI;
using StringExtensions.PaymentTransaction;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FiscalPlugin.Fiscals.Emulator
{
    public class Emulator : AbstractFiscal, IFixedAlreadyProgrammedPrice, IGroupPaymentCheque
    {
        /// <summary>
        /// Fixed serial number reported by results and GetSerialNumber, and used to name the fiscal
        /// database file.
        /// </summary>
        string serialNum = "ПМ200200200";

        public Emulator(FiscalCashRegisterSettings settings) : base(settings)
        {
            serialNumber = serialNum;
            // The database file sits in the plugin data folder and is named after the serial
            // number plus ".db".
            pathToFiscalDb = Path.Combine(FiscalPlugin.newPathToPluginData, serialNumber + ".db");
        }
        public CashRegisterResult GenerateCashRegisterResult()
        {
            // Every field except the serial number and the current time, formatted with the
            // current culture, is null; each reply gets the same fixed message.
            var res = new CashRegisterResult(null, null, null, serialNum, null, null, null, DateTime.Now.ToString());
            res.Message = "Всьо добре";
            return res;
        }
        public override string name => "Емулятор";

        public override FiscalType fiscalType => FiscalType.Emulator;

        public bool allowChangeProgrammedArticlePrice => true;

        /// <summary>
        /// The getter is always false and the setter discards its value, so article programming
        /// cannot be turned on.
        /// </summary>
        public bool NeedArticleProgramming { get => false; set { } }

        public override CashRegisterResult DoOpenShift(string cashierName, IViewManager viewManager)
        {
            return GenerateCashRegisterResult();
        }

        public override CashRegisterResult DoXReport(string cashier, IViewManager viewManager)
        {
            return GenerateCashRegisterResult();
        }

        public override CashRegisterResult DoZReport(string cashierName, IViewManager viewManager)
        {
            // Only the Z report clears the programmed articles; the other operations leave them in
            // place.
            programArticleHandler.ClearProgramArticles();
            return GenerateCashRegisterResult();
        }

        public override void StartFiscal(FiscalConfig config)
        {
            pathToFiscalDb = Path.Combine(FiscalPlugin.newPathToPluginData, serialNumber + ".db");
            // The SQL connector is keyed by the same serial number as the database file.
            sqlConnector.Initilize(serialNumber);
            // These casts require commandHandler to be an EmulatorCommandHandler. Each call to
            // StartFiscal adds another copy of every handler.
            this.BeforeSaleItemOperations += ((EmulatorCommandHandler)commandHandler).SetTaxSchemeBeforeSale;
            this.BeforeSaleItemOperations += ((EmulatorCommandHandler)commandHandler).SetExciseStamp;
            // Subscribed before ChequeSumsRoundSet, so in multicast order any open cheque is
            // cancelled before rounding is set for the new one.
            this.BeforeOpenChequeOperations += delegate (ChequeTask x)
            {
                ((EmulatorCommandHandler)commandHandler).TryCancelOpenedCheque();
                return null;
            };
            this.BeforeOpenChequeOperations += ((EmulatorCommandHandler)commandHandler).ChequeSumsRoundSet;
            this.BeforeCloseCheque += ((EmulatorCommandHandler)commandHandler).ChequeSumsRoundActivate;
        }

        public override CashRegisterStatus GetCashRegisterStatus(IReadOnlyCollection<CashRegisterStatusField> statusFields)
        {
            return new CashRegisterStatus();
        }

        public override CashRegisterResult GetCashRegisterResult()
        {
            return GenerateCashRegisterResult();
        }

        public override void Disconnect()
        {
        }
        public override string GetSerialNumber()
        {
            return serialNum;
        }

        public PacketInfo.ISimplePacket PayCheque(ChequeTask cheque)
        {
            // Если внесенная оплата - значит нужно добавлять данные транзакции
            if(!(string.IsNullOrEmpty(cheque.TextAfterCheque)))
            {
                if(PaymentDataStringExtension.ContainRRN(cheque.TextAfterCheque))
                {
                    // Transaction data goes out only when the text after the cheque carries an
                    // RRN, and always before the payment itself.
                    commandHandler.SendRequest(((Maria.MariaCommandCreator)commandCreator).SetTranzactionData(cheque));
                }
            }
            // The group payment request is sent on every call, whether or not card data is
            // present.
            commandHandler.SendRequest(((Maria.MariaCommandCreator)commandCreator).GroupPay(cheque));

            if (PaymentDataStringExtension.ContainRRN(cheque.TextAfterCheque))
            {
                PaymentDataStringExtension.GetRRN(cheque.TextAfterCheque);
                PaymentDataStringExtension.ConfirmationCode(cheque.TextAfterCheque);
                PaymentDataStringExtension.CreditCardNUmber(cheque.TextAfterCheque);
                PaymentDataStringExtension.PaymentTerminalId(cheque.TextAfterCheque);
                PaymentDataStringExtension.PaymentSystemName(cheque.TextAfterCheque);
                PaymentDataStringExtension.BankId(cheque.TextAfterCheque);

            }
            string chequeJson = MG.MGJsonCreator.GetChequeJson(cheque);
            PluginContext.Log.Info(chequeJson);
            // This packet is built separately from the one sent above and is the one returned.
            // commandCreator must pass the cast to both creator types.
            var res = ((EmulatorCommandCreator)commandCreator).GroupPay(cheque);
            // Logs the packet bytes decoded as Windows-1251 text.
            Logger.GetLogger().Info(Encoding.GetEncoding(1251).GetString(res.GetBytes()));
            return res;
        }

    }
}
