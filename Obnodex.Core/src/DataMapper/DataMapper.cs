/*
 * Copies objects between types by matching public member names through reflection, and deep-copies
 * object graphs. A single shared mapper holds a list of type-pair registrations. AddDataContext
 * must register a source and target pair before Map can run. Without a registered pair,
 * FillFromConfiguration returns the target untouched and MapFromDictionary throws. Map copies
 * same-named public properties, then same-named public fields, then applies the pair's rename
 * table to properties and then fields, so renamed values are written last. Pairs are keyed by
 * joining the two short type names, and each pair is stored under both orders.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;

namespace Obnodex.Core.DataMapper
{
    public class DataMapper
    {
        /// <summary>
        /// Created when the type is first used; Instance hands back this one object, so every
        /// caller shares the same DataMapperDefinitions list.
        /// </summary>
        private static readonly DataMapper _instance = new DataMapper();
        public static DataMapper Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                return new DataMapper();
            }
        }

        /// <summary>
        /// Each entry holds one registered type pair; every Map, fill and dictionary call scans
        /// this list to find its pair.
        /// </summary>
        public IList<DataMapperConfiguration> DataMapperDefinitions { get; internal set; } = new List<DataMapperConfiguration>();

        /// <summary>
        /// Protected, so outside code reaches the mapper through Instance or through a subclass.
        /// </summary>
        protected DataMapper()
        {

        }

        /// <summary>
        /// Copies obj through Process; a null argument throws here, while nulls deeper in the graph
        /// come back as null. The cast back to T holds because Process returns an object of the
        /// same runtime type.
        /// </summary>
        public virtual T DeepCopy<T>(T obj)
        {
            if (obj  == null)
            {
                throw new ArgumentNullException("Object cannot be null");
            }
            else
            {
                return (T)Process(obj);
            }
        }

        /// <summary>
        /// Recursive worker for DeepCopy. Value types and strings are returned as they are, without
        /// walking their fields. Arrays and classes get a new instance whose contents are copied
        /// element by element or field by field.
        /// </summary>
        private object Process(object obj)
        {
            if (obj is null) { return null; }

            var objectType = obj.GetType();
            if (objectType.IsValueType || objectType == typeof(string)) { return obj; }
            else if (objectType.IsArray)
            {
                // The copy is a clone of the array, so it keeps the array's element type, shape and
                // bounds; jagged and multidimensional arrays are covered.
                var array = obj as Array;
                // Clone gives a shallow copy with the right bounds; the loop below then replaces
                // each element with its deep copy.
                Array copied = (Array)array.Clone();
                int[] indices = new int[array.Rank];
                // Each flat position i is turned into one index per dimension, with the last
                // dimension changing fastest and each dimension's lower bound added. Example: for
                // a 2 by 3 array and i = 4, the last dimension gets 4 % 3 = 1 and rest becomes 1,
                // then the first gets 1 % 2 = 1, giving indices (1, 1).
                for (int i = 0; i < array.Length; i++)
                {
                    int rest = i;
                    for (int d = array.Rank - 1; d >= 0; d--)
                    {
                        int length = array.GetLength(d);
                        indices[d] = array.GetLowerBound(d) + rest % length;
                        rest /= length;
                    }
                    // Null elements pass through Process as null, and elements that are arrays
                    // recurse into this same branch.
                    copied.SetValue(Process(array.GetValue(indices)), indices);
                }
                return Convert.ChangeType(copied, obj.GetType());
            }
            else if (objectType.IsClass)
            {
                // Needs a public parameterless constructor on the runtime type; otherwise
                // Activator throws and the copy fails.
                object toReturn = Activator.CreateInstance(obj.GetType());
                FieldInfo[] fields = objectType.GetFields(BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (FieldInfo field in fields)
                {
                    object fieldValue = field.GetValue(obj);
                    // Null fields are not written, so on the copy they keep whatever value the
                    // constructor gave them.
                    if (fieldValue is null) { continue; }
                    // Writing through FieldInfo reaches private and read-only instance fields too,
                    // so the copy does not depend on property setters.
                    field.SetValue(toReturn, Process(fieldValue));
                }
                return toReturn;
            }
            else throw new ArgumentException("Unknown type");
        }

        /// <summary>
        /// Registers the TSource to TTarget pair once and returns true. It returns false when
        /// either order of the pair is already registered, because each configuration stores both
        /// joined names. Example: after &lt;Order, OrderDto&gt;, the ids are OrderOrderDto and
        /// OrderDtoOrder, so a later &lt;OrderDto, Order&gt; returns false and its rename table is
        /// not added.
        /// </summary>
        public virtual bool AddDataContext<TSource, TTarget>(Dictionary<string, string> translationProperties = null)
        {
            var sourceType = typeof(TSource);
            var targetType = typeof(TTarget);

            string dataSourceName = sourceType.Name;
            string dataSourceFullName = sourceType.FullName;
            string dataTargetName = targetType.Name;
            string dataTargetFullName = targetType.FullName;

            if (!DataMapperDefinitions.Any(dmd => dmd.DataMapperDefinitionId.Contains(dataSourceName + dataTargetName)))
            {
                DataMapperDefinitions.Add(new DataMapperConfiguration(dataSourceName, dataTargetName, translationProperties)
                {
                    PrimaryFullName = dataSourceFullName,
                    SecondaryFullName = dataTargetFullName,
                });
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a new TTarget with its public parameterless constructor and fills it from source
        /// by member name. Throws when no pair for the two short type names is registered. Member
        /// types are not compared, so a same-named member whose value cannot be assigned is logged
        /// to the console and keeps its default.
        /// </summary>
        public virtual TTarget Map<TTarget>(object source)
        {
            var target = (TTarget)Activator.CreateInstance(typeof(TTarget));
            string dataMapperId = source.GetType().Name + target.GetType().Name;
            if (!DataMapperDefinitions.Any(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId)))
            {
                throw new Exception(string.Format("No DataContext Mapping for {0} to {1}", source.GetType().Name, target.GetType().Name));
            }

            List<string> unmatchedProperties = new List<string>();

            // Name matches run before the renames, so a renamed value overwrites any same-named
            // copy written here.
            var unmatchedFields = MapProperties(source, ref target);
            var unmatchedProperties2 = MapFields(source, ref target);

            unmatchedProperties.AddRange(unmatchedFields);
            unmatchedProperties.AddRange(unmatchedProperties2);

            // Both passes use the same rename table: each entry is tried against properties and
            // then against fields, and an entry that names neither is skipped.
            var missedPropertyValueTranslations = MapTranslationPropertyValues(source, ref target);
            var missedFieldValueTranslations = MapTranslationFieldValues(source, ref target);

            return target;
        }

        /// <summary>
        /// Fills a new TTarget from a Dictionary&lt;string, object&gt;; associatedType takes the
        /// place of the source type in the pair lookup, and First throws when no pair matches. Each
        /// key is renamed through the pair's table when listed there, then matched to a public
        /// TTarget property by exact name. Keys with no matching property are ignored.
        /// </summary>
        public virtual TTarget MapFromDictionary<TTarget>(object source, Type associatedType)
        {
            var targetType = typeof(TTarget);
            var target = (TTarget)Activator.CreateInstance(targetType);
            var targetTypeProperties = targetType.GetProperties();
            PropertyInfo dictionaryKeyMatch = null;
            object valueToSetInTarget = null;

            string dataMapperId = associatedType.Name + target.GetType().Name;
            var config = DataMapperDefinitions.First(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId));
            var sourceDictionary = source as Dictionary<string, object>;

            foreach (var key in sourceDictionary.Keys)
            {
                object dictionaryKey;
                if (config.TranslationProperties.ContainsKey(key))
                {
                    dictionaryKey = config.TranslationProperties[key];
                }
                else
                {
                    dictionaryKey = key;
                }

                // A value whose type does not fit the property makes SetValue throw; the exception
                // is written to the console.
                try
                {
                    valueToSetInTarget = sourceDictionary[key];

                    dictionaryKeyMatch = targetTypeProperties.FirstOrDefault(dtp => dtp.Name == (string)dictionaryKey);

                    if (dictionaryKeyMatch != null)
                    {
                        dictionaryKeyMatch.SetValue(target, valueToSetInTarget);
                    }
                }
                catch (Exception ex)
                {
                    Console.Write("---------  ");
                    Console.Write("[CCP PROP] : {0}\r\n[SRC VALUE] : {1}", dictionaryKeyMatch.ToString(), valueToSetInTarget.ToString());
                    Console.WriteLine("  ---------");
                    Console.WriteLine(ex);
                }
            }

            return target;
        }

        /// <summary>
        /// Writes renamed values from source into target in place and returns that same target,
        /// unchanged when no pair is registered. Only renamed properties are copied, and only into
        /// target properties that currently read null. Value-type properties box to a non-null
        /// value even at zero, so they are never filled here.
        /// </summary>
        public virtual TTarget FillFromConfiguration<TTarget>(object source, TTarget target)
        {
            Type fillTargetType = target.GetType();
            // The target name comes first here, the reverse of Map, and this still matches because
            // each configuration holds both orders.
            string dataMapperId = fillTargetType.Name + source.GetType().Name;

            if (!DataMapperDefinitions.Any(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId)))
            {
                return target;
            }

            var dataMapperConfiguration = DataMapperDefinitions.First(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId));
            var fillSourceProperties = source.GetType().GetProperties();
            var fillTargetProperties = target.GetType().GetProperties();

            foreach (KeyValuePair<string, string> translation in dataMapperConfiguration.TranslationProperties)
            {
                // A rename whose names have no matching public property on either type is skipped.
                var sourceMatchedProperty = fillSourceProperties.FirstOrDefault(dsp => dsp.Name == translation.Key);
                var targetMatchedProperty = fillTargetProperties.FirstOrDefault(dtp => dtp.Name == translation.Value);

                var valueToSet = sourceMatchedProperty?.GetValue(source);
                if (sourceMatchedProperty != null && targetMatchedProperty != null && targetMatchedProperty.GetValue(target) == null)
                {
                    try
                    {
                        targetMatchedProperty.SetValue(target, valueToSet);
                    }
                    catch (Exception ex)
                    {

                        Console.WriteLine(ex);
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Applies the pair's renames to public properties: each entry's key names a source
        /// property and its value names a target property. Returns false if any set threw, and true
        /// otherwise, including when source has no public properties at all.
        /// </summary>
        private bool MapTranslationPropertyValues<TSource, TTarget>(TSource source, ref TTarget target)
        {
            bool TranslationsSucceded = true;

            string dataMapperId = source.GetType().Name + target.GetType().Name;
            // First throws when no pair matches; Map has already checked for a pair before calling
            // this.
            var dataMapperConfiguration = DataMapperDefinitions.First(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId));

            var sourceProperties = source.GetType().GetProperties();
            var targetProperties = target.GetType().GetProperties();

            if (sourceProperties.Count() > 0)
            {
                foreach (KeyValuePair<string, string> translation in dataMapperConfiguration.TranslationProperties)
                {
                    // A rename that names no property is skipped, which also covers renames meant
                    // only for fields, since the field pass runs after this one.
                    var sourceMatchedProperty = sourceProperties.FirstOrDefault(dsp => dsp.Name == translation.Key);
                    var targetMatchedProperty = targetProperties.FirstOrDefault(dtp => dtp.Name == translation.Value);

                    var valueToSet = sourceMatchedProperty?.GetValue(source);
                    if (sourceMatchedProperty != null && targetMatchedProperty != null)
                    {
                        try
                        {
                            targetMatchedProperty.SetValue(target, valueToSet);
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine(ex);
                            TranslationsSucceded = false;
                        }
                    }
                }
            }

            return TranslationsSucceded;
        }

        /// <summary>
        /// Field counterpart of the property pass, run after it with the same rename table; it
        /// returns false if any field set threw.
        /// </summary>
        private bool MapTranslationFieldValues<TSource, TTarget>(TSource source, ref TTarget target)
        {
            bool TranslationsSucceded = true;

            string dataMapperId = source.GetType().Name + target.GetType().Name;
            var dataMapperConfiguration = DataMapperDefinitions.First(dmd => dmd.DataMapperDefinitionId.Contains(dataMapperId));

            var sourceFields = source.GetType().GetFields();
            var targetFields = target.GetType().GetFields();

            if (sourceFields.Count() > 0)
            {
                foreach (KeyValuePair<string, string> translation in dataMapperConfiguration.TranslationProperties)
                {
                    // FirstOrDefault lets a rename that names no public field be skipped quietly,
                    // so a rename can cover properties and fields together.
                    var sourceMatchedField = sourceFields.FirstOrDefault(dsp => dsp.Name == translation.Key);
                    var targetMatchedField = targetFields.FirstOrDefault(dtp => dtp.Name == translation.Value);

                    var valueToSet = sourceMatchedField?.GetValue(source);
                    if (sourceMatchedField != null && targetMatchedField != null)
                    {
                        try
                        {
                            targetMatchedField.SetValue(target, valueToSet);
                        }
                        catch (Exception ex)
                        {

                            Console.WriteLine(ex);
                            TranslationsSucceded = false;
                        }
                    }
                }
            }

            return TranslationsSucceded;
        }

        /// <summary>
        /// Copies each writable public target property from the source property of the same name.
        /// Returns the names it could not fill: those with no source match and those whose set
        /// threw. Read-only target properties that have a source match are skipped and not listed.
        /// </summary>
        private List<string> MapProperties<TSource, TTarget>(TSource source, ref TTarget target)
        {
            var unmatchedProperties = new List<string>();
            var sourceProperties = source.GetType().GetProperties();
            var targetProperties = target.GetType().GetProperties();

            foreach (var field in targetProperties)
            {
                string targetPropertyName = field.Name;

                if (sourceProperties.Any(dsp => dsp.Name == targetPropertyName))
                {
                    var valueToSet = sourceProperties.FirstOrDefault(dsp => dsp.Name == targetPropertyName).GetValue(source);
                    if (field.CanWrite)
                    {
                        try
                        {
                            field.SetValue(target, valueToSet);
                        }
                        catch (Exception ex)
                        {
                            unmatchedProperties.Add(targetPropertyName);
                            Console.WriteLine(ex);
                        }
                    }
                }
                else
                {
                    unmatchedProperties.Add(targetPropertyName);
                }
            }

            return unmatchedProperties;
        }

        /// <summary>
        /// Copies public fields by name and returns only the target fields with no same-named
        /// source field. Unlike the property pass, a failed set is logged but not listed.
        /// </summary>
        private List<string> MapFields<TSource, TTarget>(TSource source, ref TTarget target)
        {
            var unmatchedFields = new List<string>();
            var sourceFields = source.GetType().GetFields();
            var targetFields = target.GetType().GetFields();

            foreach (var field in targetFields)
            {
                string targetFieldName = field.Name;

                if (sourceFields.Any(dsf => dsf.Name == targetFieldName))
                {
                    var valueToSet = sourceFields.FirstOrDefault(dsp => dsp.Name == targetFieldName).GetValue(source);
                    try
                    {
                        field.SetValue(target, valueToSet);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Field Failed to Set {0}\r\n{1}", targetFieldName, ex);
                    }
                }
                else
                {
                    unmatchedFields.Add(targetFieldName);
                }
            }

            return unmatchedFields;
        }
    }

    /// <summary>
    /// One registered type pair: the short and full names of both types, the rename table, and the
    /// two joined names used as lookup keys.
    /// </summary>
    public class DataMapperConfiguration
    {
        public string PrimaryTypeName { get; set; }
        public string PrimaryFullName { get; set; }
        public string SecondaryTypeName { get; set; }
        public string SecondaryFullName { get; set; }
        /// <summary>
        /// Keys are source member names and values are target member names; the two-argument
        /// constructor replaces a null table with an empty one.
        /// </summary>
        public Dictionary<string, string> TranslationProperties { get; internal set; }
        /// <summary>
        /// Holds primary+secondary and secondary+primary names, so a lookup in either direction
        /// finds this entry.
        /// </summary>
        public List<string> DataMapperDefinitionId { get; internal set; } = new List<string>();

        /// <summary>
        /// Leaves TranslationProperties null and the id list empty, so no lookup finds an entry
        /// built this way until ids are added to DataMapperDefinitionId.
        /// </summary>
        public DataMapperConfiguration() { }

        public DataMapperConfiguration(string dataType1, string dataType2, Dictionary<string, string> translationProperties = null)
        {
            TranslationProperties = translationProperties == null ? new Dictionary<string, string>() : translationProperties;
            PrimaryTypeName = dataType1;
            SecondaryTypeName = dataType2;
            DataMapperDefinitionId.Add(PrimaryTypeName + SecondaryTypeName);
            DataMapperDefinitionId.Add(SecondaryTypeName + PrimaryTypeName);
        }
    }
}
