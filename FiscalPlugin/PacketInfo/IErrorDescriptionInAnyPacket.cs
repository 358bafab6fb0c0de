/*
 * Pairs IsErrorPacket with GetErrorDescription, which takes the ISimplePacket to describe and
 * returns its text.
 */
namespace FiscalPlugin.PacketInfo
{
    public interface IErrorDescriptionInAnyPacket
    {
        bool IsErrorPacket();

        string GetErrorDescription(ISimplePacket simplePacket);
    }
}
