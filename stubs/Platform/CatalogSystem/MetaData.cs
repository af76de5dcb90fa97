// Stand-in for the host platform's meta data system: meta classes and fields from the seed, per-object values in memory.
namespace Mediachase.MetaDataPlus
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Mediachase.Commerce.Catalog;
    using Mediachase.MetaDataPlus.Configurator;

    public enum MetaDataType
    {
        BigInt, Bit, Char, DateTime, Decimal, Float, Int, Money, NChar, NText, NVarChar, Real, UniqueIdentifier,
        SmallDateTime, SmallInt, SmallMoney, Text, Timestamp, TinyInt, VarChar, Variant, Numeric, Sysname,
        Integer, Boolean, Date, Email, URL, ShortString, LongString, LongHtmlString,
        DictionarySingleValue, EnumSingleValue, DictionaryMultiValue, EnumMultiValue, StringDictionary,
        Url = URL
    }

    public enum MetaFieldType
    {
    }

    /// <summary>
    /// This context holds only the language choice; the platform's MetaDataContext also carries the
    /// database connection that meta data calls run through.
    /// </summary>
    public class MetaDataContext
    {
        public bool UseCurrentThreadCulture { get; set; } = true;

        public string Language { get; set; }

        internal string EffectiveLanguage => (UseCurrentThreadCulture ? CultureInfo.CurrentUICulture.Name : Language) ?? string.Empty;

        public MetaDataContext Clone() => new MetaDataContext { UseCurrentThreadCulture = UseCurrentThreadCulture, Language = Language };
    }

    public class MetaDictionaryItem
    {
        public MetaDictionaryItem(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public override string ToString() => Value;
    }

    // The items of a dictionary field; Add returns the new item's index, which the indexer takes.
    public class MetaDictionary : IEnumerable
    {
        private readonly List<MetaDictionaryItem> _items = new List<MetaDictionaryItem>();

        public int Count
        {
            get { lock (_items) return _items.Count; }
        }

        public MetaDictionaryItem this[int index]
        {
            get { lock (_items) return _items[index]; }
        }

        public int Add(string value)
        {
            lock (_items)
            {
                _items.Add(new MetaDictionaryItem(value));
                return _items.Count - 1;
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (_items) return _items.ToArray().GetEnumerator();
        }
    }

    public class MetaStringDictionary
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public int Count => _values.Count;

        public ICollection Keys => _values.Keys;

        public string this[string key] => _values.TryGetValue(key, out var value) ? value : null;

        public void Add(string key, string value) => _values[key] = value;
    }

    // Stored values of one object: multi-language fields per language, the others shared.
    internal class MetaRecord
    {
        public readonly Dictionary<string, object> Shared = new Dictionary<string, object>();
        public readonly Dictionary<string, Dictionary<string, object>> ByLanguage = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
    }

    public class MetaObject
    {
        private readonly Hashtable _values = new Hashtable();
        private readonly HashSet<string> _assigned = new HashSet<string>();

        public MetaObject(MetaClass metaClass, int objectId)
        {
            MetaClass = metaClass;
            ObjectId = objectId;
        }

        internal MetaClass MetaClass { get; }

        public int ObjectId { get; set; }

        public DateTime Created { get; set; }
        public string CreatorId { get; set; }
        public DateTime Modified { get; set; }
        public string ModifierId { get; set; }

        public object this[string metaFieldName]
        {
            get => _values[metaFieldName];
            set
            {
                _values[metaFieldName] = value;
                _assigned.Add(metaFieldName);
            }
        }

        public Hashtable GetValues() => (Hashtable)_values.Clone();

        public static MetaObject Load(MetaDataContext context, int objectId, string metaClassName) => Load(context, objectId, MetaClass.Load(context, metaClassName));

        public static MetaObject Load(MetaDataContext context, int objectId, int metaClassId) => Load(context, objectId, MetaClass.Load(context, metaClassId));

        private static MetaObject Load(MetaDataContext context, int objectId, MetaClass metaClass)
        {
            return metaClass == null ? null : CatalogSystem.Use(s =>
            {
                if (!s.MetaValues.TryGetValue(Tuple.Create(metaClass.Id, objectId), out var record))
                {
                    return null;
                }
                record.ByLanguage.TryGetValue(context.EffectiveLanguage, out var language);
                var result = new MetaObject(metaClass, objectId);
                foreach (var field in metaClass.MetaFields)
                {
                    var source = field.MultiLanguageValue ? language : record.Shared;
                    if (source != null && source.TryGetValue(field.Name, out var value))
                    {
                        result._values[field.Name] = value;
                    }
                }
                return result;
            });
        }

        // Writes only the fields assigned on this instance: multi-language ones under the context's language.
        public void AcceptChanges(MetaDataContext context)
        {
            CatalogSystem.Use(s =>
            {
                var key = Tuple.Create(MetaClass.Id, ObjectId);
                if (!s.MetaValues.TryGetValue(key, out var record))
                {
                    s.MetaValues[key] = record = new MetaRecord();
                }
                var language = context.EffectiveLanguage;
                if (!record.ByLanguage.TryGetValue(language, out var values))
                {
                    record.ByLanguage[language] = values = new Dictionary<string, object>();
                }
                foreach (var name in _assigned)
                {
                    var multiLanguage = MetaClass.MetaFields.FirstOrDefault(f => f.Name == name)?.MultiLanguageValue ?? false;
                    (multiLanguage ? values : record.Shared)[name] = _values[name];
                }
                return record;
            });
        }
    }
}

