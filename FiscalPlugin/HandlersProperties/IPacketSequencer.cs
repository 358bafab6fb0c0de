/*
 * Checks packet order either from a single order byte or from a whole byte array, and each
 * overload answers true or false.
 */
namespace FiscalPlugin.HandlersProperties
{
    public interface IPacketSequencer
    {
        bool OrderIsCorrect(byte order);
        bool OrderIsCorrect(byte[] data);
    }
}
