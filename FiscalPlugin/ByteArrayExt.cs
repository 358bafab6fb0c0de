/*
 * Reads and writes single bits of a byte array in place, numbering bits least-significant first,
 * so bit index i lives in byte i/8 at position i%8. The setters change the array they are given
 * and return it, so calls can be chained; TrimBytesTo copies the first count bytes into a new
 * array.
 */
using System;

namespace FiscalPlugin
{
    public static class ByteArrayExt
    {
        /// <summary>
        /// Index 10 selects byte 1 with mask 0b100; true ORs the mask in, false ANDs with its
        /// complement, and the other seven bits stay as they were.
        /// </summary>
        public static byte[] SetBit(this byte[] self, int index, bool value)
        {
            var bi = index/8;
            var bip = index%8;

            var mask = (byte)(1<<bip);
            Console.WriteLine("Mask: "+Convert.ToString(mask,2));

            self[bi] = (byte)(value
                         ? self[bi] | mask
                         : self[bi] & ~mask);

            return self;
        }

        public static byte[] SetBits(this byte[] self, int start_index, int value)
        {
            var bytes_value = BitConverter.GetBytes(value);
            var value_index = 0;

            // The loop stops at absolute bit 32, the bit length of an int, so a start index of 4
            // writes value bits 0 to 27 into array bits 4 to 31.
            while(start_index < bytes_value.Length*8)
            {
                var bi = start_index/8;
                var bip = start_index%8;

                var mask = (byte)(1<<bip);
                Console.WriteLine("Mask: "+Convert.ToString(mask,2));

                self[bi] = (byte)(bytes_value.GetBit(value_index++)
                             ? self[bi] | mask
                             : self[bi] & ~mask);

                start_index++;
            }

            return self;
        }

        public static bool GetBit(this byte[] self, int index)
        {
            var bi = index/8;
            var bip = index%8;

            var mask = (byte)(1<<bip);

            return (self[bi] & mask)!=0;
        }

        public static byte[] TrimBytesTo(this byte[] self, int count)
        {
            byte[] b = new byte[count]; 
            // A count larger than the source length makes Buffer.BlockCopy throw
            // ArgumentException.
            Buffer.BlockCopy(self, 0, b, 0, count);

            return b;
        }


    }
}
