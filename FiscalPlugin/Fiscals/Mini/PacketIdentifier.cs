/*
 * Names single-byte control codes; the byte base type lets a received byte be cast straight to a
 * member, and a byte with no listed value still casts without error.
 */
namespace FiscalPlugin.Fiscals.Mini
{
    public enum PacketIdentifier : byte
    {
        REQ = 27,
        CAN = 24,
        NEXT = 12,
        REP = 5,
        ACK0 = 6,
        ACK1 = 22,
        ACK2 = 29,
        NAC0 = 21,
        NAC1 = 4
    }

}
