/*
 * Sends Exellio packets over a serial port and turns the replies into register results.
 * ExellioCommandHandler owns the packet sequencer and hands it to ExellioCommandCreator at
 * construction, so each packet the creator builds carries the number that this handler advances
 * after every exchange. Each public query builds a packet through the creator, passes it to
 * SendRequest, and reads numbered string fields from the returned ExellioSimplePacket. SetPort
 * must supply the serial port before any request is made, because SendRequest reads and writes the
 * port field directly.
 */
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace FiscalPlugin.Fiscals.Exellio
{
    public class ExellioCommandHandler : CommandHandler, IVersionable, INeedClosureCheque, INoSeparateDiscountRequests, INeedArticleManualClear, IParseErrorFromWholePacket
    {
        public string Model;
        /// <summary>
        /// Refreshed from the reply status by GetCashRegisterResult.
        /// </summary>
        private bool chequeIsOpen;
        private SerialPort port;
        private ExellioCommandCreator commandCreator;

        /// <summary>
        /// Pause in milliseconds passed to Thread.Sleep between reads in SendRequest.
        /// </summary>
        private int delayTicks = 60;
        private ExellioPacketSequencer packetSequence = new ExellioPacketSequencer();

        /// <summary>
        /// Throws InvalidCastException unless commandCreator is an ExellioCommandCreator; the
        /// sequencer is shared here, before any packet can be built.
        /// </summary>
        public ExellioCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator)
        {
            this.commandCreator = (ExellioCommandCreator)commandCreator;
            this.commandCreator.SetSequencer(packetSequence);
            errorInfo = new ExellioErrors();
        }

        public void CloseCheque() => 
            SendRequest(commandCreator.CloseCheque(false));
        
        /// <summary>
        /// Runs two queries. The current-sums reply gives the session (field 9) and the income
        /// (field 3), and a zero PayIO reply gives the cash sum (field 2). Amounts arrive in
        /// hundredths, so "12345" becomes 123.45. The second result value is cash plus income, and
        /// a third request fetches the serial number.
        /// </summary>
        public override CashRegisterResult GetCashRegisterResult()
        {
            ExellioSimplePacket requestPacket = (ExellioSimplePacket) SendRequest(commandCreator.GetSumInMemory());
            ExellioSimplePacket exellioSimplePacket = (ExellioSimplePacket) SendRequest(commandCreator.PayIO(Decimal.Zero));
            int session = Convert.ToInt32(requestPacket.ReadString(9));
            Decimal cashSum = Convert.ToDecimal(exellioSimplePacket.ReadString(2)) / 100M;
            Decimal incomeSum = Convert.ToDecimal(requestPacket.ReadString(3)) / 100M;
            string serialNumber = GetSerialNumber();
            chequeIsOpen = ((ExellioStatus)requestPacket.GetStatus()).ChequeIsOpen;
            return new CashRegisterResult(cashSum, cashSum + incomeSum, session, serialNumber, null, null, null, AbstractFiscal.GetCurrentDateTime());
        }

        /// <summary>
        /// The first reply data byte sets SessionStatus: 90 gives 0, 80 gives 1, 70 gives 2, and
        /// any other byte leaves the initial 0.
        /// </summary>
        public override CashRegisterStatus GetCashRegisterStatus()
        {
            ExellioSimplePacket exellioSimplePacket = (ExellioSimplePacket) SendRequest(commandCreator.GetStatus());
            int? sessionStatus = 0;
            if (exellioSimplePacket.Data[0] == 90)
                sessionStatus = 0;
            else if (exellioSimplePacket.Data[0] == 80)
                sessionStatus = 1;
            else if (exellioSimplePacket.Data[0] == 70)
                sessionStatus = 2;
            return new CashRegisterStatus()
            {
                SessionStatus = sessionStatus
            };
        }

        /// <summary>
        /// The RTC request is still sent, so a missing or error reply throws, but the returned time
        /// is DateTime.Now from this computer.
        /// </summary>
        public override DateTime GetDateTime()
        {
            SendRequest(commandCreator.GetRTC());
            return DateTime.Now;
        }

        public override string GetSerialNumber() => 
            ((ExellioSimplePacket)SendRequest(commandCreator.GetSerialNumber())).ReadString(6);

        public FiscalVersion GetVersion()
        {
            ExellioSimplePacket exellioSimplePacket =
                (ExellioSimplePacket)SendRequest(commandCreator.GetVersion());
            return new FiscalVersion()
            {
                Version = exellioSimplePacket.ReadString(2)
            };
        }

        /// <summary>
        /// Every path returns false, so SendRequest throws after each error packet; the paths
        /// differ only in side effects. Bit 5 of the first status byte, or an 'F' data byte on
        /// payInOut or programArticle, returns at once; otherwise an open cheque is first cancelled
        /// with an extra request.
        /// </summary>
        public bool ParseError(global::FiscalPlugin.PacketInfo.ISimplePacket packet)
        {
            BitArray bitArray = new BitArray(BitConverter.GetBytes((Int16)((ExellioSimplePacket)packet).Status[0]));
            if (bitArray[5])
                return false;
            if (((ExellioSimplePacket) packet).Command == (byte)ExellioCmdPacketIdentifier.payInOut && ((ExellioSimplePacket)packet).Data[0] == 0x46)  // 'F'
                return false;
            if (((ExellioSimplePacket) packet).Command == (byte)ExellioCmdPacketIdentifier.programArticle && ((ExellioSimplePacket)packet).Data[0] == 0x46)   // 'F'
                return false;
            if (((ExellioStatus) ((ExellioSimplePacket) packet).GetStatus()).ChequeIsOpen)
                SendRequest(commandCreator.TryCancelOpenedCheque());
            return false;
        }

        public override bool ParseError(byte[] data) => 
            false;

        /// <summary>
        /// The name is always replaced by its version with the code stripped. TaricCode is set only
        /// when a code was found and TaricCode is null or empty.
        /// </summary>
        public override void PrepareSaleName(ChequeSale sale)
        {
            if (sale == null)
                return;
            string codeUkTzed;
            string withoutCodeUKTzed = sale.GetNameWithoutCodeUKTZED(out codeUkTzed);
            sale.Name = withoutCodeUKTzed;
            if (codeUkTzed == null || !string.IsNullOrEmpty(sale.TaricCode))
                return;
            sale.TaricCode = codeUkTzed;
        }

        /// <summary>
        /// Writes the packet, collects the reply byte by byte, advances the sequence and parses the
        /// result; after a reopened port it calls itself again to resend.
        /// </summary>
        public override ISimplePacket SendRequest(ISimplePacket dataSend)
        {
            Logger.GetLogger().Info(new StackTrace().GetFrame(1).GetMethod().Name);
            byte[] bytes = dataSend.GetBytes();
            if (connPort.comPort == null)
                connPort.Reconnect();
            Logger.GetLogger().LogBytes(bytes, true);
            Logger.GetLogger().Info("WriteData: " + Encoding.GetEncoding(1251).GetString(((ExellioSimplePacket) dataSend).Data));
            try
            {
                // Stale bytes are dropped before writing so that they are not read as part of this
                // reply.
                if (port.BytesToRead != 0)
                    port.DiscardInBuffer();
                port.Write(bytes, 0, bytes.Length);
            }
            catch (InvalidOperationException ex)
            {
                if (TryReOpenPort(ex))
                    return SendRequest(dataSend);
                throw;
            }
            List<byte> bList = new List<byte>();
            // ReadByte blocks until a byte arrives or the port's ReadTimeout expires, so the loop
            // waits once up front and again whenever nothing is pending.
            System.Threading.Thread.Sleep(delayTicks);
            int packetLength = 0;
            // Budget of waits while a reply is incomplete; the loop ends when the budget reaches
            // zero or no bytes are pending.
            int sleepCount = 25;
            do
            {
                if(port.BytesToRead == 0)
                    System.Threading.Thread.Sleep(delayTicks);

                byte arg = (byte) port.ReadByte();
                // Byte 21 aborts the exchange with an exception, and the sequence is advanced
                // first so that the next packet does not reuse this number.
                if (arg == 21)
                {
                    packetSequence.Increment();
                    throw new Exception("Помилка пакету");
                }
                // Byte 22 arriving before any reply byte is skipped after a pause; once data has
                // started, a 22 is kept.
                if (arg == 22 && bList.Count == 0)
                {
                    Logger.GetLogger().Info("Skip 0x16");
                    System.Threading.Thread.Sleep(delayTicks);
                    continue;
                }

                bList.Add(arg);
                packetLength++;
                int startIndex = -1;
                // With one byte left and more than two read, the expected total is the second byte
                // minus 32 plus 6, so a second byte of 42 means 16 bytes. A missing byte 1 or a
                // wrong length costs one unit of sleepCount, and reading continues.
                if (port.BytesToRead == 1 && packetLength > 2)
                {
                    startIndex = bList.IndexOf(1);
                    if (startIndex == -1 && sleepCount >= 0)
                    {
                        Thread.Sleep(delayTicks);
                        sleepCount--;
                        continue;
                    }
                    if (packetLength != bList[1] - 32 + 6)
                    {
                        Thread.Sleep(60);
                        sleepCount--;
                        continue;
                    }
                }
                // Early in the reply, with fewer than two bytes pending, the loop waits; otherwise
                // any bytes before the first byte 1 found above are dropped.
                if (packetLength < 3 && port.BytesToRead < 2)
                {
                    Logger.GetLogger().Info("Wait");
                    System.Threading.Thread.Sleep(delayTicks);
                    sleepCount--;
                }
                else if (startIndex > 0)
                    bList = bList.Skip(startIndex).ToList();
            }
            while (port.BytesToRead != 0 && sleepCount > 0);
            
            byte[] array = bList.ToArray();
            Logger.GetLogger().LogBytes(array, false);
            // The sequence advances once per completed exchange, whether or not the reply is an
            // error.
            packetSequence.Increment();
            ExellioSimplePacket packet;
            // A one-byte reply goes to the single-byte packet constructor. An empty reply, which
            // happens when only skipped bytes arrived, throws DeviceException.
            if (array.Length > 1)
            {
                packet = new ExellioSimplePacket(array);
                Logger.GetLogger().Info("Data: " + Encoding.GetEncoding(1251).GetString(packet.Data));
                ((ExellioStatus) packet.GetStatus()).LogBits();
                if (packet.IsErrorPacket())
                {
                    Logger.GetLogger().Error(packet.GetErrorDescription((ExellioSimplePacket) dataSend));
                    // The logged and thrown error text is built from both the reply and the
                    // request packet.
                    if (!ParseError(packet))
                        throw new Exception(packet.GetErrorDescription((ExellioSimplePacket) dataSend));
                    return SendRequest(dataSend);
                }
            }
            else if (array.Length == 0)
                throw new DeviceException("Немає відповіді від фіскалу");
            else
                packet = new ExellioSimplePacket(array[0]);
            return packet;
        }

        /// <summary>
        /// A null port clears connPort but leaves the port field as it was before.
        /// </summary>
        public override void SetPort(ConnectionPort _port)
        {
            connPort = _port;
            if (_port == null)
                return;
            connPort = _port;
            port = connPort.comPort;
        }

        public override bool TryCancelOpenedCheque()
        {
            if (((ExellioSimplePacket) SendRequest(commandCreator.TryCancelOpenedCheque())).IsErrorPacket())
                return false;
            return true;
        }

        /// <summary>
        /// Plays with frequency 200 and period 1000 in place of the creator's defaults.
        /// </summary>
        public void PlayMelody() => 
            SendRequest(commandCreator.PlayMelody(200, 1000));

        public ISimplePacket ManualClearArticles() => 
            SendRequest(commandCreator.ClearAllArticle());

        public override bool TrySendDataAndUnlockFiscal()
        {
            throw new NotSupportedException();
        }
    }
}
