/*
 * Drives a fiscal printer over a serial port with length-prefixed, CRC-checked packets.
 * SendRequest writes a request, polls until a reply header arrives, and gets a whole packet from
 * ReadFullPacketFromPort, which gathers chunks from ReadAvailableDataFromPort and checks a CRC-16
 * Kermit checksum. It then sorts the reply by its first byte and retries, reconnects or throws as
 * needed. The query methods send a command built by commandCreator and decode fixed offsets in the
 * reply data. Instance counters keep their values between calls and limit the recursive resends.
 * GetCashRegisterStatus stores the cheque and session numbers that GetCashRegisterResult later
 * reports.
 */
using FiscalPlugin.Fiscals;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using FiscalPlugin.HandlersProperties;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;

/// <summary>
/// Содержит методы и свойства для работы с mini-фискалом
/// </summary>
namespace FiscalPlugin.Fiscals.Mini
{
    /// <summary>
    /// Keeps retry counters, last known cheque and session numbers, and timing values as instance
    /// state, so one instance should serve one device connection.
    /// </summary>
    public class MiniCommandHandler : CommandHandler, INeedRequestSetExciseStamp
    {
        #region Свойства

        /// <summary>
        /// Matches the literal +5 used in ReadFullPacketFromPort: three header bytes (identifier
        /// plus a two-byte data length) and a two-byte CRC.
        /// </summary>
        private static int countBytesExceptCmdData = 5; // длина префикса и постфикса с контрольными суммами

        /// <summary>
        /// Computed over the header and data of each reply and compared with the two trailing
        /// bytes.
        /// </summary>
        private Crc16 crcCalculator = new Crc16(Crc16Mode.CcittKermit);
        /// <summary>
        /// Counts consecutive NAC1 replies that ParseError turned into a resend; it is reset only
        /// when SendRequest returns normally.
        /// </summary>
        private int parseErrorStep = 0;
        /// <summary>
        /// Counts NAC0 replies; it is reset on an ACK0 reply or when the fourth NAC0 throws.
        /// </summary>
        private int nac0Tries = 0;
        /// <summary>
        /// Counts replies with an unknown first byte; after three resends the next one throws.
        /// </summary>
        private int badFirstByteTries = 0;

        /// <summary>
        /// Filled from the last cheque number field by GetCashRegisterStatus; it stays 0 until that
        /// method has run on this instance.
        /// </summary>
        private int currentChequeNumber = 0;
        public SerialPort port = null;
        private ConnectionPort connectionPort = null;
        private int connectionAttempts = 0;
        /// <summary>
        /// Filled from the session counter by GetCashRegisterStatus and passed into the result of
        /// GetCashRegisterResult.
        /// </summary>
        private int sessionNumberGlobal = 0;

        /// <summary>
        /// Регулировка таймаут механизма чтения из СОМ порта
        /// </summary>
        private int T0;
        /// <summary>
        /// T1 is a per-byte estimate in milliseconds, and T0 = 50 * T1 is the sleep step used by
        /// every polling loop below.
        /// </summary>
        private int T1;


        #endregion

        #region Конструкторы

        /// <summary>
        /// Default timing without a port: T1 = 5 ms, so T0 = 250 ms.
        /// </summary>
        public MiniCommandHandler()
        {
            T1 = 5;
            T0 = 50 * T1;
        }

        /// <summary>
        /// Same default timing as the parameterless constructor; SetPort later recomputes it from
        /// the baud rate.
        /// </summary>
        public MiniCommandHandler(MiniCommandCreator commander)
        {
            this.commandCreator = commander;
            T1 = 5;
            T0 = 50 * T1;

        }
        #endregion

