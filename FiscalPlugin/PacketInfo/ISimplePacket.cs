/*
 * Base packet that serializes to bytes, reads structs from command data, and can request a
 * post-send delay.
 */
namespace FiscalPlugin.PacketInfo
{
    public abstract class ISimplePacket
    {
        public bool NeedDelayAfterPacket;
        public int DelayAfterPacket;
        public abstract byte[] GetBytes();
        public abstract T ReadStruct<T>(int commandNumber, int size);
    }
}
