/*
 * Exposes GetStatus, which returns an IStatus on which LogBits can then be called.
 */
namespace FiscalPlugin.PacketInfo
{
    public interface IStatusInEveryPacket
    {
        IStatus GetStatus();
    }
}
