/*
 * Builds a 256-entry lookup table for a reflected CRC-16 whose polynomial is the numeric value of
 * the Crc16Mode given. It then folds bytes through the table, starting from zero with no final
 * XOR. The result is returned as a number or as two bytes, and two such byte pairs can be
 * compared.
 */
using System;
using FiscalPlugin.Fiscals.Mini;
namespace FiscalPlugin.Fiscals
{
    public class Crc16
    {
        private readonly ushort[] table = new ushort[256];

        public Crc16(Crc16Mode mode)
        {
            var polynomial = (ushort)mode;
            ushort value;
            ushort temp;
            for (ushort i = 0; i < table.Length; ++i) //full CRC table
            {
                value = 0;
                temp = i;
                for (byte j = 0; j < 8; ++j)
                {
                    // Shifting right and testing the low bit builds the table for the bit-reversed
                    // polynomial, so bytes are processed least significant bit first; entry 0 is
                    // always 0.
                    if (((value ^ temp) & 0x0001) != 0)
                    {
                        value = (ushort)((value >> 1) ^ polynomial);
                    }
                    else
                    {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                table[i] = value;
            }
        }

        public ushort ComputeChecksum(params byte[] bytes) //create CRC
        {
            ushort crc = 0;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte index = (byte)(crc ^ bytes[i]);
                crc = (ushort)((crc >> 8) ^ table[index]);
            }
            return crc;
        }

        public byte[] ComputeChecksumBytes(params byte[] bytes)
        {
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }

        public bool CrcIsEqual(byte[] calcCRCanswer, byte[] crcAnswer) //сравнение CRC с фискала
        {
            // Only the first two bytes of each array are compared, so an array shorter than two
            // throws.
            return calcCRCanswer[0] == crcAnswer[0] && calcCRCanswer[1] == crcAnswer[1];
        }
    }
}
