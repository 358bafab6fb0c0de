/*
 * Decodes fixed-width text answers into typed properties of derived classes. The constructor walks
 * the derived type's properties and, for each one, takes a slice of the raw string starting at
 * startIndex, then moves that cursor past it. The order in which reflection returns the properties
 * therefore fixes the field layout. List properties are filled with a fixed number of nested
 * pieces, each built from its own slice. All other properties go through SetAllProperties, which
 * converts the slice according to the property type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using FiscalPlugin.Fiscals.Maria;
using FiscalPlugin.PacketAttributes;

namespace FiscalPlugin.Fiscals.Maria.Answer {
    public abstract class MariaBaseDataPiece
    {
        /// <summary>
        /// The whole raw answer text; every field is a Substring of it.
        /// </summary>
        protected string rawDataString;

        /// <summary>
        /// Read cursor shared by the constructor and SetAllProperties; each consumed field advances
        /// it by its width.
        /// </summary>
        protected int startIndex = 0;

        public MariaBaseDataPiece() { }

        public MariaBaseDataPiece(string rawData)
        {
            rawDataString = rawData;
            // Adding, removing or reordering a property in a derived class shifts every field
            // after it.
            var properties = GetType().GetProperties();
            foreach (var prop in properties)
            {
                if (prop.PropertyType.IsGenericType && prop.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
                {
                    // GetCustomAttribute with the base Attribute type expects exactly one
                    // attribute on the property, and throws AmbiguousMatchException if there are
                    // several; here that attribute must be ListRawParameters.
                    int capacity = ((ListRawParametersAttribute)Attribute.GetCustomAttribute(prop, typeof(Attribute))).Capacity;

                    // The list is created with the capacity as its initial size hint, then filled
                    // with exactly that many elements.
                    var list = (System.Collections.IList)Activator.CreateInstance(prop.PropertyType, new object[] { capacity });
                    var type = list.AsQueryable().ElementType;

                    // Example: capacity 3, element length 20 and startIndex 10 consume characters
                    // 10 to 69 and leave startIndex at 70.
                    for (int i = 0; i < capacity; ++i)
                    {
                        int length = ((FullRawClassLengthAttribute)Attribute.GetCustomAttribute(type, typeof(FullRawClassLengthAttribute))).length;
                        // The element type needs a constructor taking one string. Substring throws
                        // ArgumentOutOfRangeException if the raw text ends before the slice does.
                        object arg = Activator.CreateInstance(type, rawDataString.Substring(startIndex, length));
                        list.Add(arg);
                        startIndex += length;
                    }
                    prop.SetValue(this, list);
                }
                else
                {
                    SetAllProperties(prop);
                }
            }
        }

        /// <summary>
        /// Converts one property from the slice at startIndex. Only properties whose single
        /// attribute is ParameterRawLength or FullRawClassLength are read, and only they advance
        /// the cursor.
        /// </summary>
        protected void SetAllProperties(System.Reflection.PropertyInfo prop)
        {
            var attr = Attribute.GetCustomAttribute(prop, typeof(Attribute)).GetType();
            if (attr == typeof(ParameterRawLengthAttribute) || attr == typeof(FullRawClassLengthAttribute))
            {
                ParameterRawLengthAttribute parameterLength = (ParameterRawLengthAttribute)Attribute.GetCustomAttribute(prop, typeof(ParameterRawLengthAttribute));
                var propType = prop.PropertyType;
                if (propType == typeof(string))
                {
                    prop.SetValue(this, rawDataString.Substring(startIndex, parameterLength.length));
                }
                else if (propType == typeof(decimal))
                {
                    // A decimal field is passed to
                    // MariaStringExtension.StringWithoutPointToDecimal, because the slice carries
                    // no decimal point.
                    prop.SetValue(this, MariaStringExtension.StringWithoutPointToDecimal(rawDataString.Substring(startIndex, parameterLength.length)));
                }
                else if (propType == typeof(int))
                {
                    // Convert.ToInt32 tolerates surrounding spaces but throws FormatException on
                    // any other non-digit text.
                    prop.SetValue(this, Convert.ToInt32(rawDataString.Substring(startIndex, parameterLength.length)));
                }
                else if (propType == typeof(byte))
                {
                    prop.SetValue(this, byte.Parse(rawDataString.Substring(startIndex, parameterLength.length)));
                }
                else if (propType == typeof(DateTime))
                {
                    DateTime d = new DateTime();

                    // The slice must be eight digits in year, month, day order. When parsing
                    // fails, d is DateTime.MinValue, which GetTaxes in the command handler uses to
                    // skip empty tax records.
                    DateTime.TryParseExact(rawDataString.Substring(startIndex, parameterLength.length), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
                    prop.SetValue(this, d);
                }
                else if (propType.GetInterface(nameof(MariaBaseDataPiece)) != null)
                {
                    FullRawClassLengthAttribute fullClassLength = (FullRawClassLengthAttribute)Attribute.GetCustomAttribute(prop, typeof(Attribute));
                    prop.SetValue(this, rawDataString.Substring(startIndex, fullClassLength.length));
                }

                else if (propType == typeof(bool))
                {
                    // bool.Parse accepts only the text True or False, ignoring case and
                    // surrounding spaces, and throws otherwise.
                    prop.SetValue(this, bool.Parse(rawDataString.Substring(startIndex, parameterLength.length)));
                }
                else if(propType == typeof(MariaArticleMode))
                {
                    // The slice is parsed as an integer and narrowed to byte before the enum cast,
                    // so "01" gives the member with value 1.
                    prop.SetValue(this, (MariaArticleMode)(byte)Convert.ToInt32(rawDataString.Substring(startIndex, parameterLength.length))); 
                }
                else
                {
                    // Any other property type is given the raw string, and SetValue throws
                    // ArgumentException if the property cannot hold a string.
                    prop.SetValue(this, rawDataString.Substring(startIndex, parameterLength.length));
                }
                // The cursor moves forward even for fields of the same width as their neighbours,
                // so the widths must sum to the consumed length.
                startIndex += parameterLength.length;
            }
        }
    }
}
