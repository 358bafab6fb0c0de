/*
 * Pairs IsErrorPacket with GetErrorCode, which returns a string; IErrorDescriptionInAnyPacket
 * declares the same IsErrorPacket, so a class implementing both shares one method unless it
 * implements one explicitly.
 */
namespace FiscalPlugin.PacketInfo
{
    public interface IErrorCodeInAnyPacket
    {
        bool IsErrorPacket();

        string GetErrorCode();
    }
}
