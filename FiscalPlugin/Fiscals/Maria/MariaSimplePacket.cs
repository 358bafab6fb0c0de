/*
 * Represents one command frame sent to or received from the device: an identifier byte, the
 * command name as code page 866 text, optional data bytes, a size byte and the 0xFE end byte. The
 * list constructor parses a received frame by dropping the two CRC bytes that follow 0xFE when the
 * next byte is not 0xFD. It then finds the command name by trying lengths until one parses as a
 * MariaCmdPacketIdentifier. The bytes between the name and the size byte become Data. GetBytes
 * builds the outgoing frame in the same layout, without a CRC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FiscalPlugin.Fiscals.Mini;
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.Fiscals.Maria
{
    public class MariaSimplePacket : ISimplePacket
    {
        public byte End { get; set; } = 0xFE;

        public MariaCmdPacketIdentifier Command;
        /// <summary>
        /// Defaults to 253 (0xFD), the byte that starts a frame.
        /// </summary>
        private byte _identificator = 253;
        protected List<byte> data = new List<byte>();
        public MariaSimplePacket(MariaCmdPacketIdentifier cmdType)
        {
            Command = cmdType;

        }
        public MariaSimplePacket(byte[] data)
            : this(data.ToList(), false)
        {
        }
        /// <summary>
        /// The CRC bytes are removed from the list passed in, so callers hand over a copy. A frame
        /// without 0xFE gives end = -1.
        /// </summary>
        public MariaSimplePacket(List<byte> data, bool crc = false)
        {
            _identificator = data[0];
            int end = data.IndexOf(0xFE);
            if(data.Count() > end + 1 && data[end + 1] != 0xFD)
            {
                Logger.GetLogger().Info("Packet with crc");
                data.RemoveRange(end + 1, 2);
            }
            bool successfulParsing = false;
            int count = 4;
            const int maxCommandLength = 15;  // Максимальна довжина команди

            // The end position gives the first guess for the name length: end 5 gives 3, 6 gives
            // 4, 7 gives 5, and anything else gives 4. For example, FD R E A D Y size FE has end
            // 7, so the name READY is tried at length 5.
            if(end == 5)
            {
                count = 3;
            }
            else if (end == 6)
            {
                count = 4;
            }
            else if(end == 7)
            {
                count = 5;
            }
            // The length grows by one until the name parses, reaches 15, or reaches end. Failure
            // throws.
            while (!successfulParsing && count <= maxCommandLength && count < end)
            {
                byte[] identificator = data.GetRange(1, count).ToArray();
                successfulParsing = Enum.TryParse<MariaCmdPacketIdentifier>(Encoding.GetEncoding(866).GetString(identificator), out Command);
                if (!successfulParsing)
                    count++;
            }
            if (!successfulParsing)
            {
                Logger.GetLogger().Error("Packet parse error");
                throw new Exception("Невідомий пакет");
            }
            // Data is the bytes from after the name up to the size byte. In the READY example, 1 +
            // 5 equals end - 1, so there is no data. With end 10 and a name of 5, three data bytes
            // are taken starting at index 6.
            if(1 + count != end - 1)
                Data = data.GetRange(1 + count, end - count - 2).ToArray();

        }





        public byte Identificator
        {
            get { return _identificator; }
            set { _identificator = value; }
        }

        /// <summary>
        /// The getter returns a copy, so changing the returned array does not change the packet.
        /// </summary>
        public byte[] Data
        {
            get { return data.ToArray(); }
            set
            {
                if (data == null) data = new List<byte>();
                data.Clear();
                data.AddRange(value);
            }
        }
        public byte Size
        {
            get
            {
                // One plus the name length plus the data length, truncated to the low byte. READY
                // without data gives 6. An enum value of 0 counts no name characters.
                return BitConverter.GetBytes(1 + ((int)Command != 0 ? Command.ToString().Length : 0) + (data != null ? Data.Length : 0))[0];
            }
            set { }
        }
        public byte[] HashSum
        {
            // Always two zero bytes.
            get { return new byte[2]; }
        }
        /// <summary>
        /// Uses the checksum calculator held by MiniCommandCreator.
        /// </summary>
        public static byte[] GetHashSum(byte[] data)
        {
            return MiniCommandCreator.hashCalculator.ComputeChecksumBytes(data.ToArray());
        }
        /// <summary>
        /// Identifier, name, data, size, end; no checksum is appended.
        /// </summary>
        public override byte[] GetBytes()
        {
            List<byte> res = new List<byte>();
            res.Add(Identificator);
            res.AddRange(Encoding.GetEncoding(866).GetBytes(Command.ToString()));
            if (data != null)
                res.AddRange(Data);
            res.Add(Size);
            res.Add(End);
            return res.ToArray();
        }

        public void AddDataArgument(byte arg)
        {
            if (data == null) data = new List<byte>();
            data.Add(arg);
        }
        public void AddDataArguments(byte[] args)
        {
            if (data == null) data = new List<byte>();
            data.AddRange(args);
        }

        public override T ReadStruct<T>(int commandNumber, int size)
        {
            throw new NotSupportedException();
        }
    }
}
