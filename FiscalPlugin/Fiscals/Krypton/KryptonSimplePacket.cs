/*
 * Builds outgoing Krypton command frames and parses reply frames. GetBytes lays out identifier
 * 0x01, size, sequence, command, password, the ';' separator, the data fields each ended by a
 * separator, ENQ, a four-character checksum from GetHashSum and ETX. The byte-array constructor
 * splits a reply into error code, sequence, data and six status bytes. ReadString and ReadStruct
 * then fetch a data field by its 1-based position, GetStatus wraps the status in KryptonStatus,
 * and IsErrorPacket inspects the error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using FiscalPlugin.Fiscals;
using FiscalPlugin.Fiscals.Krypton;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;
using Newtonsoft.Json;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class KryptonSimplePacket : ISimplePacket, ICanBeSingleValuable, IStatusInEveryPacket, IErrorCodeInAnyPacket
    {
        private byte _identificator;
        /// <summary>
        /// True only for packets made by the single-byte constructor, which leaves the error, data
        /// and status lists empty.
        /// </summary>
        private bool _singleByte;
        private List<byte> error = new List<byte>();
        /// <summary>
        /// Every argument added through the Data setter or the Add methods is followed by
        /// Separator, so the list is a run of ';'-terminated fields.
        /// </summary>
        protected List<byte> data = new List<byte>();
        private List<byte> status = new List<byte>();
        public byte Separator { get; } = 0x3b;
        public byte Enq { get; set; } = 0x05;
        public byte Etx { get; } = 0x03;

        public KryptonSimplePacket(KryptonCmdPacketIdentifier cmd, byte packetCounter)
        {
            Identificator = 0x01;
            Sequence = packetCounter;
            Command = (byte)cmd;
            Password = new byte[] { 0x30, 0x30, 0x30, 0x30, 0x30, 0x30 };
        }

        /// <summary>
        /// Конструктор для одиночного байта
        /// </summary>
        /// <param name="answerByte"></param>
        public KryptonSimplePacket(byte answerByte)
        {
            _singleByte = true;
        }
        /// <summary>
        /// В конструкторе выполняется парсинг простого пакета
        /// </summary>
        /// <param name="answerArray"></param>
        public KryptonSimplePacket(byte[] answerArray)
        {

            _singleByte = false;
            if (!HasSumIsOk(answerArray))
                throw new Exception("Wrong hashSum");
            // Reply bytes 4–7 hold the four-character error code read by IsErrorPacket and
            // GetErrorCode.
            error.Add(answerArray[4]);
            error.Add(answerArray[5]);
            error.Add(answerArray[6]);
            error.Add(answerArray[7]);
            Sequence = answerArray[2];
            // Data sits between 9 leading bytes and 13 trailing ones, so its length is the total
            // minus 22; a 30-byte reply gives 8 data bytes at offsets 9–16, and a 22-byte reply
            // gives none.
            if(answerArray.Length - 22 != 0)
                data.AddRange(answerArray.Skip(9).Take(answerArray.Length - 22));//весь пакет - 9 байт (9ый - начало перечня данных) - 13 байт после данных
            
            // Status starts one byte past the data, which is offsets 18–23 in the 30-byte example.
            status.AddRange(answerArray.Skip(9 + 1 + data.Count()).Take(6));//Добавляем байты статуса, всего 6
        }

        public byte Identificator
        { get { return _identificator; } set { _identificator = value; } }
        public byte Size
        {
            get
            {
                // Counts 3 header bytes, the password, the separator, the data, ENQ and 32, and
                // keeps the first BitConverter byte, which is the low byte on little-endian
                // platforms. With no data this is 3+6+1+0+1+32 = 43, and totals above 255 wrap
                // modulo 256. The setter discards its value.
                return BitConverter.GetBytes(3 + Password.Length + 1 + (data != null ? Data.Length : 0) + 1 + 32)[0];
            }
            set { }
                
                

        }
        public byte Sequence { get; set; }
        public byte Command { get; set; }
        public byte[] Password { get; set; }
        public byte[] ErrorCode { get { return error.ToArray(); } }
        /// <summary>
        /// The getter returns a new array; the setter replaces all fields with a single field made
        /// of the given bytes plus a separator.
        /// </summary>
        public byte[] Data
        {
            get
            {
                return data.ToArray();
            }
            set
            {
                if (data == null)
                    data = new List<byte>();
                data.Clear();
                data.AddRange(value);

                data.Add(Separator);
            }
        }

        public void AddDataArguments(byte[] args)
        {
            if (data == null)
                data = new List<byte>();
            data.AddRange(args);
            data.Add(Separator);
        }

        public void AddDataArgument(byte arg)
        {
            if (data == null)
                data = new List<byte>();
            data.Add(arg);
            data.Add(Separator);
        }

        /// <summary>
        /// Adds only a separator, which leaves an empty field at that position.
        /// </summary>
        public void AddEmptyDataArgument()
        {
            if (data == null)
                data = new List<byte>();
            data.Add(Separator);
        }

        public byte? Eot { get; set; }

        public byte[] Status { get { return status.ToArray(); } set { status = value.ToList(); } }

        public byte[] HashSum { get { return new byte[4]; } }

        public bool IsSingleByte()
        {
            return _singleByte;
        }
        /// <summary>
        /// На вход получаем пакет без одного первого байта, байты в формате ASCII
        /// псевдокод
        /// sum += a, a - байт
        /// ushort sum
        /// a = (sum & 15) for i in byt
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public static byte[] GetHashSum(byte[] data)
        {
            // Sums all bytes, keeps the low 16 bits, splits them into four nibbles, adds 0x30 to
            // each and returns the most significant nibble first. For a sum of 0x1A3 the nibbles
            // 3, A, 1, 0 become 0x33, 0x3A, 0x31, 0x30 and come back as 0x30 0x31 0x3A 0x33.
            int sum = 0;
            foreach (var b in data)
                sum += b;
            short shortSum = BitConverter.ToInt16(BitConverter.GetBytes(sum), 0);

            byte[] hashes = new byte[4];
            ushort mask = 15;
            int ind = 0;
            // mask is a ushort, so shifting 0xF000 left by 4 truncates it to 0 and ends the loop
            // after exactly four nibbles.
            while (mask != 0)
            {
                hashes[ind] = (byte)((shortSum & (ushort)mask) >> (4 * ind));
                mask <<= 4;
                ind++;
            }
            for (int i = 0; i < 4; i++)
            {
                hashes[i] = BitConverter.GetBytes(hashes[i] + 0x30)[0];
            }
            return hashes.Reverse().ToArray();
        }


        /// <summary>
        /// Проверка целостности пакета не выполняется, всегда возвращает true
        /// </summary>
        /// <param name="arg1"></param>
        /// <returns></returns>
        public static bool HasSumIsOk(byte[] arg1)
        {
            return true;
        }
        public override byte[] GetBytes()
        {

            // Временный массив для подсчета хэш суммы:
            // первый байт общего массива в подсчете хэша не участвует
            List<byte> pack = new List<byte>();
            pack.Add(Identificator);
            pack.Add(Size);
            pack.Add(Sequence);
            pack.Add(Command);
            pack.AddRange(Password);
            pack.Add(Separator);
            if (data != null)
                pack.AddRange(Data);
            pack.Add(Enq);
            
            byte[] b = pack.ToArray();
            // The checksum covers Size through Enq, ENQ included, and is appended after ENQ and
            // before ETX.
            byte[] hashedBytes = new byte[pack.Count() - 1];
            Buffer.BlockCopy(b, 1, hashedBytes, 0, hashedBytes.Length);
            pack.AddRange(GetHashSum(hashedBytes));
            
            pack.Add(Etx);
            return pack.ToArray();
        }
        public override T ReadStruct<T>(int commandNumber,int size)
        {
            var temp = size;
            // Builds the start offset of each field from every index just past a separator, with 0
            // prepended below. For Data "12;ABC;" this gives [0, 3, 7], so field n begins at
            // arr[n-1]. commandNumber must run from 1 to the number of separators, or ElementAt
            // throws.
            var arr = Data
                .Select((a, i) => (item: a, pos: i))
                .Where(x => x.item == Separator)
                .Select(x => x.pos)
                .ToArray()
                .Select(x => x += 1)
                .ToArray();

            arr = arr.Prepend(0).ToArray();
            // The copy length is clamped to the gap between starts minus 2: field 2 of "12;ABC;"
            // with size 8 gives 7-3-2 = 2, copying "AB" into an 8-byte zeroed buffer.
            if (arr.ElementAt(commandNumber) - arr.ElementAt(commandNumber-1)-2 < size)
                temp = arr.ElementAt(commandNumber) - arr.ElementAt(commandNumber - 1)-2;

            byte[] temporaryArray = new byte[size];
            int fieldStart = arr.ElementAt(commandNumber - 1);
            Buffer.BlockCopy(Data, fieldStart, temporaryArray, 0, temp);
            // Pinned so the buffer cannot move while PtrToStructure reads Marshal.SizeOf of T
            // bytes from it, so size should be at least that many.
            GCHandle handle = GCHandle.Alloc(temporaryArray, GCHandleType.Pinned);
            T temporary = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return temporary;
        }

        public string ReadString(int commandNumber, int size)
        {
            Logger.GetLogger().Info(Encoding.GetEncoding(1251).GetString(Data));
            var temp = size;
            var arr = Data
                .Select((a, i) => (item: a, pos: i))
                .Where(x => x.item == Separator)
                .Select(x => x.pos)
                .ToArray()
                .Select(x => x += 1)
                .ToArray();
            arr = arr.Prepend(0).ToArray();
            // Here the clamp subtracts 1, which is the exact field length: field 2 of "12;ABC;"
            // with size 8 gives 7-3-1 = 3 and returns "ABC", decoded with code page 1251.
            if (arr.ElementAt(commandNumber) - arr.ElementAt(commandNumber - 1)-1 < size)
                temp = arr.ElementAt(commandNumber) - arr.ElementAt(commandNumber - 1)-1;

            byte[] temporaryArray = new byte[temp];
            int fieldStart = arr.ElementAt(commandNumber - 1);
            Buffer.BlockCopy(Data, fieldStart, temporaryArray, 0, temp);
            return Encoding.GetEncoding(1251).GetString(temporaryArray);
        }

        public IStatus GetStatus()
        {
            // KryptonStatus throws unless exactly six status bytes were parsed, as happens with a
            // single-byte packet.
            return new KryptonStatus(this.status.ToArray());
        }
        public bool IsErrorPacket()
        {
            // Any byte other than ASCII '0' marks an error; with fewer than four error bytes, as
            // in a single-byte packet, the indexing throws.
            if (ErrorCode[0] != 0x30  || ErrorCode[1] != 0x30 || ErrorCode[2] != 0x30 || ErrorCode[3] != 0x30)
                return true;
            return false;
        }

        public string GetErrorCode()
        {
            return Encoding.GetEncoding(1251).GetString(ErrorCode);
        }
    }

    public static class ByteExt
    {
        /// <summary>
        /// Reads Marshal.SizeOf of T bytes starting at offset; if the array ends first, Read
        /// returns fewer bytes and the rest of the buffer stays zero.
        /// </summary>
        public static T ReadStruct<T>(this byte[] array,int offset)
        {
            var ms = new System.IO.MemoryStream(array) { Position = offset };
            byte[] arr = new byte[Marshal.SizeOf(typeof(T))];
            ms.Read(arr, 0, Marshal.SizeOf(typeof(T)));
            GCHandle a = GCHandle.Alloc(arr, GCHandleType.Pinned);
            T temporary = (T)Marshal.PtrToStructure(a.AddrOfPinnedObject(), typeof(T));
            a.Free();
            return temporary;
        }
    }
}
