/*
 * Tracks the one-byte sequence number of Krypton packets and checks a reply's sequence against it,
 * given either as a single byte or at offset 2 of a raw frame.
 */
using FiscalPlugin.Fiscals;
using FiscalPlugin.Fiscals.Krypton;
using FiscalPlugin.HandlersProperties;
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.Fiscals.Krypton
{
    public class KryptonPacketSequencer : IPacketSequencer
    {
        private byte _sequence = 0x21;

        public byte Sequence
        {
            get
            {
                return _sequence;
            }
            set
            {
                _sequence = value;
            }
        }

        public void Increment()
        {
            // Wraps by setting 0x20 before the increment, so 0xFF is followed by 0x21 and the
            // value stays in 0x21–0xFF.
            if (Sequence == 0xFF)
                Sequence = 0x20;
            Sequence++;
        }
        /// <summary>
        /// Проверка последовательности
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        public bool OrderIsCorrect(byte order)
        {

            if (order == Sequence)
                return true;
            return false;
        }
        public bool OrderIsCorrect(byte[] data)
        {
            // Offset 2 is where KryptonSimplePacket reads the sequence from a reply; arrays
            // shorter than three bytes throw.
            if (data[2] == Sequence)
                return true;
            return false;
        }
    }
}
