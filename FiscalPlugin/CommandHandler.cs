/*
 * Base for device drivers that exchange byte packets with a fiscal printer over a ConnectionPort.
 * It holds the command creator, queues of sent and pending commands, and device status flags. It
 * also supplies helpers for reading and logging serial data and for reopening a lost port, while
 * derived classes implement sending, status queries and error parsing.
 */
using Resto.Front.Api;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Resto.Front.Api.Data.Device.Tasks;
using System.Text;
using FiscalPlugin.Fiscals;
using System.Threading;
using System.Net.Sockets;

namespace FiscalPlugin
{
    public abstract class CommandHandler
    {
        //Keep sended commands infomation to check providing response in next steps.
        protected Queue<byte[]> sendedCommands;

        protected Queue<byte[]> commandsQueue;
        public IErrorInfo errorInfo;
        public CommandCreatorBase commandCreator { get; set; }

        public SqlConnector sqlHandle { get; set; }

        public ConnectionPort connPort { get; set; }

        /// <summary>
        /// State flags for derived classes to set from device responses; nothing in this class
        /// reads them.
        /// </summary>
        public bool chequeIsOpen { get; set; }
        public bool shiftLongerThen24H { get; set; }
        public bool fiscalIsLocked72H { get; set; }

        public CommandHandler()
        {
        }
        public CommandHandler(CommandCreatorBase commandCreator)
        {
            this.commandCreator = commandCreator;
        }

        /// <summary>
        /// Writes each byte as hex without zero padding, so 0x05 logs as "0x5 " and 0xFF as "0xFF
        /// ", prefixed with Write or Read.
        /// </summary>
        public void LogData(byte[] data, bool isWrite)
        {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (byte b in data)
            {
                stringBuilder.AppendFormat("0x{0:X} ", b);
            }

            PluginContext.Log.Info((isWrite ? "Write: " : "Read: ") + stringBuilder.ToString());
        }

        /// <summary>
        /// Reserves index 0 and reads into the rest, so the caller can put a byte read earlier in
        /// front. With 4 bytes waiting the buffer has 5 slots, and it is trimmed to read+1 if fewer
        /// arrive.
        /// </summary>
        public byte[] ReadAllFromPort(SerialPort port)
        {
            byte[] buffer = new byte[port.BytesToRead + 1];

            PluginContext.Log.Info("Before ReadAllFromPort");

            int read = port.Read(buffer, 1, buffer.Length - 1);
            Array.Resize(ref buffer, read + 1);

            return buffer;
        }

        public void ReadAllAndLogOnly(SerialPort port, byte firstByte)
        {
            byte[] buffer = ReadAllFromPort(port);

            // Puts the already consumed first byte back at the head so the log shows the whole
            // response.
            buffer[0] = firstByte;

            LogData(buffer, false);
        }

        public abstract void SetPort(ConnectionPort _port);
        /// <summary>
        /// Retries only for InvalidOperationException, waiting 1 s before each of up to 25
        /// attempts. It gives up on the first failed open over Ethernet and on a failed eighth
        /// attempt otherwise, then returns whether the port ends up open.
        /// </summary>
        protected bool TryReOpenPort(Exception ex)
        {
            Logger.GetLogger().Info("Try re open port");
            if (ex.GetType() == typeof(InvalidOperationException))
            {
                if (connPort.IsOpen())
                {
                    Logger.GetLogger().Info("Close port");
                    connPort.Close();
                }

                for (int i = 0; i < 25; i++)
                {
                    try
                    {
                        Thread.Sleep(1000);

                        Logger.GetLogger().Info("Open port");

                        connPort.Open();

                        if (connPort.IsOpen())
                        {
                            PluginContext.Log.Info("Port success opened");

                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Warn("Помилка при спробі підключення, " + e.Message + ". Повтор.");

                        if (connPort.connectionType == ConnectionType.ETHERNET)
                        {
                            return false;
                        }

                        if (i == 7)
                        {
                            return false;
                        }

                        continue;
                    }
                }

                // For an HTTP connection Open does nothing and IsOpen is always true, so the first
                // attempt ends the loop and this returns true.
                if (connPort.IsOpen())
                {
                    Logger.GetLogger().Info("Port successful opened");

                    return true;
                }

                Logger.GetLogger().Info("Port not open");

                return false;
            }
            else
            {
                PluginContext.Log.Warn("Без повторної спроби підключення, " + ex.Message);
                return false;
            }
        }

        public abstract ISimplePacket SendRequest(ISimplePacket packet);
        public abstract CashRegisterResult GetCashRegisterResult();
        public abstract CashRegisterStatus GetCashRegisterStatus();
        public abstract bool TrySendDataAndUnlockFiscal();
        public abstract bool TryCancelOpenedCheque();
        public abstract DateTime GetDateTime();
        public abstract string GetSerialNumber();
        public abstract bool ParseError(byte[] data);
        public abstract void PrepareSaleName(ChequeSale sale);
    }
}
