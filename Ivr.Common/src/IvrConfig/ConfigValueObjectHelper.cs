/*
 * Builds, checks, unwraps and compares ConfigValueObject instances, using ValueType to choose
 * which typed property to read. A static table maps CLR types to ConfigValueTypes, and
 * Create(object) uses it to choose the matching strongly typed Create overload. The Create
 * overloads only tag and store, so SanityCheck is the step that enforces content rules such as no
 * nulls, no empty strings and no empty collections. GetData returns the active property as an
 * object, and DataEqual compares two values of the same kind. SanityCheck and DataEqual recurse
 * into the values nested in StringDictDict.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ivr.Common.IvrConfig
{
    public static class ConfigValueObjectHelper
    {
        /// <summary>
        /// Lookups match the exact runtime type, so a subclass of List&lt;String&gt; or Dictionary
        /// is not found. Boxed nullables still map, because GetType on a boxed int? that has a
        /// value reports int.
        /// </summary>
        private static Dictionary<Type, ConfigValueTypes> s_object_mapper = new Dictionary<Type, ConfigValueTypes>()
        {
            {typeof (string), ConfigValueTypes.StringVal},
            {typeof (int), ConfigValueTypes.IntVal},
            {typeof (long), ConfigValueTypes.LongVal},
            {typeof (bool), ConfigValueTypes.BoolVal},
            {typeof (List<String>), ConfigValueTypes.StringList},
            {typeof (Dictionary<String, String>), ConfigValueTypes.StringDict},
            {typeof (Dictionary<String, Dictionary<String, ConfigValueObject>>), ConfigValueTypes.StringDictDict},
        };
        
        /// <summary>
        /// Returns false for any type not in the table, leaving configValueType at its default
        /// value.
        /// </summary>
        public static bool TryGetConfigValueType(Type type, out ConfigValueTypes configValueType)
        {
            return s_object_mapper.TryGetValue(type, out configValueType);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unmapped type, where TryGetConfigValueType would
        /// return false.
        /// </summary>
        public static ConfigValueTypes GetConfigValueType(Type type)
        {
            return s_object_mapper[type];
        }

        /// <summary>
        /// Returns normally when the value is valid and throws on the first problem found. Only the
        /// property selected by ValueType is checked, so stray data in the other properties is
        /// ignored.
        /// </summary>
        public static void SanityCheck(ConfigValueObject configValue)
        {
            if (configValue == null)
            {
                throw new ArgumentNullException("configValue");
            }

            switch (configValue.ValueType)
            {
                case ConfigValueTypes.Invalid:
                    throw new ArgumentException("Invalid");

                case ConfigValueTypes.BoolVal:
                    if (configValue.BoolVal.HasValue == false)
                    {
                        throw new ArgumentNullException("BoolVal");
                    }
                    break;

                case ConfigValueTypes.IntVal:
                    if (configValue.IntVal.HasValue == false)
                    {
                        throw new ArgumentNullException("IntVal");
                    }
                    break;

                case ConfigValueTypes.LongVal:
                    if (configValue.LongVal.HasValue == false)
                    {
                        throw new ArgumentNullException("IntVal");
                    }
                    break;

                // A StringDict must be non-null, must not be empty, and no value may be null or
                // empty; keys get no check here.
                case ConfigValueTypes.StringDict:
                    if (configValue.StringDict == null)
                    {
                        throw new ArgumentNullException("StringDict");
                    }
                    if (configValue.StringDict.Count == 0)
                    {
                        throw new ArgumentException("StringDict Empty");
                    }
                    if (configValue.StringDict.Values.Any(s => String.IsNullOrEmpty(s)))
                    {
                        throw new ArgumentException("StringDict values");
                    }
                    break;

                // An inner dictionary that is empty passes, because the inner loop simply does not
                // run; only the outer dictionary must be non-empty.
                case ConfigValueTypes.StringDictDict:
                    if (configValue.StringDictDict == null)
                    {
                        throw new ArgumentNullException("StringDictDict");
                    }
                    if (configValue.StringDictDict.Count == 0)
                    {
                        throw new ArgumentException("StringDictDict empty");
                    }
                    foreach (var kvp in configValue.StringDictDict)
                    {
                        if (kvp.Value == null)
                        {
                            throw new ArgumentNullException("StringDictDict value");
                        }
                        foreach (var kvp2 in kvp.Value)
                        {
                            if (kvp2.Value == null)
                            {
                                throw new ArgumentNullException("StringDictDict value value");
                            }
                            // Forbidding a nested StringDictDict caps the depth at two dictionary
                            // levels, so the recursive call below recurses at most once more.
                            if (kvp2.Value.ValueType == ConfigValueTypes.StringDictDict)
                            {
                                throw new ArgumentException("Recursive StringDictDict");
                            }
                            // The inner failure is wrapped so the message names the key, with the
                            // original kept as InnerException. For example, key "x" holding an
                            // empty StringVal gives "Illegal StringDictDict key 'x' value"
                            // wrapping ArgumentException("StringVal").
                            try
                            {
                                ConfigValueObjectHelper.SanityCheck(kvp2.Value);
                            }
                            catch (Exception ex)
                            {
                                throw new ArgumentException(String.Format("Illegal StringDictDict key '{0}' value", kvp2.Key), ex);
                            }
                        }
                    }
                    break;

                // A StringList must be non-null, must not be empty, and may not contain a null or
                // empty item.
                case ConfigValueTypes.StringList:
                    if (configValue.StringList == null)
                    {
                        throw new ArgumentNullException("StringList");
                    }
                    if (configValue.StringList.Count == 0)
                    {
                        throw new ArgumentException("StringVal empty");
                    }
                    if (configValue.StringList.Any(s => String.IsNullOrEmpty(s)))
                    {
                        throw new ArgumentException("Null/empty StringList item");
                    }
                    break;

                case ConfigValueTypes.StringVal:
                    // An empty string is rejected just as null is.
                    if (String.IsNullOrEmpty(configValue.StringVal))
                    {
                        throw new ArgumentException("StringVal");
                    }
                    break;

                default:
                    // Reached for any ValueType value not listed above, such as a numeric value
                    // cast into the enum.
                    throw new ArgumentException("Unknown type: " + configValue.ValueType);
            }
        }

        /// <summary>
        /// None of the Create overloads validate their input, so Create(null) yields an object that
        /// SanityCheck rejects.
        /// </summary>
        public static ConfigValueObject Create(String s)
        {
            return new ConfigValueObject()
            {
                StringVal = s,
                ValueType = ConfigValueTypes.StringVal
            };
        }

        public static ConfigValueObject Create(int? i)
        {
            return new ConfigValueObject()
            {
                IntVal = i,
                ValueType = ConfigValueTypes.IntVal
            };
        }

        public static ConfigValueObject Create(long? l)
        {
            return new ConfigValueObject()
            {
                LongVal = l,
                ValueType = ConfigValueTypes.LongVal
            };
        }

        public static ConfigValueObject Create(bool? b)
        {
            return new ConfigValueObject()
            {
                BoolVal = b,
                ValueType = ConfigValueTypes.BoolVal
            };
        }

        public static ConfigValueObject Create(List<String> sl)
        {
            return new ConfigValueObject()
            {
                StringList = sl,
                ValueType = ConfigValueTypes.StringList
            };
        }

        public static ConfigValueObject Create(Dictionary<String, String> sd)
        {
            return new ConfigValueObject()
            {
                StringDict = sd,
                ValueType = ConfigValueTypes.StringDict
            };
        }

        public static ConfigValueObject Create(Dictionary<string, Dictionary<string, ConfigValueObject>> sdd)
        {
            return new ConfigValueObject()
            {
                StringDictDict = sdd,
                ValueType = ConfigValueTypes.StringDictDict
            };
        }

        /// <summary>
        /// Dispatches on the runtime type, so obj must be non-null because GetType is called on it.
        /// Example: a boxed 5 reports Int32, which maps to IntVal; "obj as int?" then yields 5, and
        /// Create(int?) is called.
        /// </summary>
        public static ConfigValueObject Create(object obj)
        {
            ConfigValueTypes cvt;
            if (TryGetConfigValueType(obj.GetType(), out cvt))
            {
                // This switch covers every value the table holds, so the default branch is reached
                // only if the two fall out of step.
                switch (cvt)
                {
                    case ConfigValueTypes.StringVal:
                        return Create(obj as String);
                    case ConfigValueTypes.IntVal:
                        return Create(obj as int?);
                    case ConfigValueTypes.LongVal:
                        return Create(obj as long?);
                    case ConfigValueTypes.BoolVal:
                        return Create(obj as bool?);
                    case ConfigValueTypes.StringList:
                        return Create(obj as List<String>);
                    case ConfigValueTypes.StringDict:
                        return Create(obj as Dictionary<String, String>);
                    case ConfigValueTypes.StringDictDict:
                        return Create(obj as Dictionary<String, Dictionary<String, ConfigValueObject>>);
                    default:
                        throw new ArgumentException("unknown type: " + obj);
                }
            }
            else
            {
                // Any type missing from the table, such as short or string[], ends up here.
                throw new ArgumentException("unknown type: " + obj);
            }
        }

        /// <summary>
        /// Returns the property selected by ValueType. Nullable values come back boxed, so an
        /// IntVal of 5 returns a boxed int and a null IntVal returns null. Collections are returned
        /// as the stored instances, not copies.
        /// </summary>
        public static object GetData(ConfigValueObject configValueObj)
        {
            switch (configValueObj.ValueType)
            {
                case ConfigValueTypes.StringVal:
                    return configValueObj.StringVal;
                case ConfigValueTypes.IntVal:
                    return configValueObj.IntVal;
                case ConfigValueTypes.LongVal:
                    return configValueObj.LongVal;
                case ConfigValueTypes.BoolVal:
                    return configValueObj.BoolVal;
                case ConfigValueTypes.StringList:
                    return configValueObj.StringList;
                case ConfigValueTypes.StringDict:
                    return configValueObj.StringDict;
                case ConfigValueTypes.StringDictDict:
                    return configValueObj.StringDictDict;
                default:
                    throw new ArgumentException("unknown type: " + configValueObj.ValueType);
            }
        }

        /// <summary>
        /// A ValueType mismatch throws instead of returning false, so callers must compare like
        /// with like.
        /// </summary>
        public static bool DataEqual(ConfigValueObject val1, ConfigValueObject val2)
        {
            if (val1.ValueType != val2.ValueType)
            {
                throw new ArgumentException(String.Format("Cannot compare ConfigValueObject types '{0}' and '{1}'", val1.ValueType, val2.ValueType));
            }

            switch (val1.ValueType)
            {
                case ConfigValueTypes.StringVal:
                    // Uses ordinal string equality; val1.StringVal must be non-null, since Equals
                    // is called on it.
                    return val1.StringVal.Equals(val2.StringVal);
                case ConfigValueTypes.IntVal:
                    return val1.IntVal.Equals(val2.IntVal);
                case ConfigValueTypes.LongVal:
                    return val1.LongVal.Equals(val2.LongVal);
                case ConfigValueTypes.BoolVal:
                    return val1.BoolVal.Equals(val2.BoolVal);
                // The comparison depends on order: ["a","b"] and ["b","a"] are unequal because
                // position 0 holds "a" in one and "b" in the other.
                case ConfigValueTypes.StringList:
                    if (val1.StringList.Count != val2.StringList.Count)
                    {
                        return false;
                    }
                    for (int i = 0; i < val1.StringList.Count; i++)
                    {
                        if (val1.StringList[i] != val2.StringList[i])
                        {
                            return false;
                        }
                    }
                    return true;
                case ConfigValueTypes.StringDict:
                    // Equal counts, plus every key of val1 being found in val2, mean the two key
                    // sets are identical. Matching values are then compared ordinally with !=.
                    if (val1.StringDict.Count != val2.StringDict.Count)
                    {
                        return false;
                    }
                    foreach (var kvp in val1.StringDict)
                    {
                        if (!val2.StringDict.ContainsKey(kvp.Key))
                        {
                            return false;
                        }
                        if (kvp.Value != val2.StringDict[kvp.Key])
                        {
                            return false;
                        }
                    }
                    return true;
                // The comparison walks two levels. Inner values are compared by a recursive
                // DataEqual, which throws rather than returning false when the two entries under
                // the same key have different ValueTypes.
                case ConfigValueTypes.StringDictDict:
                    if (val1.StringDictDict.Count != val2.StringDictDict.Count)
                    {
                        return false;
                    }
                    foreach (var kvp in val1.StringDictDict)
                    {
                        if (!val2.StringDictDict.ContainsKey(kvp.Key))
                        {
                            return false;
                        }
                        var val1_d_ConfigValueObject = kvp.Value;
                        var val2_d_ConfigValueObject = val2.StringDictDict[kvp.Key];
                        if (val1_d_ConfigValueObject.Count != val2_d_ConfigValueObject.Count)
                        {
                            return false;
                        }
                        foreach (var kvp2 in val1_d_ConfigValueObject)
                        {
                            if (!val2_d_ConfigValueObject.ContainsKey(kvp2.Key))
                            {
                                return false;
                            }
                            if (!ConfigValueObjectHelper.DataEqual(kvp2.Value, val2_d_ConfigValueObject[kvp2.Key]))
                            {
                                return false;
                            }
                        }
                    }
                    return true;
                default:
                    throw new ArgumentException("unknown type: " + val1.ValueType);
            }
        }
    }
}
