/*
 * Declares the device commands a fiscal-printer implementation must be able to build, each as an
 * ISimplePacket. They range from status and clock queries through receipt lines, payments and
 * excise stamps to reports. Derived classes fill in the packet contents, and
 * CommandHandler.SendRequest accepts such packets.
 */
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Tasks;
using System;

namespace FiscalPlugin
{
    /// <summary>
    /// Holds no state beyond LastCmdAndData. Every method is abstract and returns a packet without
    /// sending it.
    /// </summary>
    public abstract class CommandCreatorBase
    {
        //Last created command and data.
        public ISimplePacket LastCmdAndData
        {
            get;
        }

        public abstract ISimplePacket GetStatus();
        public abstract ISimplePacket GetReport();
        public abstract ISimplePacket GetRTC();
        public abstract ISimplePacket RegistrationCashier();
        public abstract ISimplePacket ChangeCashierName(string cashierName);
        public abstract ISimplePacket CutPaper();
        public abstract ISimplePacket OpenCashbox();
        /// <summary>
        /// Passing true opens a refund receipt; the default opens an ordinary one.
        /// </summary>
        public abstract ISimplePacket OpenReceipt(bool refund = false);
        public abstract ISimplePacket PrintComment(string comment);
        public abstract ISimplePacket AddPluSimple(ChequeSale sale);
        public abstract ISimplePacket SalePluSimple(ChequeSale sale);
        public abstract ISimplePacket PaySimple(ChequePayment payment, bool isCash);
        public abstract ISimplePacket DiscountSimple(decimal sum);
        public abstract ISimplePacket IncreaseSimple(decimal sum);
        public abstract ISimplePacket Xreport(String cashier);
        public abstract ISimplePacket ZReport();
        public abstract ISimplePacket PayIO(decimal sum);
        public abstract ISimplePacket getDefaultSum();
        public abstract ISimplePacket GetSerialNumber();
        public abstract ISimplePacket SetExciseStamp(string mark);
        public abstract ISimplePacket GetPeriodReport(DateTime from, DateTime to, bool simple);
        public abstract ISimplePacket PrintArticulReport(bool likeZreport = false);
        public abstract ISimplePacket TrySendDataAndPersonalize(bool personalize = false);
        public abstract ISimplePacket TryCancelOpenedCheque();
    }
}
