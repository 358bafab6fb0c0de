/*
 * Interprets the six-byte Krypton status block as flags. The constructor rejects any other length
 * and keeps the given array, each property reads one bit with 0 as the least significant, and
 * LogBits writes the bytes in binary.
 */
using System;
using FiscalPlugin.Fiscals.Exellio;
using System.Linq;
using FiscalPlugin.PacketInfo;
using System.Collections;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class KryptonStatus : IStatus
    {
        private byte[] _byteStatus = new byte[6];
        public  KryptonStatus(byte[] dataStat)
        {
            if (dataStat.Length != _byteStatus.Length)
                throw new Exception("Bad size status bytes");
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
                // A BitArray built from a one-byte array maps indices 0–7 to that byte's bits from
                // least significant up; for example, 0x10 sets index 4.
                var temporaryArray = new BitArray(new[] { _byteStatus[0] });
                return temporaryArray[4];
            }
        }
        /// <summary>
        /// 3 бит = Зовнішній дисплей не підключений 
        /// </summary>
        public bool NoDisplay => global::FiscalPlugin.ByteExt.GetBit(_byteStatus[0], 3);

        /// <summary>
        /// 3 бит = Закінчився папір!
        /// </summary>
        public bool NoPaper
        {
            get
            {
                var binarySecondByteStatus = new BitArray(new[] { _byteStatus[1] });
                // Both paper flags come from the second byte, index 1: bit 3 for out of paper and
                // bit 0 for low paper.
                return binarySecondByteStatus[3];
            }
        }
        /// <summary>
        /// Встановлено лише за однієї присутності паперу. нульова ділянка = скоро закінчиться папір.
        /// </summary>
        public bool LowLevelPaper
        {
            get
            {
                var temporaryArray = new BitArray(new[] { _byteStatus[1] });
                return temporaryArray[0];
            }
        }
        public void LogBits()
        {
            // Binary digits are written most significant first, the reverse of BitArray index
            // order.
            var statusInBytes = string.Join(" ", _byteStatus.Select(x => Convert.ToString(x, 2).PadLeft(8, '0')));
            Logger.GetLogger().Info("Status:");
            Logger.GetLogger().Info(statusInBytes);
        }
    }
}
