/*
 * Flattens one meta field's value across a set of keyed meta objects into a flat list of key and
 * string-value pairs. GetValues walks each key and reads that object's value table. It converts
 * the field's raw value with MetaHelper.GetMetaFieldValue, then uses the field's DataType to
 * decide how many entries to emit. The method is protected, so subclasses call it.
 */
using EPiServer.Integration.Models;
using Mediachase.Commerce.Storage;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.Construction
{
    public class MetaDataModelFactory
    {          
        protected List<MetaFieldData> GetValues(MetaField metaField, Dictionary<string, MetaObject> metaObjects)
        {
            var metaFields = new List<MetaFieldData>();
            // Results are grouped by key in the dictionary's enumeration order, and a single key
            // can contribute zero, one or many entries.
            foreach (string key in metaObjects.Keys)
            {                                            
                MetaObject metaObject = metaObjects[key];
                // A language whose meta object is null is skipped; later languages are still read.
                if (metaObject == null)
                    continue;
                // GetValues returns the object's whole value table, and the field is looked up in
                // it by the meta field's Name.
                var ht = metaObject.GetValues();
                var objectValue = MetaHelper.GetMetaFieldValue(metaField, ht[metaField.Name]);             
                
                // The switch has no default, so a DataType not listed here contributes nothing for
                // that key.
                switch (metaField.DataType)
                {
                    // Scalar types yield exactly one entry per key. A null value is stored as an
                    // empty string rather than skipped, and any other value is stored as its
                    // ToString form.
                    case MetaDataType.BigInt:
                    case MetaDataType.Bit:
                    case MetaDataType.Char:
                    case MetaDataType.DateTime:
                    case MetaDataType.Decimal:
                    case MetaDataType.Float:
                    case MetaDataType.Int:
                    case MetaDataType.Money:
                    case MetaDataType.NChar:
                    case MetaDataType.NText:
                    case MetaDataType.NVarChar:
                    case MetaDataType.Real:
                    case MetaDataType.UniqueIdentifier:
                    case MetaDataType.SmallDateTime:
                    case MetaDataType.SmallInt:
                    case MetaDataType.SmallMoney:
                    case MetaDataType.Text:
                    case MetaDataType.Timestamp:
                    case MetaDataType.TinyInt:
                    case MetaDataType.VarChar:
                    case MetaDataType.Variant:
                    case MetaDataType.Numeric:
                    case MetaDataType.Sysname:
                    case MetaDataType.Integer:
                    case MetaDataType.Boolean:
                    case MetaDataType.Date:
                    case MetaDataType.Email:
                    case MetaDataType.Url:
                    case MetaDataType.ShortString:
                    case MetaDataType.LongString:
                    case MetaDataType.LongHtmlString:
                    case MetaDataType.DictionarySingleValue:
                    case MetaDataType.EnumSingleValue:
                        metaFields.Add(new MetaFieldData { Language = key, Value = (objectValue == null ? string.Empty : objectValue.ToString()) });
                        break;
                    // Multi-value types are cast to a string array and yield one entry per
                    // element, so an empty array adds nothing for that key.
                    case MetaDataType.DictionaryMultiValue:
                    case MetaDataType.EnumMultiValue:
                        metaFields.AddRange(((string[])objectValue).Select(x => new MetaFieldData { Language = key, Value = x }).ToList());
                        break;
                    case MetaDataType.StringDictionary:
                        // A value that is not a MetaStringDictionary, including null, adds
                        // nothing.
                        var stringDictionary = objectValue as MetaStringDictionary;
                        if (stringDictionary != null)
                        {
                            // An empty dictionary still adds one empty-string entry, so the key
                            // appears in the result. Otherwise each pair becomes "key;value"; for
                            // example, a dictionary mapping color to red under key "en" gives
                            // Language "en" and Value "color;red".
                            if (stringDictionary.Count == 0)
                                metaFields.Add(new MetaFieldData { Language = key, Value = string.Empty });
                            else
                                metaFields.AddRange(stringDictionary.Keys.OfType<string>().Select(x => new MetaFieldData
                                {
                                    Language = key,
                                    Value = string.Format("{0};{1}", x, stringDictionary[x])
                                }).ToList());
                        }
                        break;                     
                }
                
            }
            return metaFields;            
        }
    }
}
