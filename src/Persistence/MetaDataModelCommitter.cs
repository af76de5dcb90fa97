/*
 * Converts the text values that arrive for one meta field into the typed object MetaDataPlus
 * stores for that field's data type. All incoming values are first joined with "|" into one
 * string. Scalar types therefore expect a single value, while the multi-value dictionary and
 * string dictionary types split the string back into parts. Dictionary-backed types reuse matching
 * items and add new ones to the field's dictionary when none match. Subclasses call
 * GetMetaFieldValue once per field and language and assign the result to a meta object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using EPiServer.Integration.Models;
using MetaClass = Mediachase.MetaDataPlus.Configurator.MetaClass;

namespace EPiServer.Integration.Persistence
{
    internal class MetaDataModelCommitter
    {
        /// <summary>
        /// Returns null when the joined text is empty, and the caller assigns that null, which
        /// clears the field. For a scalar type, two values such as "1.5" and "2" join to "1.5|2",
        /// which decimal.Parse rejects, so the parse exception reaches the caller.
        /// </summary>
        protected object GetMetaFieldValue(MetaField mf, IEnumerable<MetaFieldData> dataCollection)
        {
            var data = string.Join("|", dataCollection.Select(x => x.Value));

            if (string.IsNullOrEmpty(data))
                return null;

            object value = null;

            try
            {
                MetaDictionaryItem dictionaryItem = null;

                switch (mf.DataType)
                {
                    case MetaDataType.DateTime:
                        // DateTime values are normalised to UTC, while the Date type below is
                        // parsed as-is with the current culture.
                        value = ParseToUtc(data);
                        break;
                    case MetaDataType.Decimal:
                    case MetaDataType.Money:
                    case MetaDataType.Numeric:
                        // Numbers must be in the invariant format, for example "12.50" rather than
                        // "12,50".
                        value = decimal.Parse(data, CultureInfo.InvariantCulture);
                        break;
                    case MetaDataType.Integer:
                        value = int.Parse(data, CultureInfo.InvariantCulture);
                        break;
                    case MetaDataType.Boolean:
                        // bool.Parse accepts only "true" or "false" in any letter case, so "1" or
                        // "yes" throws.
                        value = bool.Parse(data);
                        break;
                    case MetaDataType.Date:
                        value = DateTime.Parse(data);
                        break;

                    case MetaDataType.Email:
                    case MetaDataType.Url:
                    case MetaDataType.ShortString:
                    case MetaDataType.LongString:
                    case MetaDataType.LongHtmlString:
                        value = data;
                        break;

                    case MetaDataType.DictionarySingleValue:
                    case MetaDataType.EnumSingleValue:
                        {
                            var dictionaryItems = mf.Dictionary.Cast<MetaDictionaryItem>();
                            // Matching ignores case, so "blue" reuses an existing "Blue" item
                            // instead of adding a second one.
                            dictionaryItem = dictionaryItems.FirstOrDefault(i => string.Compare(i.Value, data, StringComparison.OrdinalIgnoreCase) == 0);

                            if (dictionaryItem != null)
                            {
                                value = dictionaryItem;
                            }
                            else
                            {
                                // With no match the text is added to the dictionary. The returned
                                // id is used as an index only when it lies between 1 and Count -
                                // 1; otherwise value stays null.
                                var id = mf.Dictionary.Add(data);
                                if (id > 0 && id <= mf.Dictionary.Count - 1)
                                {
                                    dictionaryItem = mf.Dictionary[id];
                                    value = dictionaryItem;
                                }
                            }

                            break;
                        }

                    case MetaDataType.DictionaryMultiValue:
                    case MetaDataType.EnumMultiValue:
                        {
                            var dictionaryItemsList = new List<MetaDictionaryItem>();

                            // Each part is resolved on its own. For example, "Red|green" yields
                            // the existing Red item plus a found or newly added green item, and
                            // the empty part in "Red||Blue" is skipped.
                            string[] dataParts = data.Split('|');

                            foreach (string dataPart in dataParts)
                            {
                                var dictionaryItems = mf.Dictionary.Cast<MetaDictionaryItem>();
                                dictionaryItem = dictionaryItems.FirstOrDefault(i => string.Compare(i.Value, dataPart, StringComparison.OrdinalIgnoreCase) == 0);

                                if (dictionaryItem != null)
                                {
                                    dictionaryItemsList.Add(dictionaryItem);
                                    continue;
                                }

                                if (!string.IsNullOrEmpty(dataPart))
                                {
                                    var id = mf.Dictionary.Add(dataPart);
                                    if (id > 0 && id <= mf.Dictionary.Count - 1)
                                    {
                                        dictionaryItem = mf.Dictionary[id];
                                        dictionaryItemsList.Add(dictionaryItem);
                                    }
                                }
                            }

                            if (dictionaryItemsList.Count > 0)
                                value = dictionaryItemsList.ToArray();

                            break;
                        }
                    case MetaDataType.StringDictionary:
                        var dict = new MetaStringDictionary();

                        // Expects "key;value" pairs separated by "|". For example, "a;1|b;2" gives
                        // a→1 and b→2, while a part with no semicolon or with two, like "c" or
                        // "d;1;2", is dropped; no valid pair leaves value null.
                        string[] pairs = data.Split('|');
                        foreach (string pair in pairs.Where(x => x.Split(';').Length == 2))
                        {
                            dict.Add(pair.Split(';')[0], pair.Split(';')[1]);
                        }
                        if (dict.Count > 0)
                            value = dict;
                        break;
                    default:
                        value = data;
                        break;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return value;
        }

        private DateTime ParseToUtc(string stringValue)
        {
            return ParsedValueToUtc(DateTime.Parse(stringValue));
        }

        /// <summary>
        /// Unspecified times are taken to be UTC already and only relabelled, so 10:00 with no
        /// offset stays 10:00. Local times are converted, and UTC values pass through unchanged.
        /// </summary>
        private DateTime ParsedValueToUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc) : (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value);
        }
    }
}
