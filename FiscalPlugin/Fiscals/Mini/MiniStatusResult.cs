/*
 * Reads a reply frame by walking fixed offsets from byte 5, just past the identifier, size and
 * command. Only the two status bytes, the session number and the cashier byte are kept; other
 * fields are copied into locals or skipped. SessionStatus reads status1 and status2, so it works
 * only after the constructor has set them.
 */
using System;
using System.Collections;
using System.Linq;

namespace FiscalPlugin.Fiscals.Mini
{
    /// <summary>
    /// CRC не провевряю
    /// </summary>
    public class MiniStatusResult
    {
        BitArray status1;
        BitArray status2;

        public int SessionNumber = 0;
        public DateTime OpenSessionDate;

        public DateTime LastExchangeDate;

        public char CashierNumber = ' ';

        /// <summary>
        /// 0-сессия закрыта 1- открыта 3- открыта более 24 часов
        /// </summary>
        public int SessionStatus()
        {
            int result;
            // BitArray bit 0 is each byte's lowest bit. Bit 0 set in status1 but clear in status2
            // gives 1. A clear status1 bit gives 0, and both set gives 3.
            if (status1[0] && !status2[0])
            {
                result = 1;
            }
            else if (!status1[0])
            {
                result = 0;
            }
            else
            {
                result = 3;
            }
            return result;
        }

        public MiniStatusResult(byte[] data)
        {
            // Frames whose bytes 3 and 4 differ from Mini.Commmand.RP are rejected.
            if (!new byte[] { data[3], data[4] }.SequenceEqual(Mini.Commmand.RP))
            {
                throw new Exception("Command is not getReport");
            }

            var index = 5;
            byte[] ПК = new byte[2];
            Buffer.BlockCopy(data, index, ПК, 0, 2);
            index += 2;

            index += 2;

            index += 2;
            // The status bytes sit at offsets 11 and 12.
            var numSt1 = data[index];
            status1 = new BitArray(new[] { numSt1 });
            index += 1;
            var numSt2 = data[index];
            status2 = new BitArray(new[] { numSt2 });
            index += 1;

            byte[] Num = new byte[4];
            Buffer.BlockCopy(data, index, Num, 0, 4);
            // Session number is read from offsets 13 to 16.
            SessionNumber = BitConverter.ToInt32(Num, 0);
            index += 4;

            index += 2;

            byte[] Data = new byte[4];
            Buffer.BlockCopy(data, index, Data, 0, 4);
            index += 4;

            index += 4;

            index += 2;
            index += 2;
            index += 1;
            index += 4;

            // The cashier byte at offset 36 is cast straight to a char, so 0x31 becomes '1'.
            CashierNumber = (char)data[index];
            index += 1;

            byte[] ВП = new byte[2];
            Buffer.BlockCopy(data, index, ВП, 0, 2);
            index += 2;

            byte[] ВСП = new byte[2];
            Buffer.BlockCopy(data, index, ВСП, 0, 2);
            index += 2;

            index += 4;
            index += 4;

            index += 1;
            // The last read ends at offset 57, so shorter frames make Buffer.BlockCopy throw
            // ArgumentException.
            byte[] Размер = new byte[4];
            Buffer.BlockCopy(data, index, Размер, 0, 4);
            index += 4;
            byte[] Свободно = new byte[4];
            Buffer.BlockCopy(data, index, Свободно, 0, 4);
            index += 4;
            var s = BitConverter.ToInt32(Num, 0);
        }
        
        }
}