        #region Методы
        /// <summary>
        /// Must run before SendRequest, because the port field and connPort are assigned only here.
        /// </summary>
        public override void SetPort(ConnectionPort _port)
        {
            // Stored even when null; SendRequest calls Reconnect on this field when the input
            // buffer overflows.
            connectionPort = _port;
            
            if (_port != null)
            {
                connPort = _port;
                port = connPort.comPort;

                //регулировка таймаута
                T1 = Convert.ToInt32((1 / (decimal)connPort.comPort.BaudRate) * 550 * 1000);
                T0 = 50 * T1;

            }
            else
            {
                T1 = 5;
                T0 = 50 * T1;

            }

        }

        /// <summary>
        /// Returns the reply packet wrapped in a MiniSimplePacket, or throws DeviceException or
        /// Exception once the retry limits below are reached; several branches call SendRequest
        /// again recursively.
        /// </summary>
        public override PacketInfo.ISimplePacket SendRequest(PacketInfo.ISimplePacket dataSend)
        {
            byte[] data = dataSend.GetBytes();

            // If the connection has no serial port, Reconnect is called before anything is
            // written.
            if (connPort.comPort == null)
            {
                connPort.Reconnect();

            }

            Logger.GetLogger().LogBytes(data, true);

            try
            {
                // Discards leftover bytes from earlier exchanges so that they are not read as the
                // start of this reply.
                if (port.BytesToRead!=0)
                {
                    port.DiscardInBuffer();
                }

                port.Write(data, 0, data.Length);
            }
            catch (InvalidOperationException ex)
            {
                // SerialPort.Write throws InvalidOperationException when the port is not open. The
                // handler waits one second, tries to reopen the port, and resends the whole
                // request on success; otherwise it rethrows.
                Logger.GetLogger().Error("InvalidOperationException: " + ex.Message + ", sleep 1s and reconnect");
                Thread.Sleep(1000);
                if (TryReOpenPort(ex))
                {
                    return SendRequest(dataSend);
                }
                throw;
            }
            catch (Exception ex)
            {
                Logger.GetLogger().Error(ex.Message);
                throw;

            }

            List<byte> answer = new List<byte>();
            

            // Waits until at least the three header bytes are buffered: one initial T0 plus up to
            // 45 more, about 11.5 s at T0 = 250 ms.
            Thread.Sleep(T0);
            int tryCount = 45;
            while (port.BytesToRead < 3 & (tryCount > 0))
            {
                Thread.Sleep(T0);
                tryCount--;
                Logger.GetLogger().Info(String.Format("No data to read, wait {0} ms", T0));
            }
            // If the reply still has no header, the request is written once more and given a
            // single T0 before the device is reported as silent.
            if (port.BytesToRead < 3)
            {
                PluginContext.Log.Info("Too little bytes for read, trying second write");
                port.Write(data, 0, data.Length);

                Thread.Sleep(T0);
                if (port.BytesToRead < 3)
                {
                    DeviceException ex = new DeviceException("Фіскал не відповідає");
                    Logger.GetLogger().Error(ex.Message);
                    Logger.GetLogger().Error(ex.StackTrace);
                    throw ex;
                }
            }
            // More bytes than the device buffer (512 bytes) means stale or garbled data, so the
            // buffer is cleared, the port reconnected and the request resent.
            if (port.BytesToRead > 512)//512 - длина заббуфере фискала
            {
                port.DiscardInBuffer();
                connectionPort.Reconnect();
                return SendRequest(dataSend);
            }
            
            answer.AddRange(ReadFullPacketFromPort());

            // The first byte identifies the packet type and decides how the rest of the method
            // proceeds.
            byte answerByte0 = answer[0];

            switch (answerByte0)
            {
                case (byte)PacketIdentifier.ACK0:
                    break;
                case (byte)PacketIdentifier.ACK1: //22
                    break;
                case (byte)PacketIdentifier.ACK2: //29
                    break;
                default: // исключение, некорректный пакет
                    // CAN, NAC0, NAC1, NEXT and REP are accepted here and handled, or left to the
                    // default branch, in the second switch.
                    if (answerByte0 == (byte)PacketIdentifier.CAN ||
                        answerByte0 == (byte)PacketIdentifier.NAC0 ||
                        answerByte0 == (byte)PacketIdentifier.NAC1 ||
                        answerByte0 == (byte)PacketIdentifier.NEXT ||
                        answerByte0 == (byte)PacketIdentifier.REP)
                    {

                        break;
                    }
                    // Clears both buffers before resending. With the counter check below, three
                    // resends are made and the fourth unknown byte throws, with the counter reset.
                    port.DiscardInBuffer();
                    port.DiscardOutBuffer();

                    Logger.GetLogger().Info(String.Format("Bad first byte in answer {0}", answerByte0));
                    badFirstByteTries += 1;
                    if (badFirstByteTries > 3)
                    {
                        badFirstByteTries = 0;
                        throw new DeviceException("Фіскал надав некоректну відповідь");
                    }
                    return SendRequest(dataSend);

            }
            badFirstByteTries = 0;
            int tryCountGetData = 100;
            // ACK1 means a further packet follows, so packets are read until the first byte is no
            // longer ACK1, up to 100 reads. A reply still starting with ACK1 after that falls to
            // the default branch below.
            while (answerByte0 == (byte)PacketIdentifier.ACK1)
            {
                answer = ReadFullPacketFromPort();
                answerByte0 = answer[0];
                tryCountGetData--;
                if (tryCountGetData == 0) break;

            }

            switch (answerByte0)
            {
                case (byte)PacketIdentifier.ACK0://6
                    Logger.GetLogger().Info("Success request");
                    nac0Tries = 0;
                    break;
                // A zero first byte waits T0 and then throws a plain Exception, which is not
                // retried here.
                case 0x00: //0
                    Thread.Sleep(T0);
                    Logger.GetLogger().Error("First answer byte 0x00");
                    throw new Exception("Помилка читання відповіді фр, перший байт нульовий");
                // ACK2 is only logged, and the packet is returned to the caller like a success.
                case (byte)PacketIdentifier.ACK2: //29 повторный запрос
                    Logger.GetLogger().Error("A second request is required to read the data");
                    
                    break;
                // Bytes 5–6 of the reply hold the NAC0 code. The request is retried up to three
                // times, each after 5 s and a reconnect, and the fourth NAC0 throws.
                case (byte)PacketIdentifier.NAC0: //21 - NAC0: Немає цілісного пакета
                    byte[] nac0ErrorBytes = Enumerable.Range(5, 2).Select(i => answer.ToArray()[i]).ToArray();//для информации
                    string descriptionMsg = MiniErrors.GetNAC0Description(nac0ErrorBytes);
                    Logger.GetLogger().Error("NAC0, " + descriptionMsg);
                    nac0Tries += 1;
                    if (nac0Tries > 3)
                    {
                        DeviceException nac0Error = new DeviceException("Помилка відповіді фіскалу: " + descriptionMsg);
                        Logger.GetLogger().Error(nac0Error.Message);
                        Logger.GetLogger().Error(nac0Error.StackTrace);
                        nac0Tries = 0;
                        throw nac0Error;
                    }
                    Thread.Sleep(5000);
                    connPort.Reconnect();
                    return SendRequest(dataSend);
                // Bytes 5–6 hold the error code. ParseError either resends after its own handling
                // (returns true) or throws a DeviceException. After more than 25 such resends the
                // device is treated as hung.
                case (byte)PacketIdentifier.NAC1: // 4
                    byte[] errorBytes = Enumerable.Range(5, 2).Select(i => answer.ToArray()[i]).ToArray();
                    string errorMsg = MiniErrors.GetErrorDescription(errorBytes);

                    PluginContext.Log.Info("NAC1 Error code: " + errorMsg);

                    if (parseErrorStep > 25)
                    {
                        DeviceException ex = new DeviceException("Помилка фіскалу: " + errorMsg + ", можливо фіскал завис.");
                        Logger.GetLogger().Error(ex.Message);
                        Logger.GetLogger().Error(ex.StackTrace);
                        throw ex;
                    }
                    // Packets of seven bytes or fewer carry no error code, so they go straight to
                    // the exception below.
                    if (answer.Count() > 7)
                    {
                        if (ParseError(answer.ToArray()))
                        {
                            parseErrorStep++;
                            Logger.GetLogger().Info("Error was parsed");
                            port.DiscardInBuffer();
                            return SendRequest(dataSend);
                        }
                    }
                    
                    DeviceException e = new DeviceException("Фіскал надав некоректну відповідь");
                    Logger.GetLogger().Error(e.Message);
                    Logger.GetLogger().Error(e.StackTrace);
                    throw e;
                // CAN, NEXT, REP, a still-pending ACK1 and any other byte are logged, the input is
                // cleared, and the packet is returned unchanged.
                default: //Если запрос не верно сформирован, то он не попадает в обработку и требует сброса
                    Logger.GetLogger().Error("Other packet! Attention");
                    port.DiscardInBuffer();
                    break;
            }

            parseErrorStep = 0;
            // The returned packet contains the whole reply, including header and CRC bytes.
            return new MiniSimplePacket(answer.ToArray());

        }

