/*
 * Attaches one human-readable error description to a class or field, with at most one per target.
 */
using System;

namespace FiscalPlugin.PacketAttributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field, AllowMultiple = false)]
    public class ErrorDescriptionAttribute : Attribute
    {
        public string Description { get; set; }

        public ErrorDescriptionAttribute(string description)
        {
            this.Description = description;
        }
    }
}
