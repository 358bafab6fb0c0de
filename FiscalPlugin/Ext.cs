using System;
using System.Collections;

namespace FiscalPlugin
{
    public static class DecimalExt
    {
        public static ulong ConverToULongWithoutPennies(this Decimal inp)
        {
            // The sign is dropped, so -12.34 and 12.34 give the same result.
            if (inp < 0)
            {
                inp = Math.Abs(inp);
            }

            // Result is in hundredths. Math.Round on decimal rounds halves to even: 12.345 gives
            // 1234.5, then 1234; 12.355 gives 1236.
            return Convert.ToUInt64(Math.Round(inp * 100));
        }
    }
    public static class Int32Ext
    {
        /// <summary>
        /// Low byte first. Throws if the value does not fit: 300 (0x12C) in one byte leaves 1 over.
        /// Negative values always throw, because the arithmetic shift leaves -1, not 0.
        /// </summary>
        public static byte[] IntToBytes(this int inp, int byte_count)
        {
            if (byte_count > 4)
            {
                throw new ArgumentOutOfRangeException("Вказано завелику кількість байт");
            }

            var result = new byte[byte_count];

            for (int i = 0; i < byte_count; i++)
            {
                result[i] = (byte)inp;
                inp = inp >> 8;
            }

            if (inp != 0x00)
            {
                throw new ArgumentOutOfRangeException("Усічення значення");
            }

            return result;
        }
    }
    public static class UInt64Ext
    {
        /// <summary>
        /// Same layout and overflow rule as IntToBytes, for up to 8 bytes.
        /// </summary>
        public static byte[] ULongToBytes(this UInt64 inp, int byte_count)
        {
            if (byte_count > 8)
            {
                throw new ArgumentOutOfRangeException("Вказано завелику кількість байт");
            }

            var result = new byte[byte_count];

            for (int i = 0; i < byte_count; i++)
            {
                result[i] = (byte)inp;
                inp = inp >> 8;
            }

            if (inp != 0x00)
            {
                throw new ArgumentOutOfRangeException("Усічення значення");
            }

            return result;
        }
    }
    public static class UInt32Ext
    {
        /// <summary>
        /// Same layout and overflow rule as IntToBytes, for unsigned values up to 4 bytes.
        /// </summary>
        public static byte[] UIntToBytes(this uint inp, int byte_count)
        {
            if (byte_count > 4)
            {
                throw new ArgumentOutOfRangeException("Вказано завелику кількість байт");
            }

            var result = new byte[byte_count];

            for (int i = 0; i < byte_count; i++)
            {
                result[i] = (byte)inp;
                inp = inp >> 8;
            }

            if (inp != 0x00)
            {
                throw new ArgumentOutOfRangeException("Усічення значення");
            }

            return result;
        }
    }
    public static class ByteExt
    {
        /// <summary>
        /// Повертає версію байту зі встановленим бітом
        /// </summary>
        /// <param name="self"></param>
        /// <param name="index"> Номер біту</param>
        /// <param name="value"> Одиниця чи нуль</param>
        /// <returns></returns>
        public static byte SetBit(this byte self, int index, bool value)
        {
            // Index 0 is the lowest bit. The byte is returned, not changed in place.
            byte bit = (byte)(1 << index);
            self = (byte)(value ? self | bit : self & ~bit);
            return self;
        }
        /// <summary>
        /// Встановлює біти байта потрібними значення. Увага! Використовується тільки 8 і більше бітів
        /// </summary>
        /// <param name="self"></param>
        /// <param name="start_index"> Номер біту з якого вставляєм (0-7)</param>
        /// <param name="value"> Масив бітів (ідексація з 0)</param>
        /// <returns></returns>
        public static byte SetBits(this byte self, int start_index, bool[] value)
        {
            // value[0] goes to bit start_index, and all bits must fit below bit 8. Start 5 allows
            // at most 3 bits.
            if (start_index > (8 - value.Length))
            {
                throw new ArgumentOutOfRangeException("Стартовий індекс більший довжини масиву");
            }

            for (int i = 0; i < value.Length; i++)
            {
                byte bit = (byte)(1 << (start_index + i));
                self = (byte)(value[i] ? self | bit : self & ~bit);
            }

            return self;
        }
        /// <summary>
        /// Встановлює біти для байта (8) цілим значенням в бітовому представлені
        /// </summary>
        /// <param name="self"></param>
        /// <param name="start_index">Стартовий номер біта для значення ОПТИМАЛЬНО СТАВИТИ 4</param>
        /// <param name="value">Ціле число, яке можна помістити в одну тетраду (ВСЕ ЩО ВИЩЕ ЧИСЛО 15 НЕ БУДЕ ВСТАВЛЕНО)
        /// Допускаються інші числа але вони не протестовані</param>
        /// <returns></returns>
        public static byte SetBits(this byte self, int start_index, int value)
        {
            // Only sets bits and never clears them. The lowest 8 - start_index bits of value go to
            // start_index..7. Example: start 4 and value 9 (1001) OR in 0x90.
            if (value > 254)
            {
                throw new ArgumentOutOfRangeException("Завелике значення");
            }

            BitArray bitArray = new BitArray(System.BitConverter.GetBytes(value));

            int proc_index = 0;

            while (start_index < 8)
            {
                if (bitArray[proc_index])
                {
                    byte bit = (byte)(1 << start_index);
                    self = (byte)(self | bit);
                }
                start_index++;
                proc_index++;
            }

            return self;
        }
        public static bool GetBit(this byte self, int index)
        {
            byte bit = (byte)(1 << index);
            return (self & bit) != 0;
        }
    }
}
