/*
 * Describes a named content property and the .NET type of its values. Besides plain and copy
 * construction, it can be built from a generated media-type schema property. Its XSD type enum is
 * then mapped to bool, int, long, Guid or string. Any other enum value throws, so this mapping
 * must change whenever the generated enum gains members.
 */
using System;
using EPiServer.Integration.Schemas.Generated_v1;

namespace EPiServer.Integration.Models
{
    internal class ContentProperty
    {
        public virtual string Name { get; set; }

        public virtual Type Type { get; set; }
        public ContentProperty()
        {

        }

        /// <summary>
        /// Copies the name and the same Type reference from the source.
        /// </summary>
        public ContentProperty(ContentProperty source)
        {
            SetAllProperties(source.Name, source.Type);
        }

        public ContentProperty(string name, Type type)
        {
            SetAllProperties(name, type);
        }

        internal ContentProperty(MediaTypeContentProperty source)
        {
            SetAllProperties(source.Name, XsdTypeToType(source.Type));
        }

        private void SetAllProperties(string name, Type type)
        {
            this.Name = name;
            this.Type = type;
        }

        private static Type XsdTypeToType(MediaTypeContentPropertyType xsdType)
        {
            switch (xsdType)
            {
                case MediaTypeContentPropertyType.Bool:
                    return typeof(bool);
                case MediaTypeContentPropertyType.Int:
                    return typeof(int);
                case MediaTypeContentPropertyType.Long:
                    return typeof(long);
                case MediaTypeContentPropertyType.Guid:
                    return typeof(Guid);
                case MediaTypeContentPropertyType.String:
                    return typeof(string);
                // Reached only for enum members not listed above; the message names both this
                // class and the generated enum type.
                default:
                    string errorMessage = string.Format("Class {0} isconsistent with generated type {1}.", typeof(ContentProperty).FullName,
                                                         typeof(MediaTypeContentPropertyType).FullName);
                    throw new Exception(errorMessage);
            }
        }
    }
}
