/*
 * Declares the abstract packet sender and a helper that maps raw bytes onto a marshalled
 * structure, plus a plain serial-number and version holder. The string and decimal extensions
 * format codes, sums and quantities as fixed-width digit strings for the device, and convert
 * two-decimal digit strings back.
 */
using FiscalPlugin.PacketInfo;
using System;
using System.Runtime.InteropServices;

namespace FiscalPlugin.Fiscals
{
    public abstract class IPacketHandler
    {
        public abstract ISimplePacket SendPacket(ISimplePacket cmd);

        public T ReadStruct<T>(byte[] array)
        {
            System.IO.MemoryStream ms = new System.IO.MemoryStream(array);
            // Only the first Marshal.SizeOf(T) bytes are copied, so a shorter array leaves the
            // rest of the buffer zero; the buffer is pinned just long enough for PtrToStructure to
            // copy it out.
            Byte[] buff = new Byte[System.Runtime.InteropServices.Marshal.SizeOf(typeof(T))];
            ms.Read(buff, 0, Marshal.SizeOf(typeof(T)));
            GCHandle gch = GCHandle.Alloc(buff, GCHandleType.Pinned);
            T str = (T)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(T));
            gch.Free();
            return str;
        }
    }

    public class FiscalVersion
    {
        public string SerialNumber { get; set; }
        public string Version { get; set; }
    }

    public static class MariaStringExtension
    {
        public static string ConvertCodeToHalfHexFormat(this string inputString)
        {
            if (Convert.ToInt16(inputString) > 15516)
            {
                throw new Exception("Код артикула для Марія 304 не може перевищувати значення 15516");
            }
            var result = inputString;
            if (result.Length < 4)
            {
                result = result.PadLeft(4, '0');
            }
            else if (result.Length == 5)
            {
                // Five-digit codes turn their first two digits into one hex digit: 15516 gives 15,
                // so F, then F516. Four-digit codes pass through unchanged and shorter ones are
                // zero-padded, so 42 becomes 0042.
                var part = result.Substring(0, 2);
                var hexPart = Convert.ToInt16(part).ToString("X");
                result = hexPart + result.Substring(2);
            }
            return result;
        }

        public static string DecimalToFixedLengthStringWithoutPoint(this decimal inputSum, int length = 10)
        {
            // Adding 0.00m forces at least two decimals, so 5 prints as 5.00 and loses its
            // separator in either culture, giving 0000000500; Math.Round uses banker's rounding.
            return Math.Round(inputSum + 0.00m, 2).ToString().Replace(".", "").Replace(",", "").PadLeft(length, '0');
        }

        public static string DecimalToFixedLengthStringWithoutPointForQuantity(this decimal inputSum, int length = 10)
        {
            return Math.Round(inputSum + 0.000m, 3).ToString().Replace(".", "").Replace(",", "").PadLeft(length, '0');
        }

        public static string DecimalToFixedLengthStringWithoutFraction(this decimal inputSum, int length = 10)
        {
            return Math.Round(inputSum).ToString().PadLeft(length, '0');
        }

        public static decimal StringWithoutPointToDecimal(this string inputSum)
        {
            return Convert.ToDecimal(inputSum) / 100.00m;
        }

        public static string ToEncoding866ukr(this string inputString)
        {
            if (String.IsNullOrEmpty(inputString) == true)
            {
                return inputString;
            }
            return inputString.Replace('і', 'i').Replace('І', 'I');
        }
    }
}
