/*
 * Declares a single parameterless LogBits call with no return value.
 */
namespace FiscalPlugin.PacketInfo
{
    public interface IStatus
    {
        void LogBits();
    }
}
