/*
 * Talks to a Maria register over TCP. SendRequest writes one command packet, then polls the socket
 * until a reply holding a READY packet arrives, cutting the bytes into packets and skipping status
 * packets. A write failure leads to a reconnect, re-registration of the service man and of the
 * cashier from CashierName, and a resend. Critical device errors, recognised through enum
 * attributes, become a DeviceException after the leftover socket bytes are drained. SetPort must
 * run first, since every request uses the stored port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Exceptions;
using FiscalPlugin.PacketAttributes;
using System.Data;

namespace FiscalPlugin.Fiscals.MariaTcp
{
    public class MariaTcpCommandHandler : Maria.MariaCommandHandler
    {
        public MariaTcpCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator){}

        public override ISimplePacket SendRequest(ISimplePacket packet)
        {
            // Logs the calling method's name so each request in the log shows which operation
            // issued it.
            Logger.GetLogger().Info(new StackTrace().GetFrame(1).GetMethod().Name);
            byte[] data = packet.GetBytes();

            if (connPort.tcpClient == null || connPort.tcpClient.Connected == false)
                connPort.Reconnect();
            Logger.GetLogger().Info("WriteData: " + Encoding.GetEncoding(866).GetString(data));
            try
            {
                connPort.tcpClient.GetStream().Write(data, 0, data.Length);
                Thread.Sleep(100);
            }
            catch (System.InvalidOperationException e)
            {
                Logger.GetLogger().Error(e.Message);
                Logger.GetLogger().Error(e.StackTrace);
                if (TryReOpenPort(e))
                {
                    RegisterServiceMan();
                    RegisterCashier(CashierName);
                    return SendRequest(packet);
                }
                throw;
            }
            catch (Exception e)
            {
                Logger.GetLogger().Error(e.Message);
                Logger.GetLogger().Error(e.StackTrace);
                connPort.Reconnect();
                RegisterServiceMan();
                RegisterCashier(CashierName);
                return SendRequest(packet);
            }
            // bytesReceived keeps every byte of this reply for the end-byte and READY checks,
            // while bytesReceivedForMessage is consumed as packets are cut from its front.
            List<byte> bytesReceived = new List<byte>();
            List<byte> bytesReceivedForMessage = new List<byte>();
            List<MariaSimplePacket> receivedPackets = new List<MariaSimplePacket>();
            bool doneReceived = false;
            // count drops only when no data shows up even after a 100 ms wait, so ten idle polls
            // end the loop; the WAIT, PRN and WRK pauses don't spend it.
            int count = 10;
            do
            {
                if (connPort.tcpClient.Available == 0)
                {
                    Thread.Sleep(100);
                }

                if (connPort.tcpClient.Available == 0)
                {
                    Logger.GetLogger().Info("No data to read, waiting");
                    count--;
                    continue;
                }

                byte[] tempBuff = new byte[connPort.tcpClient.Available];
                connPort.tcpClient.GetStream().Read(tempBuff, 0, tempBuff.Length);

                string tempstring = Encoding.GetEncoding(866).GetString(tempBuff);
                bytesReceived.AddRange(tempBuff);
                bytesReceivedForMessage.AddRange(tempBuff);

                Logger.GetLogger().Info("Read: " + tempstring);

                // The buffer is only split once it ends with byte 254; otherwise more bytes are
                // still expected.
                if (bytesReceived[bytesReceived.Count - 1] != 254)
                {
                    Thread.Sleep(delayTicks);
                    continue;
                }

                // Splitting also waits until the READY identifier appears somewhere in the decoded
                // text.
                if (Encoding.GetEncoding(866).GetString(bytesReceived.ToArray()).Contains(MariaCmdPacketIdentifier.READY.ToString()) == false)
                {
                    Thread.Sleep(delayTicks);
                    continue;
                }

                // Each 254 ends a packet, and if another byte follows that is not 253, the packet
                // also takes the two bytes after it. Example: 254 at index 5 followed by 0x41
                // gives 8 bytes (indices 0–7), while 254 followed by 253 or by nothing gives 6
                // bytes.
                int currentIndexOfTrueEnd = bytesReceivedForMessage.IndexOf(254);
                while (currentIndexOfTrueEnd != -1)
                {
                    bool escaped = false;
                    if (bytesReceivedForMessage.Count() > currentIndexOfTrueEnd + 1)
                    {
                        if (bytesReceivedForMessage[currentIndexOfTrueEnd + 1] != 253)
                        {
                            escaped = true;
                        }
                    }
                    var temp = new MariaSimplePacket(bytesReceivedForMessage.GetRange(0, currentIndexOfTrueEnd + (escaped ? 3 : 1)), false);
                    if (temp.Command == MariaCmdPacketIdentifier.READY)
                    {
                        doneReceived = true;
                    }
                    receivedPackets.Add(temp);
                    bytesReceivedForMessage.RemoveRange(0, currentIndexOfTrueEnd + (escaped ? 3 : 1));
                    currentIndexOfTrueEnd = bytesReceivedForMessage.IndexOf(254);
                }

                if (receivedPackets.Count == 0)
                {
                    Thread.Sleep(delayTicks * 3);
                    continue;
                }
                // WAIT pauses for twenty delays and PRN or WRK for one second before reading on.
                if (receivedPackets.Last().Command == MariaCmdPacketIdentifier.WAIT)
                {
                    //Wait for technological reason. Slep and wait
                    Thread.Sleep(delayTicks * 20);
                    continue;
                }
                if (receivedPackets.Last().Command == MariaCmdPacketIdentifier.PRN || receivedPackets.Last().Command == MariaCmdPacketIdentifier.WRK)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                // Once READY is seen, the answer is the first packet that is not READY, DONE,
                // WAIT, PRN or WRK; if every packet is one of these, the last packet is returned.
                if (doneReceived == true)
                {
                    var temp = receivedPackets.FirstOrDefault(p => p.Command != MariaCmdPacketIdentifier.READY && p.Command != MariaCmdPacketIdentifier.DONE && p.Command != MariaCmdPacketIdentifier.WAIT && p.Command != MariaCmdPacketIdentifier.PRN && p.Command != MariaCmdPacketIdentifier.WRK);
                    if (temp != null)
                    {
                        // The command's enum member is looked up by name, so its
                        // PacketTypeAttribute can mark a critical error and its
                        // ErrorDescriptionAttribute can supply the message.
                        if (temp.Command.GetType().GetMember(temp.Command.ToString()) != null && temp.Command.GetType().GetMember(temp.Command.ToString()).Length > 0)
                        {
                            if (((PacketTypeAttribute)Attribute.GetCustomAttribute(temp.Command.GetType().GetMember(temp.Command.ToString())[0], typeof(PacketTypeAttribute))).PacketType == PacketType.CriticalError)
                            {
                                var errorDescription = ((ErrorDescriptionAttribute)Attribute.GetCustomAttribute(temp.Command.GetType().GetMember(temp.Command.ToString())[0], typeof(ErrorDescriptionAttribute))).Description;
                                // Drains the bytes still waiting on the socket so they are not
                                // read as part of the next request's reply.
                                ReadStream(connPort.tcpClient);
                                Logger.GetLogger().Info("Помилка");
                                Logger.GetLogger().Info(errorDescription);
                                throw new DeviceException(errorDescription);
                            }
                        }
                        return temp;
                    }
                    return receivedPackets.Last();
                }
                else
                {
                    if (receivedPackets.Last().Command == MariaCmdPacketIdentifier.READY)
                    {
                        continue;
                    }
                    Thread.Sleep(delayTicks);
                }
            }
            while (count > 0 && (connPort.tcpClient.Available > 0 || doneReceived == false));
            // Reached once the idle polls are used up without a complete answer.
            throw new DeviceException("Немає відповіді");
        }
        /// <summary>
        /// Reads only the bytes already available, in a single Read call.
        /// </summary>
        private byte[] ReadStream(TcpClient clientTcp)
        {
            int count = clientTcp.Available;
            byte[] buffer = new byte[count];
            clientTcp.GetStream().Read(buffer, 0, count);
            return buffer;
        }
        /// <summary>
        /// The port's tcpClient must already exist; send and receive timeouts of 1000 ms bound each
        /// blocking Write and Read.
        /// </summary>
        public override void SetPort(ConnectionPort _port)
        {
            connPort = _port;
            connPort.tcpClient = _port.tcpClient;
            connPort.tcpClient.ReceiveTimeout = 1000;
            connPort.tcpClient.SendTimeout = 1000;
        }

        /// <summary>
        /// Returns true whenever SendRequest returns, whatever the device answered; a failure shows
        /// only as an exception.
        /// </summary>
        public override bool TryCancelOpenedCheque()
        {
            SendRequest(commandCreator.TryCancelOpenedCheque());
            return true;
        }
    }

}
