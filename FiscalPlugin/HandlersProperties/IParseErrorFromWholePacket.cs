/*
 * Declares a bool ParseError over one ISimplePacket, with the same shape as
 * INeedAdditionalInfoForErrorParse but as a separate internal type.
 */
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.HandlersProperties
{
    internal interface IParseErrorFromWholePacket
    {
        bool ParseError(ISimplePacket packet);
    }
}
