/*
 * Holds two 16-bit ushort constants that select a CRC-16 variant; 40961 is 0xA001 and 33800 is
 * 0x8408.
 */
namespace FiscalPlugin.Fiscals.Mini
{
    public enum Crc16Mode : ushort
    {
        Standard = 40961,
        CcittKermit = 33800
    }
}
