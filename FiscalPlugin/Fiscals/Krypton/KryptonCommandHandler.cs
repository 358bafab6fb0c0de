/*
 * Drives a Krypton register over a serial port. Each operation asks KryptonCommandCreator for a
 * packet and hands it to SendRequest, which writes the packet, collects reply bytes and turns them
 * into a KryptonSimplePacket. The constructor wires one KryptonPacketSequencer into the creator.
 * SendRequest advances that sequencer after each non-empty reply or NAK, so sequence numbers in
 * built packets follow this handler's exchanges. Error replies go to ParseError, which can send
 * recovery commands through SendRequest itself. When recovery succeeds, the original request is
 * sent again.
 */
using FiscalPlugin.HandlersProperties;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class KryptonCommandHandler : CommandHandler, IVersionable, ISubTotalable, INeedClosureCheque
    {
        public string Model; //"sk2-11-02-ac"
        private SerialPort port;
        private KryptonCommandCreator commandCreator;
        /// <summary>
        /// Pause in milliseconds, used before the first read and before each retry inside the read
        /// loop.
        /// </summary>
        private int delayTicks = 60;

        private KryptonPacketSequencer packetSequence = new KryptonPacketSequencer();

        /// <summary>
        /// Both casts require a KryptonCommandCreator; any other type throws InvalidCastException.
        /// Sharing packetSequence makes the creator stamp packets with the counter this handler
        /// advances.
        /// </summary>
        public KryptonCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator)
        {
            this.commandCreator = (KryptonCommandCreator)commandCreator;
            ((KryptonCommandCreator)commandCreator).SetSequencer(packetSequence);
            this.errorInfo = new KryptonErrors();
        }
        #region Override methods
        public void CloseCheque()
        {
            SendRequest(commandCreator.CloseCheque());
        }
        /// <summary>
        /// Sends four requests in this order: Z report counter, total sums, bank sums for payment
        /// code 2, then the serial number.
        /// </summary>
        public override CashRegisterResult GetCashRegisterResult()
        {
            var lastZReportNumber = SendRequest(commandCreator.GetZReportNumber()).ReadStruct<int>(1, 4);
            KryptonSimplePacket answerSumm = (KryptonSimplePacket)SendRequest(commandCreator.GetSumInMemory());
            KryptonSimplePacket answerBankSumm = (KryptonSimplePacket)SendRequest(commandCreator.GetBankSumInMemory(2));

            var fisStr = Encoding.GetEncoding(1251).GetString(answerSumm.Data);
            var bankStr = Encoding.GetEncoding(1251).GetString(answerBankSumm.Data);
            // Each reply is Windows-1251 text whose part before the first ';' is the amount, so
            // "123.45;" parses as 123.45. If a reply has no ';', IndexOf returns -1 and Remove
            // throws ArgumentOutOfRangeException.
            var i = fisStr.IndexOf(";");
            var fisSum = Convert.ToDecimal(fisStr.Remove(i, fisStr.Length - i), new CultureInfo("en-US"));
            i = bankStr.IndexOf(";");
            var bankSum = Convert.ToDecimal(bankStr.Remove(i, bankStr.Length - i), new CultureInfo("en-US"));

            var serialNumber = GetSerialNumber();
            // The first amount is the register total alone; the second is that total plus the bank
            // sum.
            return new CashRegisterResult(fisSum, Convert.ToDecimal(fisSum + bankSum), lastZReportNumber, serialNumber, default, default, default, AbstractFiscal.GetCurrentDateTime());
        }

        public override CashRegisterStatus GetCashRegisterStatus()
        {
            var packat = (KryptonSimplePacket)SendRequest(commandCreator.GetStatus());            
            return new CashRegisterStatus();
        }
        public override DateTime GetDateTime()
        {
            SendRequest(commandCreator.GetRTC());
            return DateTime.Now;
        }
        public override string GetSerialNumber()
        {
            var data = ((KryptonSimplePacket)SendRequest(commandCreator.GetSerialNumber())).ReadString(1, 11);
            return data;
        }

        public FiscalVersion GetVersion()
        {
            var anwer = SendRequest(commandCreator.GetVersion());
            var FV = new FiscalVersion();
            FV.Version = ((KryptonSimplePacket)anwer).ReadString(2, 10);
            return FV;
        }

        /// <summary>
        /// Recognises two four-byte error codes and sends a recovery command for each. Returning
        /// true tells SendRequest to resend the original request, and false makes it throw. The
        /// recovery commands pass through SendRequest, so their own errors can come back here.
        /// </summary>
        public override bool ParseError(byte[] data)
        {
            if (data.SequenceEqual(new byte[] { 48, 48, 48, 66 }))// присутсвтует не закрытый чек (состояние ошибки 000B)
            {
                var responce = SendRequest(commandCreator.TryCancelOpenedCheque());
                if (!((KryptonSimplePacket)responce).IsErrorPacket())
                {
                    Logger.GetLogger().Info("Error was parsed");
                    return true;
                }
            }

            // Whole-code byte match; the recovery closes the receipt with the nonFiscal flag set.
            if (data.SequenceEqual(new byte[] { 49, 56, 48, 66 }))// ошибка закрытия чека нужна фискализация
            {
                var responce = SendRequest(commandCreator.CloseCheque(true));
                if (!((KryptonSimplePacket)responce).IsErrorPacket())
                {
                    Logger.GetLogger().Info("Error was parsed");
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Removes the UKTZED code from the name. The code is copied into TaricCode only when
        /// TaricCode is empty, so an existing code is kept. A null sale is ignored.
        /// </summary>
        public override void PrepareSaleName(ChequeSale sale)
        {
            if (sale == null)
            {
                return;
            }

            string codeUKTZED;
            sale.Name = sale.GetNameWithoutCodeUKTZED(out codeUKTZED);

            if (codeUKTZED != null && String.IsNullOrEmpty(sale.TaricCode))
            {
                sale.TaricCode = codeUKTZED;
            }
        }
        public override PacketInfo.ISimplePacket SendRequest(PacketInfo.ISimplePacket dataSend)
        {
            // Logs the name of the calling method, taken from the stack frame above this one.
            Logger.GetLogger().Info(new StackTrace().GetFrame(1).GetMethod().Name);
            var request = dataSend.GetBytes();

            if (connPort.comPort == null)
                connPort.Reconnect();

            Logger.GetLogger().LogBytes(request, true);

            try
            {
                port.Write(request, 0, request.Length);
            }
            catch (InvalidOperationException e)
            {
                // If the write throws InvalidOperationException and TryReOpenPort succeeds, the
                // whole send restarts recursively; otherwise the exception propagates.
                if (TryReOpenPort(e))
                {
                    return SendRequest(dataSend);
                }
                throw;
            }

            List<byte> list = new List<byte>();
            // Gives the device time to answer; ReadByte then blocks until a byte arrives or the
            // port's read timeout expires.
            Thread.Sleep(delayTicks);

            int nFullPacksize = 0;

            // Limits how many times the loop may wait for a packet that looks incomplete.
            int retries = 20;
            do
            {
                var b = (byte)this.port.ReadByte();
                // A NAK rejects the request: the sequence still advances, so the next packet
                // carries a new number, and the send then fails.
                if (b == (byte)KryptonCmdPacketIdentifier.nak)
                {
                    packetSequence.Increment();
                    throw new Exception("Bad packet");
                }
                // A SYN is skipped only before the first data byte; after that it is stored as
                // data. In a do-while, continue jumps to the condition, so if nothing is waiting
                // after the pauses the loop ends with an empty list.
                if (b == (byte)KryptonCmdPacketIdentifier.syn)
                {
                    if (list.Count() == 0)
                    {
                        // этот байт означает, что устройство готовит данные,
                        // пропустить этот байт и продолжить попытки получить пакет
                        Logger.GetLogger().Info("Skip 16");

                        Thread.Sleep(delayTicks);

                        if (this.port.BytesToRead == 0)
                        {
                            Thread.Sleep(delayTicks);
                        }
                        continue;
                    }
                }

                list.Add(b);
                nFullPacksize++;
                var index = -1;

                if (this.port.BytesToRead == 1 && nFullPacksize > 2)
                {
                    // The check runs once more than two bytes are read and exactly one is still
                    // waiting. A packet without the binary marker waits and retries.
                    index = list.IndexOf((byte)KryptonCmdPacketIdentifier.binary);
                    if (index == -1 && retries >= 0)
                    {
                        Logger.GetLogger().Info("Next try, no 0x01");
                        Thread.Sleep(delayTicks);
                        retries--;
                        continue;
                    }
                    // The byte count read so far must equal the byte at index 1 minus 32 plus 6.
                    // For example, 36 expects 10 bytes. A mismatch waits and retries.
                    if (nFullPacksize != list[1] - 32 + 6)  // при получении тестового ответа длина была равна 10
                    {
                        Logger.GetLogger().Info("Next try, readed bytes not equal data size");
                        Thread.Sleep(delayTicks);
                        retries--;
                        continue;
                    }
                }
                else if (nFullPacksize < 3 && this.port.BytesToRead < 2)
                {
                    // эта ситуация может возникать когда за 2 цикла проходится
                    // полный пакет
                    Logger.GetLogger().Info("Wait, too little bytes readed, and fiscal has more data to send");
                    // Fewer than three bytes read with under two waiting means the reply is still
                    // arriving, so the loop pauses instead of ending.
                    Thread.Sleep(delayTicks);
                    retries--;
                    continue;
                }

                // Bytes received before the binary marker are dropped, so the stored packet starts
                // at the marker.
                if (index > 0)
                {
                    list = list.Skip(index).ToList();
                }
            }
            while (this.port.BytesToRead != 0 && retries > 0);

            // Reached when the loop ended with nothing stored, either because no bytes came or
            // because only skipped SYN bytes arrived.
            if (list.Count == 0)
            {
                throw new DeviceException("Немає відповіді від фіскалу");
            }

            try
            {
                Logger.GetLogger().Info(string.Format("Read byte count: {0}", list.Count));

                var ret = list.ToArray();

                Logger.GetLogger().LogBytes(ret, false);

                // The sequence advances before parsing, so error replies move it forward too.
                packetSequence.Increment();

                KryptonSimplePacket packet = null;

                // Replies longer than one byte are parsed as full packets and their status bits
                // are logged. A single byte becomes a one-byte packet without error checks.
                if (ret.Length > 1)
                {
                    packet = new KryptonSimplePacket(ret);
                    ((KryptonStatus)packet.GetStatus()).LogBits();
                    if (packet.IsErrorPacket())
                    {
                        Logger.GetLogger().Error(errorInfo.GetErrorDescription(packet.ErrorCode));
                        // After a successful repair the original request is resent recursively.
                        // Each resend may trigger another repair, so repeated failures deepen the
                        // call stack.
                        if (!ParseError(packet.ErrorCode))
                        {
                            throw new Exception(errorInfo.GetErrorDescription(packet.ErrorCode));
                        }
                        else
                        {
                            return SendRequest(dataSend);
                        }
                    }
                }
                else
                {
                    packet = new KryptonSimplePacket(ret[0]);
                }

                return packet;

            }
            catch (Exception e)
            {
                // Every failure in this block, including errors from the recursive resend, is
                // logged with its stack trace and inner exception, then rethrown.
                Logger.GetLogger().Error("Exception " + e.Message);
                Logger.GetLogger().Error(e.StackTrace);
                if (e.InnerException != null)
                {
                    Logger.GetLogger().Error("Inner exception " + e.InnerException.Message);
                    Logger.GetLogger().Error(e.InnerException.StackTrace);
                }
                throw e;
            }
        }
        public override void SetPort(ConnectionPort _port)
        {
            // A null argument clears connPort but leaves the previous port field in place. A
            // non-null one also replaces port with its comPort.
            this.connPort = _port;
            if (_port != null)
            {
                connPort = _port;
                port = connPort.comPort;
            }
        }
        /// <summary>
        /// Sends the subtotal and returns 0 whatever the reply holds.
        /// </summary>
        public float SubTotal(ChequePayment payment, bool isCash)
        {
            SendRequest(commandCreator.Subtotal(payment, isCash));
            return 0;
        }
        public float SubTotal(decimal payment, bool isCash = true)
        {
            SendRequest(commandCreator.Subtotal(payment, isCash));
            return 0;
        }
        public override bool TryCancelOpenedCheque()
        {
            // Reports false only when the reply is an error packet; otherwise the cancel counts as
            // done.
            var responce = SendRequest(commandCreator.TryCancelOpenedCheque());
            if (((KryptonSimplePacket)responce).IsErrorPacket())
            {
                return false;
            }
            return true;
        }
        #endregion

        public override bool TrySendDataAndUnlockFiscal()
        {
            throw new NotSupportedException();
        }
    }
}
