/*
 * Classifies packets into five kinds; CriticalError comes first, so it is value 0 and the default
 * of an unset field.
 */
namespace FiscalPlugin.PacketAttributes
{
    public enum PacketType
    {
        CriticalError,
        OperationInProgress,
        Done,
        Ready,
        Info
    }
}
