/*
 * Holds the one-byte sequence number stamped into Exellio packets; it starts at 33 and cycles from
 * 33 through 255.
 */
using FiscalPlugin.HandlersProperties;

namespace FiscalPlugin.Fiscals.Exellio
{
    public class ExellioPacketSequencer : IPacketSequencer
    {
        private byte _sequence = 33;

        public byte Sequence
        {
            get => _sequence;
            set => _sequence = value;
        }

        /// <summary>
        /// At 255 the value is reset to 32 before one is added, so 254 becomes 255 and 255 becomes
        /// 33.
        /// </summary>
        public void Increment()
        {
            if (Sequence == 0xFF)
                Sequence = 32;
            Sequence += 1;
        }

        public bool OrderIsCorrect(byte order)
        {
            if (order == Sequence)
                return true;

            return false;
        }

        /// <summary>
        /// Compares data[2] with the current value; an array shorter than three bytes throws
        /// IndexOutOfRangeException.
        /// </summary>
        public bool OrderIsCorrect(byte[] data)
        {
            if (data[2] == Sequence)
                return true;

            return false;
        }
    }
}
