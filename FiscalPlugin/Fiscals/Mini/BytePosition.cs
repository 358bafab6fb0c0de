/*
 * Names offsets 0 to 4 in declaration order: ID is 0, SIZE1 1, SIZE2 2, CMD1 3 and CMD2 4.
 */
namespace FiscalPlugin.Fiscals.Mini
{
    public enum BytePosition
    {
        ID,
        SIZE1,
        SIZE2,
        CMD1,
        CMD2
    }
}