namespace Mediachase.MetaDataPlus.Configurator
{
    using System.Collections.Generic;
    using System.Linq;
    using Mediachase.Commerce.Catalog;

    public class MetaClass
    {
        internal MetaClass(int id, string name, List<MetaField> fields)
        {
            Id = id;
            Name = name;
            MetaFields = fields;
        }

        public int Id { get; }

        public string Name { get; }

        public IEnumerable<MetaField> MetaFields { get; }

        /// <summary>
        /// The context argument is ignored by both Load overloads, which look the class up in the
        /// in-memory seed; the platform loads meta classes from the database through the context.
        /// </summary>
        public static MetaClass Load(MetaDataContext context, int metaClassId) => CatalogSystem.Use(s => s.MetaClasses.FirstOrDefault(c => c.Id == metaClassId));

        public static MetaClass Load(MetaDataContext context, string metaClassName) => CatalogSystem.Use(s => s.MetaClasses.FirstOrDefault(c => c.Name == metaClassName));
    }

    public class MetaField
    {
        internal MetaField(string name, MetaDataType dataType, bool isUser, bool multiLanguageValue)
        {
            Name = name;
            DataType = dataType;
            IsUser = isUser;
            MultiLanguageValue = multiLanguageValue;
        }

        public string Name { get; }

        public MetaDataType DataType { get; }

        public bool IsUser { get; }

        public bool MultiLanguageValue { get; }

        public MetaDictionary Dictionary { get; } = new MetaDictionary();
    }
}

namespace Mediachase.Commerce.Storage
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using Mediachase.MetaDataPlus;
    using Mediachase.MetaDataPlus.Configurator;

    public static class MetaHelper
    {
        // Turns a stored value into what callers display: item text for single-value dictionaries,
        // a string array for multi-value ones.
        public static object GetMetaFieldValue(MetaField metaField, object value)
        {
            switch (metaField.DataType)
            {
                case MetaDataType.DictionarySingleValue:
                case MetaDataType.EnumSingleValue:
                    return (value as MetaDictionaryItem)?.Value ?? value;
                case MetaDataType.DictionaryMultiValue:
                case MetaDataType.EnumMultiValue:
                    return value is MetaDictionaryItem[] items ? items.Select(i => i.Value).ToArray() : value as string[] ?? new string[0];
                default:
                    return value;
            }
        }
    }

    // Packs meta objects per language; BinaryValue names their languages. The values themselves are
    // stored by MetaObject.AcceptChanges.
    public class MetaObjectSerialized
    {
        private readonly Dictionary<string, MetaObject> _objects = new Dictionary<string, MetaObject>();

        public void AddMetaObject(string language, MetaObject metaObject) => _objects[language] = metaObject;

        public byte[] BinaryValue => Encoding.UTF8.GetBytes(string.Join(",", _objects.Keys));
    }
}