        /// <summary>
        /// Обеспечивает чтение сразу всех байтов из системного буфера СОМ порта
        /// Содержит задержку по времени для корректного чтения
        /// </summary>
        /// <returns></returns>
        private List<byte> ReadAvailableDataFromPort()
        {
            // ReadByte blocks until one byte arrives or the port's ReadTimeout expires, then the
            // loop drains whatever is already buffered. A successful call therefore returns at
            // least one byte.
            List<byte> result = new List<byte>();

            do
            {
                result.Add((byte)port.ReadByte());

            } while (port.BytesToRead != 0);
            Logger.GetLogger().LogBytes(result.ToArray(),false);

            return result;
        }
        /// <summary>
        /// Обеспечивает чтение полного пакета(согласно информации полученной в самом пакете) из системного буфера СОМ порта.
        /// Определяет полноту пакета и везможность исправить ошибки в случае их присутствия в данных полученных из буфера СОМ порта
        /// </summary>
        /// <returns>Полный пакет</returns>
        private List<byte> ReadFullPacketFromPort()
        {
            List<byte> incompletePacket = new List<byte>();
            // The countdown drops only on passes where the header is already known. Passes still
            // waiting for three bytes do not use it up.
            int count = 25;//приблизительное количество необходимых чтений необходимых для сборки пакета

            incompletePacket.AddRange(ReadAvailableDataFromPort());
            int length = -1;
            do
            {
                if (incompletePacket.Count() < 3)//Если в буфере пакета не достаточно данных для того чтобы определить длину пакета
                {
                    //ждем
                    Thread.Sleep(T0);
                    incompletePacket.AddRange(ReadAvailableDataFromPort());
                }
                else
                {//длина пакета получена
                    // The data length is a UInt16 at bytes 1–2, read in machine byte order. For
                    // header 06 04 00 the data length is 4, so the full packet is 9 bytes.
                    length = BitConverter.ToUInt16(incompletePacket.ToArray(), 1) + 5; //длина полного пакета
                    // When more bytes arrived than one packet needs, the first packet (for example
                    // an ACK1 packet, 0x16, read twice) is removed and the bytes after it are
                    // kept. The length is recomputed from the new header on the next pass.
                    if (length < incompletePacket.Count()) //если из буфера считано больше данных чем описано в пакете (бывает при двойном чтении 0х16)
                    {
                        Logger.GetLogger().Info(String.Format("Drop extra bytes ({0}): ", length));
                        byte[] topData = incompletePacket.Take(length).ToArray();
                        incompletePacket.RemoveRange(0, length);

                        Logger.GetLogger().LogBytes(topData, "Drop");
                    }
                    // Waits one T0 and adds whatever arrived, then the loop checks the length
                    // again.
                    if (length > incompletePacket.Count())//Если из буфера считаны не все данные
                    {
                        Thread.Sleep(T0);
                        Logger.GetLogger().Info(String.Format("So little data ({0}) to create full packet, wait {1} ms", incompletePacket.Count(), T0));
                        incompletePacket.AddRange(ReadAvailableDataFromPort());

                    }
                    count--;
                }
            } while ((length != incompletePacket.Count()) && count != 0);

            // Throws only when the countdown ran out and the byte count still differs from the
            // length taken from the header.
            if (length != incompletePacket.Count() && count == 0)//Если, несмотря на все попытки считать пакет, он остается неполным
            {
                Logger.GetLogger().Error("Цілісний пакет не зчитано");
                Logger.GetLogger().LogBytes(incompletePacket.ToArray(), false);
                throw new Exception("Цілісний пакет не зчитано");
            }

            Logger.GetLogger().Info("Readed all packet");
            Logger.GetLogger().LogBytes(incompletePacket.ToArray(), false);
            // The CRC covers the header and data (dataLength + 3 bytes) and is compared with the
            // next two bytes. On a mismatch both buffers are cleared and the exception reaches
            // SendRequest's caller uncaught.
            System.UInt16 answerDataLength = System.BitConverter.ToUInt16(incompletePacket.ToArray(), 1);
            Byte[] packet = incompletePacket.Take(answerDataLength + 3).ToArray();


            Byte[] answerCrc = incompletePacket.Skip(answerDataLength + 3).Take(2).ToArray();
            Byte[] calcCrc = crcCalculator.ComputeChecksumBytes(packet);

            if (!crcCalculator.CrcIsEqual(calcCrc, answerCrc))
            {
                port.DiscardOutBuffer();
                port.DiscardInBuffer();


                throw new Exception("Bad CRC");

            }
            return incompletePacket;
        }

