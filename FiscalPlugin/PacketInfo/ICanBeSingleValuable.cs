/*
 * Declares IsSingleByte, a parameterless bool query that an implementer answers about itself.
 */
namespace FiscalPlugin.PacketInfo
{
    public interface ICanBeSingleValuable
    {
        bool IsSingleByte();
    }
}
