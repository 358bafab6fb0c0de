/*
 * Declares three attributes that only store a number: a raw byte length for a property, a total
 * raw length for a class, and a capacity for a list property. AllowMultiple defaults to false, so
 * each target takes at most one of each.
 */
using System;

namespace FiscalPlugin.PacketAttributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterRawLengthAttribute : Attribute
    {
        public int length;
        
        public ParameterRawLengthAttribute(int length)
        {
            this.length = length;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class FullRawClassLengthAttribute : Attribute
    {
        public int length { get; }
        
        public FullRawClassLengthAttribute(int length)
        {
            this.length = length;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ListRawParametersAttribute : Attribute
    {
        public int Capacity;

        public ListRawParametersAttribute(int capacity)
        {
            Capacity = capacity;
        }
    }
}
