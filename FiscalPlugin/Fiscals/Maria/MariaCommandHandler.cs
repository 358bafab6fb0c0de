/*
 * Drives a fiscal printer over a serial port using text command frames. SetPort takes the port
 * from a ConnectionPort and applies the line settings. SendInitialRequest wakes the device with
 * byte 85 and waits for a READY frame. SendRequest writes a command, collects frames ending in
 * 0xFE, waits through WAIT, PRN and WRK status frames, and returns the first data frame once READY
 * has arrived; commands marked CriticalError become DeviceException. The other methods build
 * commands with MariaCommandCreator, send them, and decode the answers as code page 866 text into
 * CONF, CCAS, GLCN, ZSTA or CNAL pieces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using FiscalPlugin.Fiscals;
using FiscalPlugin.Fiscals.Mini;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketAttributes;
using FiscalPlugin.PacketInfo;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Exceptions;
using FiscalPlugin.Fiscals.Maria.Answer;
namespace FiscalPlugin.Fiscals.Maria
{
    public class MariaCommandHandler : CommandHandler, INoSeparateDiscountRequests, ISpecificableCashRegisterResult
    {
        /// <summary>
        /// Cached from connPort.comPort by SetPort; every read and write in SendRequest and
        /// SendInitialRequest goes through it.
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// Base polling delay in milliseconds. SendRequest multiplies it by 3 and by 20, giving 90
        /// ms and 600 ms with the default of 30.
        /// </summary>
        protected int delayTicks = 30;

        /// <summary>
        /// Set true once RegisterCashier or RegisterServiceMan has sent its command without an
        /// exception.
        /// </summary>
        protected bool cashierRegistered;

        protected bool crcEnableGlobal;

        /// <summary>
        /// Refreshed from GLCN.FiscalReportZeroing by both GetCashRegisterResult overloads.
        /// </summary>
        public bool zReportPrinted;

        protected MariaArticleMode articleMode = MariaArticleMode.Unknown;

        /// <summary>
        /// The name that SendRequest registers again after it reopens a failed port.
        /// </summary>
        public string CashierName { get; set; }


        public MariaCommandHandler(CommandCreatorBase commandCreator) : base(commandCreator)
        {
        }

        /// <summary>
        /// Makes three round trips: the report answer gives the CCAS sums, GetSerialNumber gives
        /// the serial, and the article-mode answer gives the GLCN document numbers.
        /// </summary>
        public override CashRegisterResult GetCashRegisterResult()
        {
            var answer = SendRequest(commandCreator.GetReport());

            var ccas = new CCAS(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)answer).Data));

            string serialNumber = GetSerialNumber();

            var answer2 = (MariaSimplePacket)GetFiscalDocumentsNumbersAndArticleMode();

            var glcn = new GLCN(Encoding.GetEncoding(866).GetString(answer2.Data));
            zReportPrinted = Convert.ToBoolean(glcn.FiscalReportZeroing);

            // The second value is income minus outcome plus non-cash payments minus non-cash
            // refunds. For example, 100 - 20 + 50 - 10 gives 120.
            return new CashRegisterResult(ccas.EndSum, ccas.IncomeSum - ccas.OutcomeSum + ccas.NonCashPayments - ccas.NonCashRefounds, glcn.FiscalReportNumber, serialNumber, glcn.LastClosedDocumentNumber, glcn.LastChequeNumber, null, GetDateTime().ToString());
        }

        public override CashRegisterStatus GetCashRegisterStatus()
        {
            var answer = SendRequest(commandCreator.GetStatus());

            // SessionClosed equal to 1 maps to SessionStatus 0; any other value maps to 1.
            ZSTA statusInformation = new ZSTA(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)answer).Data));
            return new CashRegisterStatus()
            {
                SessionStatus = ((statusInformation.SessionClosed == 1) ? 0 : 1)
            };
        }

        /// <summary>
        /// Returns the host's local clock, not a time read from the device.
        /// </summary>
        public override DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        public override string GetSerialNumber()
        {
            var answer = SendRequest(commandCreator.GetSerialNumber());

            var conf = new CONF(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)answer).Data));
            return conf.ZN;
        }

        /// <summary>
        /// Stores the parsed CNAL on the command creator, so tax commands built there later see it.
        /// A record whose createdDate stayed DateTime.MinValue failed to parse as a date and is not
        /// logged.
        /// </summary>
        public void GetTaxes()
        {
            var answer = SendRequest(((MariaCommandCreator)commandCreator).GetTaxes());
            ((MariaCommandCreator)commandCreator).mariaTaxes = new CNAL(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)answer).Data));
            foreach (CNAL.TaxRecord taxRecord in ((MariaCommandCreator)commandCreator).mariaTaxes.taxRecords)
            {
                if (taxRecord.createdDate != DateTime.MinValue)
                {
                    Logger.GetLogger().Info(string.Format("Податок {0}, {1}%, тип {2}, {3}", taxRecord.taxNumber, taxRecord.taxFeePercent, taxRecord.taxType, taxRecord.createdDate.ToString()));
                }
            }
        }

        /// <summary>
        /// Prefixes the name with the UKTZED code found in it, or with TaricCode when none is
        /// found. For example, code 1234 and name Tea become "1234#Tea". An empty code leaves the
        /// name as it was.
        /// </summary>
        public override void PrepareSaleName(ChequeSale sale)
        {
            if (sale == null)
            {
                return;
            }
            string code = null;
            sale.Name = sale.GetNameWithoutCodeUKTZED(out code);
            if (code == null)
            {
                code = sale.TaricCode;
            }
            sale.Name = (string.IsNullOrEmpty(code) ? sale.Name : (code + "#" + sale.Name));
        }
        /// <summary>
        /// Sends one packet and blocks until a complete answer arrives. It throws DeviceException
        /// on a critical-error answer, or when about ten empty 100 ms polls pass without the loop
        /// returning.
        /// </summary>
        public override ISimplePacket SendRequest(ISimplePacket packet)
        {
            // Frame 1 of the stack is the caller, so the log shows which operation issued the
            // request.
            Logger.GetLogger().Info(new StackTrace().GetFrame(1).GetMethod().Name);
            byte[] bytes = packet.GetBytes();
            if (connPort.comPort == null)
            {
                connPort.Reconnect();
            }
            Logger.GetLogger().Info("WriteData: " + Encoding.GetEncoding(866).GetString(bytes));
            try
            {
                // Stale bytes are cleared first so that leftovers from an earlier exchange are not
                // parsed as this command's answer.
                port.DiscardOutBuffer();
                if (port.BytesToRead != 0)
                {
                    port.DiscardInBuffer();
                }
                port.Write(bytes, 0, bytes.Length);
                // A fixed 100 ms pause before polling for the answer.
                Thread.Sleep(100);
            }
            catch (InvalidOperationException ex)
            {
                // When the write fails because the port is closed and reopening succeeds, the
                // wake-up, service-man registration and cashier registration run again before the
                // same packet is resent recursively. Otherwise the exception propagates.
                if (TryReOpenPort(ex))
                {
                    SendInitialRequest();
                    RegisterServiceMan();
                    RegisterCashier(CashierName);
                    return SendRequest(packet);
                }
                throw;
            }

            // inputData keeps every byte read, for the end and READY test. addInputData holds only
            // the bytes not yet cut into frames.
            List<byte> inputData = new List<byte>();
            List<byte> addInputData = new List<byte>();
            List<MariaSimplePacket> list = new List<MariaSimplePacket>();
            bool found = false;
            // Only polls that still find no bytes after a 100 ms sleep count down, so roughly one
            // second of silence ends the loop.
            int count = 10;
            do
            {
                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(100);
                }
                if (port.BytesToRead == 0)
                {
                    count--;
                }
                else
                {
                    byte[] buffer = new byte[port.BytesToRead];
                    port.Read(buffer, 0, buffer.Length);
                    string readText = Encoding.GetEncoding(866).GetString(buffer);
                    inputData.AddRange(buffer);
                    addInputData.AddRange(buffer);
                    Logger.GetLogger().Info("Read: " + readText);
                    // Frames are cut only when the buffer ends in 0xFE and READY appears somewhere
                    // in all the text read so far. Until then the loop keeps reading with short
                    // sleeps.
                    if (inputData[inputData.Count - 1] == 254 && Encoding.GetEncoding(866).GetString(inputData.ToArray())
                        .Contains(MariaCmdPacketIdentifier.READY.ToString()))
                    {
                         
                        // Each frame ends at 254. If another byte follows and it is not the 253
                        // start byte, two CRC bytes belong to the frame. For example, FE 12 34 FD
                        // gives a cut of indexOfEnd + 3. A 254 at the very end has no CRC.
                        int indexOfEnd = addInputData.IndexOf(254);
                        while (indexOfEnd != -1)
                        {
                            bool includeCRC = false;
                            if (addInputData.Count() > indexOfEnd + 1 && addInputData[indexOfEnd + 1] != 253)
                            {
                                includeCRC = true;
                            }
                            MariaSimplePacket item = new MariaSimplePacket(addInputData.GetRange(0, indexOfEnd + (includeCRC ? 3 : 1)));
                            if (item.Command == MariaCmdPacketIdentifier.READY)
                            {
                                found = true;
                            }
                               
                            list.Add(item);
                            addInputData.RemoveRange(0, indexOfEnd + (includeCRC ? 3 : 1));
                            indexOfEnd = addInputData.IndexOf(254);
                        }
                        // The list keeps frames from earlier passes, so these checks look at the
                        // latest frame parsed overall.
                        if (list.Count == 0)
                        {
                            Thread.Sleep(delayTicks * 3);
                        }
                        else if (list.Last().Command == MariaCmdPacketIdentifier.WAIT)
                        {
                            // After a WAIT frame the loop sleeps for 20 delay units (600 ms by
                            // default) and keeps reading.
                            Thread.Sleep(delayTicks * 20);
                        }
                        else if (list.Last().Command == MariaCmdPacketIdentifier.PRN || list.Last().Command == MariaCmdPacketIdentifier.WRK)
                        {
                            // PRN or WRK means the device is still busy, so the loop waits a full
                            // second before reading again.
                            Thread.Sleep(1000);
                        }
                        else if (found)
                        {
                            // The answer is the first frame that is not one of the five status
                            // commands.
                            MariaSimplePacket mariaSimplePacket = list.FirstOrDefault((MariaSimplePacket p) => p.Command != MariaCmdPacketIdentifier.READY && p.Command != MariaCmdPacketIdentifier.DONE && p.Command != MariaCmdPacketIdentifier.WAIT && p.Command != MariaCmdPacketIdentifier.PRN && p.Command != MariaCmdPacketIdentifier.WRK);
                            if (mariaSimplePacket != null)
                            {
                                // The enum member's PacketType attribute decides. For
                                // CriticalError, the input is discarded, the member's
                                // ErrorDescription is logged, and a DeviceException carrying it is
                                // thrown.
                                if (typeof(MariaCmdPacketIdentifier).GetMember(mariaSimplePacket.Command.ToString()) != null && typeof(MariaCmdPacketIdentifier).GetMember(mariaSimplePacket.Command.ToString()).Length != 0 && ((PacketTypeAttribute)Attribute.GetCustomAttribute(typeof(MariaCmdPacketIdentifier).GetMember(mariaSimplePacket.Command.ToString())[0], typeof(PacketTypeAttribute))).PacketType == PacketType.CriticalError)
                                {
                                    string description = ((ErrorDescriptionAttribute)Attribute.GetCustomAttribute(typeof(MariaCmdPacketIdentifier).GetMember(mariaSimplePacket.Command.ToString())[0], typeof(ErrorDescriptionAttribute))).Description;
                                    port.DiscardInBuffer();
                                    Logger.GetLogger().Error("Помилка (Exception)");
                                    Logger.GetLogger().Error(description);
                                    throw new DeviceException(description);
                                }
                                return mariaSimplePacket;
                            }
                            // When only status frames arrived, the last one is returned.
                            return list.Last();
                        }
                        else
                        {
                            if (list.Last().Command == MariaCmdPacketIdentifier.READY) continue;
                            Thread.Sleep(delayTicks);
                        }
                    }
                    else
                    {
                        Thread.Sleep(delayTicks);
                    }
                }
            }while (count > 0 && (port.BytesToRead > 0 || !found));

            Logger.GetLogger().Info("No data");
            throw new DeviceException("Немає відповіді від фіскалу за відведений час");
        }

        /// <summary>
        /// Attached in SendInitialRequest; it only logs how many bytes are waiting.
        /// </summary>
        private void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e)
        {
            var i = ((SerialPort)sender).BytesToRead;
            Logger.GetLogger().Info($"Can read {i}");
        }
        /// <summary>
        /// Wakes the device and reads status frames until READY, which is returned. If the
        /// empty-poll budget runs out first, it returns the last non-status frame, or null.
        /// </summary>
        public ISimplePacket SendInitialRequest()
        {
            // Only array[1] is ever written, with offset 1 and count 1, so each write sends the
            // single byte 85.
            byte[] array = new byte[2] { 85, 85 };
            connPort.comPort.Parity = Parity.Even;
            connPort.comPort.StopBits = StopBits.Two;
            connPort.comPort.Handshake = Handshake.None;
            connPort.comPort.RtsEnable = true;
            connPort.comPort.DtrEnable = true;
            // Removing the handler before adding it keeps one subscription however often this
            // runs.
            connPort.comPort.DataReceived -= SerialDataReceivedEventHandler;
            connPort.comPort.DataReceived += SerialDataReceivedEventHandler;
            byte b = 0;
            try
            {
                if (port.BytesToRead != 0)
                {
                    port.DiscardInBuffer();
                }
                port.Write(array, 1, 1);
                Thread.Sleep(45);
                port.Write(array, 1, 1);

                try
                {
                    // ReadByte blocks until the port's read timeout. On any failure the byte is
                    // sent again once or twice and one more read is tried. A second failure other
                    // than InvalidOperationException propagates out of the method.
                    b = (byte)port.ReadByte();
                }
                catch (Exception)
                {
                    port.Write(array, 1, 1);
                    Thread.Sleep(45);
                    if (port.BytesToRead == 0)
                    {
                        port.Write(array, 1, 1);
                        Logger.GetLogger().Info("Resend U");
                    }
                    b = (byte)port.ReadByte();
                    Logger.GetLogger().Info("Resend U");
                }
            }
            catch (InvalidOperationException ex)
            {
                // After reopening, the line settings are applied again before the whole handshake
                // is retried recursively.
                if (TryReOpenPort(ex))
                {
                    connPort.comPort.Parity = Parity.Even;
                    connPort.comPort.StopBits = StopBits.Two;
                    connPort.comPort.Handshake = Handshake.None;
                    connPort.comPort.RtsEnable = true;
                    connPort.comPort.DtrEnable = true;
                    return SendInitialRequest();
                }
                throw;
            }
            // The first byte read starts the collected answer.
            List<byte> answerBytes = new List<byte>();
            answerBytes.Add(b);
            Thread.Sleep(delayTicks);


            int iter = 0;
            // Each empty poll sleeps for delayTicks, so 25 polls at the default of 30 allow about
            // 750 ms of silence.
            int emptyReadsLeft = 25;
            MariaSimplePacket mariaSimplePacket = null;
            do
            {

                if (port.BytesToRead == 0)
                {
                    Thread.Sleep(delayTicks);
                    emptyReadsLeft--;
                }
                else
                {
                    b = (byte)port.ReadByte();
                    answerBytes.Add(b);
                    iter++;

                    // After a status frame is cleared, the next byte must be the 0xFD start byte,
                    // or the answer is rejected.
                    if (answerBytes.Count() == 1 && b != 0xFD)
                    {
                        throw new Exception("Помилка пакету");
                    }

                    // No frame is attempted until at least five bytes that begin with 0xFD are
                    // held.
                    if (answerBytes.Count() >= 5 && answerBytes[0] == 0xFD)
                    {
                        // The frame is cut at the first 0xFE, and any trailing CRC is not included
                        // in the cut.
                        int firstEndStx = answerBytes.IndexOf(254);
                        if (firstEndStx != -1)
                        {
                            MariaSimplePacket packet = new MariaSimplePacket(answerBytes.GetRange(0, firstEndStx + 1));
                            // WAIT and DONE are dropped, and collection starts over with the next
                            // frame.
                            if (packet.Command == MariaCmdPacketIdentifier.WAIT ||
                                packet.Command == MariaCmdPacketIdentifier.DONE)
                            {
                                answerBytes.Clear();
                                iter = 0;
                            }
                            else if (packet.Command == MariaCmdPacketIdentifier.READY)
                            {
                                // READY ends the handshake: remaining input is discarded and the
                                // READY frame itself is returned.
                                iter = 0;
                                port.DiscardInBuffer();
                                mariaSimplePacket = packet;
                                return mariaSimplePacket;
                            }
                            else if (packet.Command == MariaCmdPacketIdentifier.PRN || packet.Command == MariaCmdPacketIdentifier.WRK)
                            {
                                answerBytes.Clear();
                                iter = 0;
                                // A busy device gets two seconds before polling resumes.
                                Thread.Sleep(2000);
                            }
                            else
                            {
                                // The same CriticalError check as in SendRequest, but without
                                // logging.
                                if (typeof(MariaCmdPacketIdentifier).GetMember(packet.Command.ToString()) != null && typeof(MariaCmdPacketIdentifier).GetMember(packet.Command.ToString()).Length != 0 && ((PacketTypeAttribute)Attribute.GetCustomAttribute(typeof(MariaCmdPacketIdentifier).GetMember(packet.Command.ToString())[0], typeof(PacketTypeAttribute))).PacketType == PacketType.CriticalError)
                                {
                                    string description = ((ErrorDescriptionAttribute)Attribute.GetCustomAttribute(typeof(MariaCmdPacketIdentifier).GetMember(packet.Command.ToString())[0], typeof(ErrorDescriptionAttribute))).Description;
                                    port.DiscardInBuffer();
                                    throw new DeviceException(description);
                                }

                                // Any other frame is kept as the fallback result in case READY
                                // never comes.
                                mariaSimplePacket = packet;
                            }

                            Thread.Sleep(delayTicks);
                        }
                    }
                }
            }
            while (port.BytesToRead != 0 || emptyReadsLeft > 0);
            
            // Reached only when the budget runs out: the bytes are logged and the fallback frame,
            // possibly null, is returned.
            byte[] res = answerBytes.ToArray();
            Logger.GetLogger().LogBytes(res, false);
            return mariaSimplePacket;
        }
        /// <summary>
        /// Stores the connection. For a non-null port it caches comPort and sets even parity, two
        /// stop bits, no handshake, and RTS and DTR on. A null port leaves the cached port field as
        /// it was.
        /// </summary>
        public override void SetPort(ConnectionPort _port)
        {
            connPort = _port;
            if (_port != null)
            {
                connPort = _port;
                port = connPort.comPort;
                connPort.comPort.Parity = Parity.Even;
                connPort.comPort.StopBits = StopBits.Two;
                connPort.comPort.Handshake = Handshake.None;
                connPort.comPort.RtsEnable = true;
                connPort.comPort.DtrEnable = true;
            }
        }

        /// <summary>
        /// Returns true whenever SendRequest does not throw; the device's answer is not inspected.
        /// </summary>
        public override bool TryCancelOpenedCheque()
        {
            SendRequest(commandCreator.TryCancelOpenedCheque());
            return true;
        }

        public void RegisterCashier(string name)
        {
            SendRequest(commandCreator.ChangeCashierName(name));
            cashierRegistered = true;
        }

        public void RegisterServiceMan()
        {
            SendRequest(((MariaCommandCreator)commandCreator).RegistrationServiceMan());
            cashierRegistered = true;
        }

        public ISimplePacket ChequeSumsRoundSet(ChequeTask chequeTask)
        {
            return SendRequest(((MariaCommandCreator)commandCreator).SetChequeSumsRounding(chequeTask));
        }

        public ISimplePacket SetTaxSchemeBeforeSale(ChequeSale item)
        {
            // A TaxId of zero or one character sends nothing and returns null.
            if (item.TaxId.Length <= 1)
            {
                return null;
            }
            return SendRequest(((MariaCommandCreator)commandCreator).SetTaxSchemeBeforeSale(item.TaxId));
        }

        public ISimplePacket ChequeSumsRoundActivate(ChequeTask chequeTask)
        {
            return SendRequest(((MariaCommandCreator)commandCreator).ActivateRounding());
        }

        /// <summary>
        /// Sends only when CommodityMark is present and passes IsExciseStamp. The answer is
        /// discarded and the method always returns null.
        /// </summary>
        public ISimplePacket SetExciseStamp(ChequeSale item)
        {
            if (!string.IsNullOrEmpty(item.CommodityMark) && item.CommodityMark.IsExciseStamp())
            {
                SendRequest(commandCreator.SetExciseStamp(item.CommodityMark));
            }
            return null;
        }

        /// <summary>
        /// Its answer carries the GLCN document numbers and the zeroing flag that both
        /// GetCashRegisterResult overloads read.
        /// </summary>
        public ISimplePacket GetFiscalDocumentsNumbersAndArticleMode()
        {
            return SendRequest(((MariaCommandCreator)commandCreator).GetArticleMode());
        }

        public ISimplePacket SetArticleMode(MariaArticleMode articleMode)
        {
            return SendRequest(((MariaCommandCreator)commandCreator).SetArticleMode(articleMode));
        }

        /// <summary>
        /// Same three round trips as the parameterless overload, but the cash sum is corrected for
        /// cheque rounding.
        /// </summary>
        public CashRegisterResult GetCashRegisterResult(ChequeTask chequeTask)
        {
            Logger.GetLogger().Info("Get specific CashRegisterResult (Maria)");
            var answer = SendRequest(commandCreator.GetReport());

            var ccas = new CCAS(Encoding.GetEncoding(866).GetString(((MariaSimplePacket)answer).Data));

            string serialNumber = GetSerialNumber();

            var answer2 = (MariaSimplePacket)GetFiscalDocumentsNumbersAndArticleMode();

            var glcn = new GLCN(Encoding.GetEncoding(866).GetString(answer2.Data));
            zReportPrinted = Convert.ToBoolean(glcn.FiscalReportZeroing);
            decimal value = ccas.EndSum;

            decimal chequeSum = chequeTask.Sales.Select(x => x.Sum.Value).Sum();
            decimal roundSumIncrementValue = 0;
            // Distance from RoundSum up to the next multiple of 0.10. For example, 0.03 gives
            // 0.07, while 0.20 gives 0.
            if (chequeTask.RoundSum.HasValue && chequeTask.RoundSum.Value % 0.10m != 0)
                roundSumIncrementValue = 0.10m - chequeTask.RoundSum.Value % 0.10m;
            if (chequeTask.RoundSum != null && chequeTask.RoundSum != 0 && chequeTask.CashPayment != 0)
            {
                // The correction applies only when the sum of the sales exceeds ResultSum. Example
                // with EndSum 100.00 and RoundSum 0.03: a sale gives 100.00 - (0.03 - 0.07) =
                // 100.04, and a refund gives 100.00 + (0.03 + 0.07) = 100.10.
                if (chequeSum > chequeTask.ResultSum)
                {
                    if (!chequeTask.IsRefund)
                    {
                        value -= (chequeTask.RoundSum.Value - roundSumIncrementValue);
                    }
                    else
                    {
                        value += (chequeTask.RoundSum.Value + roundSumIncrementValue);
                    }
                }
                Logger.GetLogger().Info(string.Format("Return CashRegisterResult with cash sum {0} and round -{1}", value, chequeTask.RoundSum.Value));
            }
            return new CashRegisterResult(value, ccas.IncomeSum - ccas.OutcomeSum + ccas.NonCashPayments - ccas.NonCashRefounds, glcn.FiscalReportNumber, serialNumber, glcn.LastClosedDocumentNumber, glcn.LastChequeNumber, null, GetDateTime().ToString());
        }

        /// <summary>
        /// Answers are checked in SendRequest instead, through the command's PacketType attribute.
        /// </summary>
        public override bool ParseError(byte[] data)
        {
            throw new NotSupportedException();
        }

        public override bool TrySendDataAndUnlockFiscal()
        {
            throw new NotSupportedException();
        }
    }
}
