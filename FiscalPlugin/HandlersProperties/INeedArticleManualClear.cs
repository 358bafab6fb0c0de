/*
 * Declares a parameterless call that returns one ISimplePacket for clearing articles.
 */
using FiscalPlugin.PacketInfo;

namespace FiscalPlugin.HandlersProperties
{
    internal interface INeedArticleManualClear
    {
        ISimplePacket ManualClearArticles();
    }
}
