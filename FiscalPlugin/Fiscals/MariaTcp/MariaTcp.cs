/*
 * Starts a Maria fiscal register over TCP/IP by opening the connection, preparing the device and
 * hooking device-specific steps into the cheque flow. The steps run in a fixed order: the port
 * goes to the command handler first, then CRC mode is turned off, the service man and cashier are
 * registered, taxes are read, and the document counters and article mode are read and corrected.
 * The serial number read last names the local database, and then handlers are attached to the
 * sale, cheque-open and cheque-close hooks.
 */
using Resto.Front.Api.Exceptions;
using System.IO;
using System.Text;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.Fiscals.Maria.Answer;
using static FiscalPlugin.Fiscals.MariaTcp.MariaTcpCommandCreator;

namespace FiscalPlugin.Fiscals.MariaTcp
{
    public class MariaTcp : Maria.Maria
    {
        public MariaTcp(FiscalCashRegisterSettings settings) : base(settings){}

        public override string name => "Марія TCP/IP";
        public override FiscalType fiscalType => FiscalType.MariaTcp;

        public override void StartFiscal(FiscalConfig config)
        {
            Logger.GetLogger().Info(string.Format("Try start fiscal Maria TCP {0}, {1}", config.ipAddress, config.ethernetPort));
            // The handler gets the port before it is opened, because every later SendRequest
            // writes through it.
            connPort = new ConnectionPort(config);
            commandHandler.SetPort(connPort);
            connPort.Open();
            var setCrc = (commandCreator as MariaTcpCommandCreator).SetCrcMode(false);
            commandHandler.SendRequest(setCrc);

            (commandHandler as MariaTcpCommandHandler).CashierName = FRsettings.Cashier.Value;
            (commandHandler as MariaTcpCommandHandler).RegisterServiceMan();
            (commandHandler as MariaTcpCommandHandler).RegisterCashier((commandHandler as MariaTcpCommandHandler).CashierName);
            (commandHandler as MariaTcpCommandHandler).GetTaxes();

            var getFiscalDocumentsNumbersAndArticleMode = (commandHandler as MariaTcpCommandHandler).GetFiscalDocumentsNumbersAndArticleMode();


            // The reply is cast to MariaSimplePacket, and its data is decoded as code page 866
            // before the fixed-width fields are parsed.
            GLCN getFiscalDocumentsNumbersAndArticleModeResult = new GLCN(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)getFiscalDocumentsNumbersAndArticleMode).Data));

            Logger.GetLogger().Info($"Номер чеку: {getFiscalDocumentsNumbersAndArticleModeResult.LastChequeNumber}, документу {getFiscalDocumentsNumbersAndArticleModeResult.LastDocumentNumber}, закритого {getFiscalDocumentsNumbersAndArticleModeResult.LastClosedDocumentNumber}, Z-звіт {getFiscalDocumentsNumbersAndArticleModeResult.FiscalReportNumber}. Режим артикульної таблиці {getFiscalDocumentsNumbersAndArticleModeResult.ArticleTableMode}");
            // Only RegistrationNew is kept; any other mode is switched before sales start.
            if (getFiscalDocumentsNumbersAndArticleModeResult.ArticleTableMode != MariaArticleMode.RegistrationNew)
            {
                (commandHandler as MariaTcpCommandHandler).SetArticleMode(MariaArticleMode.RegistrationNew);
            }
            serialNumber = GetSerialNumber();
            // Without a serial number no per-device database can be named, so start-up stops here.
            if (string.IsNullOrEmpty(serialNumber))
            {
                Logger.GetLogger().Info("Serial number empty");
                throw new DeviceException("Не вдалось прочитати серійний номер фіскалу");
            }
            pathToFiscalDb = Path.Combine(FiscalPlugin.newPathToPluginData, serialNumber + ".db");
            sqlConnector.Initilize(serialNumber);
            BeforeSaleItemOperations += (commandHandler as MariaTcpCommandHandler).SetTaxSchemeBeforeSale;
            BeforeSaleItemOperations += (commandHandler as MariaTcpCommandHandler).SetExciseStamp;
            // This handler is added before ChequeSumsRoundSet, so any cheque left open is
            // cancelled first. The lambda returns null because the hook's delegate returns a
            // value.
            BeforeOpenChequeOperations += x => {
                (commandHandler as MariaTcpCommandHandler).TryCancelOpenedCheque();
                return null;
            };
            BeforeOpenChequeOperations += (commandHandler as MariaTcpCommandHandler).ChequeSumsRoundSet;
            BeforeCloseCheque += (commandHandler as MariaTcpCommandHandler).ChequeSumsRoundActivate;
        }
    }
}