        /// <summary>
        /// Данные отчета/ После nzr (z или x)
        /// </summary>
        /// <returns></returns>
        public override CashRegisterResult GetCashRegisterResult()
        {
            PluginContext.Log.Info("GetCashRegisterResult");

            // The report data starts with three 8-byte Int64 amounts in hundredths. The second one
            // is read but not kept. For example, 12345 becomes 123.45.
            MiniSimplePacket result = (MiniSimplePacket)SendRequest(commandCreator.GetReport());

            decimal T0Value = 0;
            decimal allTaxesValue = 0;

            int offset = 0;
            T0Value = Convert.ToDecimal(BitConverter.ToInt64(Enumerable.Range(offset, 8).Select(i => result.data[i]).ToArray(), 0) / 100m);//Фиксированная точка.Делим на 100!!!Сумма T0

            offset += 8;
            Convert.ToDecimal(BitConverter.ToInt64(Enumerable.Range(offset, 8).Select(i => result.data[i]).ToArray(), 0) / 100m);//Фиксированная точка.Делим на 100!!!Сумма T1
            offset += 8;
            allTaxesValue = Convert.ToDecimal(BitConverter.ToInt64(Enumerable.Range(offset, 8).Select(i => result.data[i]).ToArray(), 0) / 100m);//Сумма всех остальных налогов
            offset += 8;

            // Sends a second request to the device, so building this result takes two exchanges.
            string serialNumber = GetSerialNumber();

            // The first amount is T0 alone and the second is T0 plus all other taxes. The session
            // and cheque numbers are the values cached by the last GetCashRegisterStatus call.
            return new CashRegisterResult(Convert.ToDecimal(T0Value), Convert.ToDecimal(T0Value + allTaxesValue), sessionNumberGlobal, serialNumber, currentChequeNumber, currentChequeNumber, null, AbstractFiscal.GetCurrentDateTime());
        }


