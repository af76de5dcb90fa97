using System;
using EPiServer.Integration.Schemas.Generated_v1;

namespace EPiServer.Integration.Models
{
    internal class PropertyValue
    {
        public string Name { get; set; }

        /// <summary>
        /// Holds a bool, int, long, string or Guid, depending on the schema choice the value came
        /// from.
        /// </summary>
        public object Value { get; set; }

        public PropertyValue()
        {

        }

        public PropertyValue(PropertyValue source)
        {
            this.Name = source.Name;
            this.Value = source.Value;
        }

        public PropertyValue(string name, object value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// The schema value is converted first, so an unknown choice type throws before Name is
        /// set.
        /// </summary>
        internal PropertyValue(Schemas.Generated_v1.PropertyValue source)
        {
            this.Value = XsdValueToValue(source.ItemElementName, source.Item);
            this.Name = source.Name;
        }
        
        /// <summary>
        /// Only Guid needs parsing because the schema carries it as text; the other types arrive
        /// already typed.
        /// </summary>
        private static object XsdValueToValue(ItemChoiceType1 type, object value)
        {
            switch (type)
            {
                case ItemChoiceType1.Bool:
                    //Boolean conversion is unnecessary - value is already bool in MediaPropertyValue.
                case ItemChoiceType1.Int:
                    //Integer conversion is unnecessary - value is already int in MediaPropertyValue.
                case ItemChoiceType1.Long:
                    //Integer conversion is unnecessary - value is already long in MediaPropertyValue.
                case ItemChoiceType1.String:
                    //Strict conversion is unnecessary - value is already string in MediaPropertyValue.
                    return value;
                case ItemChoiceType1.Guid:
                    // Throws if the string is not a valid Guid, which stops the whole media item.
                    return Guid.Parse((string)value);
                // Any choice not handled here means the generated schema gained a type this class
                // does not map.
                default:
                    string errorMessage = string.Format("Class {0} isconsistent with generated type {1}.", typeof(MediaBlob).FullName,
                                                         typeof(ItemChoiceType).FullName);
                    throw new Exception(errorMessage);
            }
        }
    }
}
