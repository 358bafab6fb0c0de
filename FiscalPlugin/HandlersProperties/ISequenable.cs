/*
 * Lets an IPacketSequencer be handed to an implementer through SetSequencer after the implementer
 * is constructed.
 */
namespace FiscalPlugin.HandlersProperties
{
    internal interface ISequenable
    {
        void SetSequencer(IPacketSequencer sequencer);
    }
}