        public override CashRegisterStatus GetCashRegisterStatus()
        {
            // The reply is decoded by a running offset. Status is at 0–1 and the session counter
            // at 6–9. The last cheque number is at 12–15, date and time at 30–33, and the two
            // counters at 43–50.
            MiniSimplePacket result = (MiniSimplePacket)SendRequest(commandCreator.GetStatus());

            int offset = 0;
            byte[] FiscalStatus = new byte[2];
            int statusLength = 2;
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, FiscalStatus, 0, statusLength);
                offset += statusLength;
            }
            offset += 2;//RTC status

            offset += 2;//RTLD status
            // BitArray numbers bits from the least significant bit of byte 0, so bit 8 is bit 0 of
            // the second status byte and bit 15 is its top bit.
            BitArray StatusBitMask = new BitArray(FiscalStatus);
            //Обработка флагов
            chequeIsOpen = StatusBitMask[6] || StatusBitMask[5]; // ФД 
            shiftLongerThen24H = StatusBitMask[8];
            fiscalIsLocked72H = StatusBitMask[0];


            // Logs each status byte as eight binary digits, e.g. 0x21 → "00100001".
            string statusBits = string.Join(" ", FiscalStatus.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));


            byte[] bytCountSessionsTillPersonalize = new byte[4]; //4 - длина количества смен
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, bytCountSessionsTillPersonalize, 0, 4);
                offset += 4;
            }
            offset += 2;//resereved
            byte[] bytNumberLastCheck = new byte[4];
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, bytNumberLastCheck, 0, 4);
                offset += 4;
            }
            offset += 4; //сумма последнего чека
            offset += 2;//zeroCloseCntr
            offset += 2;//reserved
            offset += 1;//Technology VERSION
            offset += 4;//Build VERSION
            offset += 1; // reserved
            byte[] bytDate = new byte[2];
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, bytDate, 0, 2);
                offset += 2;
            }
            byte[] bytTime = new byte[2];
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, bytTime, 0, 2);
                offset += 2;
            }
            offset += 4;//Локальный счётчик смен, сбрасываемый при печати Z - отчёта
            offset += 4;//Локальный счётчик чеков, сбрасываемый при печати Z - отчёта
            offset += 1; //Зарезервированный байт.
            byte[] cntrLastFPCheck = new byte[4];
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, cntrLastFPCheck, 0, 4);
                offset += 4;
            }
            byte[] cntrLastFPCheck2 = new byte[4];
            {
                Buffer.BlockCopy(result.data.ToArray(), offset, cntrLastFPCheck2, 0, 4);
                offset += 4;
            }
            // Cached here for GetCashRegisterResult, which uses it as the cheque number.
            currentChequeNumber = BitConverter.ToInt32(bytNumberLastCheck, 0);



            PluginContext.Log.Info(statusBits);
            PluginContext.Log.Info("Last cheque " + currentChequeNumber.ToString());
            PluginContext.Log.Info(BitConverter.ToString(cntrLastFPCheck));
            PluginContext.Log.Info(BitConverter.ToString(cntrLastFPCheck2));


            int lastSession = BitConverter.ToInt32(bytCountSessionsTillPersonalize, 0);
            sessionNumberGlobal = lastSession;
            int sessionStatus = 0;
            // SessionStatus is 3 when bits 7 and 15 are both set, 1 when only bit 7 is set, and 0
            // otherwise. The session counter is reported through OfdDocumentNumber.
            if (StatusBitMask[7] && StatusBitMask[15])
            {
                sessionStatus = 3;
            }
            else
            {
                sessionStatus = Convert.ToInt32(StatusBitMask[7]);
            }
            return new CashRegisterStatus
            {
                OfdDocumentNumber = lastSession.ToString(),
                SessionStatus = sessionStatus
            };

        }

        /// <summary>
        /// Возвращает падату из железки
        /// </summary>
        /// <returns></returns>
        public override DateTime GetDateTime()
        {
            MiniSimplePacket result = (MiniSimplePacket)SendRequest(commandCreator.GetRTC());
            byte[] dateValue = result.data.ToArray();

            int offset = 0;
            byte[] year = new byte[] { dateValue[6], dateValue[7] };
            // Data bytes 1–5 are taken as second, minute, hour, day and month, and bytes 6–7 as
            // the year; byte 0 is ignored. Out-of-range values make the DateTime constructor
            // throw.
            DateTime rDateTime = new DateTime(BitConverter.ToUInt16(year, 0), dateValue[offset + 5], dateValue[offset + 4], dateValue[offset + 3], dateValue[offset + 2], dateValue[offset + 1]);


            return rDateTime;
        }

        public override String GetSerialNumber()
        {
            MiniSimplePacket result = (MiniSimplePacket)SendRequest(commandCreator.GetSerialNumber());


            // The serial number is the 12 data bytes from index 8, decoded with the Windows-1251
            // code page.
            IEnumerable<byte> helper = Enumerable.Range(8, 12).Select(i => result.data[i]);
            return System.Text.Encoding.GetEncoding(1251).GetString(helper.ToArray());
        }

        /// <summary>
        /// Waits 100 ms once if fewer than two bytes are buffered, then reads count bytes and
        /// blocks on the async read. Whatever remains is read into the buffer from index 2, and the
        /// method returns true.
        /// </summary>
        private bool ReadAnswer(byte[] buffer, int offset, int count)
        {
            if (port.BytesToRead < 2)//читаем длину сообщения(2 байта)
            {
                Thread.Sleep(100);
            }
            port.BaseStream.ReadAsync(buffer, offset, count).Wait();
            BitConverter.ToUInt16(new byte[] { buffer[0], buffer[1] }, 0);
            port.Read(buffer, 2, port.BytesToRead);
            return true;
        }
        #endregion

        public override bool ParseError(Byte[] data)
        {
            // A zero first byte makes it report the error as not handled. Every other byte either
            // leads to a resend by the caller or to an exception.
            if (data[0] == 0x00)
            {
                return false;
            }

            // The error code is a two-byte number read from offsets 5–6; bytes 2B 00 give 43.
            Byte[] errorBytes = Enumerable.Range(5, 2).Select(i => data[i]).ToArray();
            UInt16 error = BitConverter.ToUInt16(errorBytes, 0);
            String errorMsg = MiniErrors.GetErrorDescription(errorBytes);

            PluginContext.Log.Info("Error code: " + errorMsg);
            switch (error)
            {

                case 15:    //не авторизирован
                    // Code 15 registers the cashier through a nested SendRequest before the caller
                    // repeats the original request.
                    SendRequest(commandCreator.RegistrationCashier());
                    return true;
                case 43:  //!!! длительная операция
                    // Code 43 waits 250 ms and then lets the caller repeat the request.
                    System.Threading.Thread.Sleep(1000 / 4);
                    return true;
                case 56://не активированная( регионом, чекеномером) версия программы
                    // Codes 56, 18 and all other codes throw a DeviceException carrying the
                    // description from MiniErrors.
                    throw new DeviceException(errorMsg);
                case 0x12: // 18 
                    throw new DeviceException(errorMsg);
                default:
                    throw new DeviceException(errorMsg);

            }
        }

        public override bool TrySendDataAndUnlockFiscal()
        {
            // Sends the command and always returns false. Errors from the exchange propagate from
            // SendRequest.
            SendRequest(commandCreator.TrySendDataAndPersonalize(false));
            return false;

        }

        public override bool TryCancelOpenedCheque()
        {
            // Reports success without sending anything to the device.
            return true;
        }

        public override void PrepareSaleName(ChequeSale sale)
        {
            if(sale == null)
                return;
            string codeUKTZED = null;
            // Any code found in the name is taken out of it. TaricCode is the fallback, and a
            // non-empty code is put back as a prefix: code "2202" with name "Water" becomes
            // "2202#Water". With no code the name is left without a prefix.
            sale.Name = sale.GetNameWithoutCodeUKTZED(out codeUKTZED);
            if(codeUKTZED == null)
                codeUKTZED = sale.TaricCode;
            sale.Name = string.IsNullOrEmpty(codeUKTZED) ? sale.Name : (codeUKTZED + "#" + sale.Name);
        }
    }

}
