/*
 * Declares a ParseError hook that takes one ISimplePacket and returns a bool;
 * IParseErrorFromWholePacket has the same signature, so one public method would satisfy both.
 */
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.HandlersProperties
{
    internal interface INeedAdditionalInfoForErrorParse
    {
        bool ParseError(ISimplePacket packet);
    }
}
