/*
 * Interprets a six-byte status block from an Exellio reply as individual flags and logs it. The
 * constructor accepts only an array of exactly six bytes and keeps that array itself, so later
 * changes by the caller show through the properties. Each property picks one bit of one byte,
 * counting the least significant bit as 0. LogBits writes the raw bytes in binary, then one
 * message line per recognised set bit.
 */
using System.Linq;
using System;
using System.Collections;
using System.Text;
using FiscalPlugin.PacketInfo;
namespace FiscalPlugin.Fiscals.Exellio
{

        public class ExellioStatus : IStatus
    {
        /// <summary>
        /// Sized six only to give the constructor the expected length; the argument replaces it.
        /// </summary>
        private byte[] _byteStatus = new byte[6];

        public ExellioStatus(byte[] dataStat)
        {
            // A null argument fails here with NullReferenceException, and any length other than
            // six throws.
            if (dataStat.Length != _byteStatus.Length)
            {
                throw new Exception("Bad size status bytes");
            }

            this._byteStatus = dataStat;
            Logger.GetLogger();
        }

        /// <summary>
        /// 4 бит = Принтер не готов (Необходимо перезагрузить регистратор).
        /// </summary>
        public bool PrinterNotReady
        {
            get
            {
                // Widening to short and taking the BitConverter bytes puts the status byte first
                // on little-endian platforms, so BitArray indices 0–7 are its bits from least
                // significant up; for example, 0x10 sets index 4.
                var temporaryArray = new BitArray(BitConverter.GetBytes((short)_byteStatus[0]).ToArray());
                return temporaryArray[4];
            }
        }

        /// <summary>
        /// 3 бит = Зовнішній дисплей не підключений 
        /// </summary>
        public bool NoDisplay => ByteExt.GetBit(_byteStatus[0], 3);

        /// <summary>
        /// 0 бит третього байта = Закінчився папір!
        /// </summary>
        public bool NoPaper
        {
            get
            {
                // Reads the byte at index 2, the third status byte.
                var binarySecondByteStatus = new BitArray(BitConverter.GetBytes((short)_byteStatus[2]).ToArray());
                return binarySecondByteStatus[0];
            }
        }

        /// <summary>
        /// 1 бит третього байта = скоро закінчиться папір.
        /// </summary>
        public bool LowLevelPaper
        {
            get
            {
                var temporaryArray = new BitArray(BitConverter.GetBytes((short)_byteStatus[2]).ToArray());
                return temporaryArray[1];
            }
        }

        /// <summary>
        /// 3 бит = Відкрито фіскальний чек
        /// </summary>
        public bool ChequeIsOpen
        {
            get
            {
                var bitStatusThirdByteArray = new BitArray(BitConverter.GetBytes((short)_byteStatus[2]).ToArray());
                return bitStatusThirdByteArray[3];
            }
        }

        public void LogBits()
        {
            // Each byte is written most significant bit first and padded to eight digits, so 0x05
            // becomes 00000101, the reverse of BitArray index order.
            var statusInBytes = string.Join(" ", _byteStatus.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));
            Logger.GetLogger().Info("Status: " + statusInBytes);

            var statusBytes = new System.Collections.Generic.List<BitArray>();
            for (int i = 0; i < _byteStatus.Count(); i++)
            {
                statusBytes.Add(new BitArray(BitConverter.GetBytes((short)_byteStatus[i]).ToArray()));
            }
            var stringBuilder = new StringBuilder();
            if (statusBytes[0][0]) stringBuilder.AppendLine("Синтаксична помилка");
            if (statusBytes[0][1]) stringBuilder.AppendLine("Недопустима команда");
            if (statusBytes[0][2]) stringBuilder.AppendLine("Не встановлено дату/час");
            if (statusBytes[0][3]) stringBuilder.AppendLine("Зовнішній дисплей не підключений");
            if (statusBytes[0][4]) stringBuilder.AppendLine("SAM не від того пристрою/не персоналізовано");
            if (statusBytes[0][5]) stringBuilder.AppendLine("Загальна помилка");
            if (statusBytes[1][3]) stringBuilder.AppendLine("Відкритий чек повернення");
            if (statusBytes[1][4]) stringBuilder.AppendLine("Помилка SAM.");
            if (statusBytes[1][5]) stringBuilder.AppendLine("Кришка принтера відкрита.");
            if (statusBytes[2][0]) stringBuilder.AppendLine("Закінчився папір!");
            if (statusBytes[2][1]) stringBuilder.AppendLine("Закінчується папір");
            if (statusBytes[2][3]) stringBuilder.AppendLine("Відкрито фіскальний чек");

            // Every message adds text plus a line break, so a length above 1 means at least one
            // listed flag was set; with none set, only the binary dump is logged.
            if (stringBuilder.Length > 1)
                Logger.GetLogger().Info(stringBuilder.ToString());
        }
    }
}
