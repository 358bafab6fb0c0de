/*
 * Declares an empty generic class with no members, state or behaviour.
 */
namespace FiscalPlugin
{
    public class PacketBulder<T>
    {
    }
}
