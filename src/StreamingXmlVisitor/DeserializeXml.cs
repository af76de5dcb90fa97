/*
 * Hands out cached IXmlVisitor instances that turn the current XML element into an object of a
 * requested type. Element builds one visitor per pair of type and element name: enums are parsed
 * from the element text, and other types go through an XmlSerializer. When the type's XmlRoot does
 * not match the element name, a sealed subclass carrying an XmlRoot with that name is emitted into
 * a dynamic assembly, so XmlSerializer accepts the element and still yields an instance of the
 * requested type. The dynamic assembly, module and type counter are shared static state, touched
 * only inside the lock in Element.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace EPiServer.Integration.StreamingXmlVisitor
{
    public static class DeserializeXml
    {
        private static readonly object _lock = new object();
        /// <summary>
        /// Empty argument list for the SerializableAttribute constructor; the fallback array is
        /// used if the empty sequence is not itself an array.
        /// </summary>
        private static readonly object[] _noArgs = Enumerable.Empty<object>() as object[] ?? new object[0];
        /// <summary>
        /// Built visitors, one per pair of requested type and element name; entries are only added,
        /// never removed, so each visitor and its XmlSerializer live as long as the process.
        /// </summary>
        private static readonly ConcurrentDictionary<DeserializerKey, IXmlVisitor> _visitors = new ConcurrentDictionary<DeserializerKey, IXmlVisitor>();
        /// <summary>
        /// Dynamic assembly state, created with the first generated type and shared by all later
        /// ones; it is only read or written while the lock in Element is held.
        /// </summary>
        private static string _namespace = null;
        private static AssemblyBuilder _assemblyBuilder = null;
        private static ModuleBuilder _moduleBuilder = null;
        private static int _typeIndex = 0;

        public static IXmlVisitor Element(string elementName, Type generatedType)
        {
            DeserializerKey key = new DeserializerKey(generatedType, elementName);
            IXmlVisitor visitor;
            // The first lookup runs without the lock, which the concurrent dictionary allows; the
            // lookup is repeated inside the lock so that two threads asking for the same key add
            // only one visitor.
            if (!_visitors.TryGetValue(key, out visitor))
            {
                lock (_lock)
                {
                    if (!_visitors.TryGetValue(key, out visitor))
                    {
                        // Enums are read from the element's text instead of going through
                        // XmlSerializer.
                        if (generatedType.BaseType == typeof(Enum))
                        {
                            visitor = new DeserializeXmlEnum(generatedType);
                        }
                        else
                        {
                            XmlRootAttribute xmlRootAttribute = (XmlRootAttribute)generatedType
                                .GetCustomAttributes(typeof(XmlRootAttribute), false)
                                .SingleOrDefault();
                            Type sourceType;
                            if (NeedsGeneratedType(elementName, xmlRootAttribute, generatedType))
                            {
                                sourceType = CreateDeserializableFragmentType(elementName, generatedType);
                            }
                            else
                            {
                                sourceType = generatedType;
                            }
                            visitor = new DeserializeXmlObject(sourceType);
                        }
                        _visitors[key] = visitor;
                    }
                }
            }
            return visitor;
        }

        /// <summary>
        /// A missing XmlRoot needs a generated type, and an XmlRoot with no element name does when
        /// the type name, which XmlSerializer then expects, differs from the element name.
        /// </summary>
        private static bool NeedsGeneratedType(string elementName, XmlRootAttribute xmlRootAttribute, Type generatedType)
        {
            if (xmlRootAttribute == null)
                return true;
            if (string.IsNullOrEmpty(xmlRootAttribute.ElementName))
                return !string.Equals(generatedType.Name, elementName, StringComparison.Ordinal);
            // For example, a type marked XmlRoot("order") asked for as "order" is used directly,
            // but asked for as "item" or "Order" gets a generated subclass, since the comparison
            // is ordinal and case-sensitive.
            return !string.Equals(xmlRootAttribute.ElementName, elementName, StringComparison.Ordinal);
        }

        private static Type CreateDeserializableFragmentType(string elementName, Type generatedType)
        {
            // Only a type that is neither abstract nor sealed can be subclassed here; any other is
            // rejected with an ArgumentException before the dynamic assembly is touched.
            TypeAttributes attributes = generatedType.Attributes & (TypeAttributes.Abstract | TypeAttributes.Sealed);
            if (attributes != 0)
            {
                TypeAttributes error;
                if ((attributes & TypeAttributes.Abstract) == TypeAttributes.Abstract)
                    error = TypeAttributes.Abstract;
                else if ((attributes & TypeAttributes.Sealed) == 0)
                    error = TypeAttributes.Sealed;
                else error = attributes;
                string errorString = string.Format("Cannot generate a deserializable type inheriting a {0} type.", error);
                throw new ArgumentException(errorString, "generatedType");
            }

            // The assembly and module are created on first use; AssemblyBuilderAccess.Run keeps
            // them in memory only, with no saving to disk.
            if (_assemblyBuilder == null)
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name + ".Dynamic";
                _namespace = typeof(DeserializeXml).Namespace + ".Dynamic";
                _assemblyBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(assemblyName), AssemblyBuilderAccess.Run);
                _moduleBuilder = _assemblyBuilder.DefineDynamicModule("dynamic");
                _typeIndex = 0;
            }

            // Names run T0, T1 and so on under the dynamic namespace; the counter only grows, so
            // two element names for the same type yield two distinct generated types.
            string typeName = _namespace + ".T" + (_typeIndex++).ToString(CultureInfo.InvariantCulture);
            // The generated type is public, sealed and derives from the requested type, so the
            // serializer's result can be used as the requested type while its XmlRoot names the
            // element actually in the stream.
            TypeBuilder typeBuilder = _moduleBuilder.DefineType(typeName, TypeAttributes.Public | TypeAttributes.Sealed, generatedType);
            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(typeof(SerializableAttribute).GetConstructor(Type.EmptyTypes), _noArgs));
            ConstructorInfo constructor = typeof(XmlRootAttribute).GetConstructor(new[] { typeof(string) });
            // XmlRoot(elementName) is what lets XmlSerializer accept the element under its real
            // name.
            typeBuilder.SetCustomAttribute(new CustomAttributeBuilder(constructor, new object[] { elementName }));

            return typeBuilder.CreateType();
        }

        /// <summary>
        /// Turns an element's text content into a value of the enum type; Enum.Parse matches names
        /// case-sensitively, also accepts numeric text, and throws ArgumentException for any other
        /// string.
        /// </summary>
        private class DeserializeXmlEnum : IXmlVisitor
        {
            private readonly Type _enumType;

            public DeserializeXmlEnum(Type enumType)
            {
                _enumType = enumType;
            }

            public object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                string enumString = reader.ReadElementContentAsString();
                return Enum.Parse(_enumType, enumString);
            }

            public async Task<object> VisitAsync(XmlReader reader, IXmlVisitorContext context)
            {
                string enumString = await reader.ReadElementContentAsStringAsync();
                return Enum.Parse(_enumType, enumString);
            }
        }

        /// <summary>
        /// Builds its XmlSerializer once per visitor, so the cost of creating one is paid once per
        /// cached key; Deserialize reads the element at the reader's current position.
        /// </summary>
        private class DeserializeXmlObject : NonAsyncXmlVisitor
        {
            private readonly XmlSerializer _serializer;

            internal DeserializeXmlObject(Type deserializedType)
            {
                _serializer = new XmlSerializer(deserializedType);
            }

            public override object Visit(XmlReader reader, IXmlVisitorContext context)
            {
                return _serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Equality compares the type by identity and the element name ordinally, so names that
        /// differ only in case get separate visitors.
        /// </summary>
        private class DeserializerKey : IEquatable<DeserializerKey>
        {
            public Type ResultType { get; private set; }

            public string ElementName { get; private set; }

            public DeserializerKey(Type resultType, string elementName)
            {
                ResultType = resultType;
                ElementName = elementName;
            }

            public bool Equals(DeserializerKey other)
            {
                return other != null
                    && other.ResultType == ResultType
                    && string.Equals(other.ElementName, ElementName, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return Equals(obj as DeserializerKey);
            }

            public override int GetHashCode()
            {
                return ResultType.GetHashCode() + 31 * ElementName.GetHashCode();
            }
        }
    }
}
