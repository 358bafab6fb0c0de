using System;

namespace FiscalPlugin.PacketAttributes
{
    /// <summary>
    /// Атрибут PacketType
    /// Применим к полю Class
    /// только один (AllowMultiple = false)
    /// </summary>
    [AttributeUsageAttribute(AttributeTargets.Field, AllowMultiple = false)]
    public class PacketTypeAttribute : Attribute
    {
        /// <summary>
        /// Settable after construction as well as through the constructor.
        /// </summary>
        public PacketType PacketType { get; set; }

        public PacketTypeAttribute(PacketType packetType)
        {
            PacketType = packetType;
        }
    }
}
