/*
 * Holds one Mini frame: identifier byte, 2-byte size, 2-byte command, payload and 2-byte CRC. The
 * parameterless constructor starts a request that MiniCommandCreator fills through commmand and
 * data. GetBytes computes size and CRC when it serializes. The byte-array constructor splits a
 * received frame into the same fields.
 */
using FiscalPlugin.PacketInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FiscalPlugin.Fiscals.Mini
{
    public class MiniSimplePacket : ISimplePacket
    {
        private PacketIdentifier packetIdentifier;
        private byte[] size;

        public byte[] commmand;
        public List<byte> data = new List<byte>();

        byte[] hashSum;

        private byte[] Size
        {
            // Size covers the command and payload only: a 2-byte command with 3 data bytes gives
            // 5.
            get => BitConverter.GetBytes(Convert.ToUInt16(commmand.Length + data.Count()));
        }

        /// <summary>
        /// Конструктор парсинга пакета.
        /// </summary>
        public MiniSimplePacket(byte[] cmd)
        {
            packetIdentifier = (PacketIdentifier)cmd[0];
            commmand = new byte[] { cmd[3], cmd[4] };
            size = new byte[] { cmd[1], cmd[2] };
            // A 10-byte frame must declare size 5, which leaves 3 payload bytes between offset 5
            // and the CRC.
            if (BitConverter.ToUInt16(size, 0) != cmd.Length - 5)
                throw new ArgumentException("Bad length");
            byte[] temp = new byte[cmd.Length - 7];
            Buffer.BlockCopy(cmd, 5, temp, 0, cmd.Length - 7);
            data.AddRange(temp);
            hashSum = new byte[] { cmd[cmd.Length - 2], cmd[cmd.Length - 1] };
        }

        public MiniSimplePacket()
        {
            packetIdentifier = PacketIdentifier.REQ;
            data = new List<byte>();
        }

        public override byte[] GetBytes()
        {
            var dataBytes = new List<byte>();
            dataBytes.Add((byte)packetIdentifier);
            dataBytes.AddRange(Size);
            dataBytes.AddRange(commmand);
            dataBytes.AddRange(data);
            // The CRC covers identifier, size, command and payload.
            dataBytes.AddRange(MiniCommandCreator.hashCalculator.ComputeChecksumBytes(dataBytes.ToArray()));
            return dataBytes.ToArray();
        }

        public override T ReadStruct<T>(int commandNumber, int size)
        {
            throw new NotSupportedException();
        }
    }
}
