/*
 * Builds the MGPacket requests that MGCommandHandler sends over HTTP to the fiscal register, one
 * factory method per device operation. Each method picks a PacketType, and MGPacket maps it to a
 * URI path. Report methods then fill that path's placeholders, while cheques and cash in/out add a
 * JSON body built from DocumentRoot and switch to POST. Operations the register does not take
 * return null, and SendRequest turns a null packet into a no-op.
 */
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.Linq;
using FiscalPlugin.Fiscals.MG.MGJsonModels.Request;
using FiscalPlugin.PacketInfo;
using FiscalPlugin.Fiscals.MG.MGJsonModels.Response;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;

namespace FiscalPlugin.Fiscals.MG
{
    class MGCommandCreator : CommandCreatorBase,ICanPrintZReportCopy
    {
        /// <summary>
        /// Returns null: sale lines reach the device only inside the whole ChequeTask that
        /// CreateCheque sends.
        /// </summary>
        public override ISimplePacket AddPluSimple(ChequeSale sale)
        {
            return null;
        }

        public override ISimplePacket ChangeCashierName(string cashierName)
        {
            return null;//регистрация кассира(в кассе нет кассиров)
        }

        public override ISimplePacket CutPaper()
        {
            return null;//автоматически
        }

        public override ISimplePacket DiscountSimple(decimal sum)
        {
            return null;
        }

        public override ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple)
        {
            // The simple flag selects the short report path (printfmreport?3) over the full one
            // (printfmreport?1).
            MGPacket packet = new MGPacket(simple ? PacketType.DoShortPeriodReport : PacketType.DoFullPeriodReport);
            // Both dates go into the {0} and {1} placeholders as yyyy-MM-dd, so the time of day is
            // dropped.
            packet.uriPath = string.Format(packet.uriPath, from.ToString("yyyy-MM-dd"), to.ToString("yyyy-MM-dd"));
            return packet;
        }

        public override ISimplePacket GetSerialNumber()
        {
            // Same request as GetStatus; MGCommandHandler.GetSerialNumber takes the serial field
            // from the state reply.
            return new MGPacket(PacketType.GetState);
            //серийник берется из /cgi/state/ ответа
        }

        public override ISimplePacket GetStatus()
        {
            return new MGPacket(PacketType.GetState);
        }

        public override ISimplePacket IncreaseSimple(decimal sum)
        {
            return null;
        }

        public override ISimplePacket OpenReceipt(bool refund = false)
        {
            return null;
        }

        public override ISimplePacket PayIO(decimal sum)
        {
            //[]F = []
            //   []S = null     -массив из одной позиции, null потому что клиент зарегестрирован
            //      []P = sum   -сумма, + если внесение, - если вилучення
            DocumentRoot root = new DocumentRoot(sum);
            // PacketType.PayIO maps to the same /cgi/chk path as a cheque, so only the body's sign
            // separates a deposit from a withdrawal.
            return new MGPacket(PacketType.PayIO,
                HttpRequestType.POST,
                JsonConvert.SerializeObject(root)
                );
        }

        public override ISimplePacket PaySimple(ChequePayment payment, bool isCash)
        {
            return null;
        }

        public override ISimplePacket PrintArticulReport(bool likeZreport = false)
        {
            return new MGPacket(PacketType.DoArticleReport);
        }

        public override ISimplePacket PrintComment(string comment)
        {
            return null;
        }

        public override ISimplePacket RegistrationCashier()
        {
            return null;
        }

        public override ISimplePacket SalePluSimple(ChequeSale sale)
        {
            return null;
        }

        public override ISimplePacket SetExciseStamp(string mark)
        {
            return null;
        }

        public override ISimplePacket TryCancelOpenedCheque()
        {
            return null;
        }

        public override ISimplePacket TrySendDataAndPersonalize(bool personalize = false)
        {
            return null;
        }



        public override ISimplePacket Xreport(string cashier)
        {
            // The cashier argument is not used in the request.
            return new MGPacket(PacketType.DoXreport);
        }

        public override ISimplePacket ZReport()
        {
            return new MGPacket(PacketType.DoZreport);
        }

        /// <summary>
        /// Not an override, so a caller needs the concrete MGCommandCreator type to send a whole
        /// cheque as one POST document.
        /// </summary>
        public ISimplePacket CreateCheque(ChequeTask chequeTask)
        {
            DocumentRoot root = new DocumentRoot(chequeTask);

            return new MGPacket(PacketType.DoCheque,
                HttpRequestType.POST,
                JsonConvert.SerializeObject(root)
                );
        }

        /// <summary>
        /// GetCashRegisterResult reads this reply as a list of PaymentsSumInMemory.
        /// </summary>
        public ISimplePacket GetPaymentsReport()
        {
            return new MGPacket(PacketType.PaymentsReport);
        }

        public ISimplePacket ZReportCopy(int number)
        {
            // Implements ICanPrintZReportCopy: number fills {0} in
            // "/cgi/proc/printmmcjrn?{0}&0&0", so 15 gives "/cgi/proc/printmmcjrn?15&0&0".
            MGPacket packet = new MGPacket(PacketType.DoZReportCopy);
            packet.uriPath = string.Format(packet.uriPath, number);
            return packet;
        }

        /// <summary>
        /// Returns null; MGCommandHandler.GetDateTime uses the host clock instead of asking the
        /// device.
        /// </summary>
        public override ISimplePacket GetRTC()
        {
            return null;
        }

        public override ISimplePacket GetReport()
        {
            return null;
        }

        public override ISimplePacket OpenCashbox()
        {
            return null;
        }

        public override ISimplePacket getDefaultSum()
        {
            return null;
        }
    }
}
