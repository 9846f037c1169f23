using System;
using System.Collections.Generic;
using System.Linq;

using Ivr.Common.IvrConfig;
using Ivr.Common.Extensions;

namespace Ivr.Helpers {
  /// <summary>
  /// Helper class with a set of methods to (1) simplify specific ConfigValueObject operations, and (2) to write them only once
  /// as supposed to writing them repeatedly over the generic code.
  /// </summary>
  internal static class ConfigValueHelper {
    #region Object variable replacements

    /// <summary>
    /// Quickly determines whether or not the config value should be put through variable replacement.
    /// </summary>
    /// <param name="src">configuration item value</param>
    /// <returns>true if Expand should be called</returns>
    public static bool ShouldTryExpand(ConfigValueObject src) {
      // Value types not listed in the switch are never expanded and give false. NotAssigned is
      // treated as invalid input and throws.
      bool shouldExpand = false;

      if (src == null) {
        throw new ArgumentNullException("src");
      }

      switch (src.ValueType) {
        case ConfigValueTypes.Invalid:
          throw new ArgumentException("ValueType");
        case ConfigValueTypes.StringVal:
          shouldExpand = VarExpander.ShouldTryExpand(src.StringVal);
          break;
        case ConfigValueTypes.StringList:
          shouldExpand = src.StringList.Any(VarExpander.ShouldTryExpand);
          break;
        case ConfigValueTypes.StringDict:
          shouldExpand = src.StringDict.Values.Any(VarExpander.ShouldTryExpand);
          break;
        case ConfigValueTypes.StringDictDict:
          foreach (Dictionary<string, ConfigValueObject> srcs in src.StringDictDict.Values) {
            // Inner entries with a null StringVal are skipped, so inner values of other types
            // never cause expansion. The first matching entry returns at once.
            if (srcs.Values.Any(v => { return v.StringVal != null && VarExpander.ShouldTryExpand(v.StringVal); })) {
              return true;
            }
          }
          break;
      }

      return shouldExpand;
    }

    /// <summary>
    /// This function runs variable replacement on config values where supported/relevant.
    /// Values are return in a new ConfigValueObject. Thie original value isn't returned.
    /// </summary>
    /// <param name="src">confgi src object</param>
    /// <param name="replacements">a loaded replacement-table (see the VarExpander object)</param>
    /// <returns>a new ConfigValueObject with possible runtime substitutions inside</returns>
    public static ConfigValueObject Expand(ConfigValueObject src, Dictionary<string, string> replacements) {
      if (src == null) {
        throw new ArgumentNullException("src");
      }

      if (replacements == null) {
        throw new ArgumentNullException("replacements");
      }

      // When nothing needs expanding, null is returned rather than a copy, so callers keep using
      // src in that case.
      if (!ConfigValueHelper.ShouldTryExpand(src)) {
        return null;
      }

      ConfigValueObject cvo = null;

      switch (src.ValueType) {
        case ConfigValueTypes.Invalid:
          throw new ArgumentException("dataType");
        case ConfigValueTypes.StringVal:
          cvo = ConfigValueObjectHelper.Create(VarExpander.Expand(src.StringVal, replacements));
          break;
        case ConfigValueTypes.StringList: {
            // List order is kept, with one expanded string per source item.
            List<string> values = new List<string>(src.StringList.Count);
            foreach (string s in src.StringList) {
              values.Add(VarExpander.Expand(s, replacements));
            }

            cvo = ConfigValueObjectHelper.Create(values);
          } break;
        case ConfigValueTypes.StringDict: {
            Dictionary<string, string> dict = new Dictionary<string, string>(src.StringDict.Count);

            foreach (KeyValuePair<string, string> kvp in src.StringDict) {
              // Keys are copied unchanged; only values go through expansion.
              dict.Add(kvp.Key, VarExpander.Expand(kvp.Value, replacements));
            }

            cvo = ConfigValueObjectHelper.Create(dict);
          }
          break;
        case ConfigValueTypes.StringDictDict: {
            Dictionary<string, Dictionary<string, ConfigValueObject>> finalDict = new Dictionary<string, Dictionary<string, ConfigValueObject>>(src.StringDictDict.Count);
            foreach (KeyValuePair<string, Dictionary<string, ConfigValueObject>> dicts in src.StringDictDict) {
              Dictionary<string, ConfigValueObject> innerDict = new Dictionary<string, ConfigValueObject>(dicts.Value.Count);
              foreach (KeyValuePair<string, ConfigValueObject> kvp in dicts.Value) {
                // String entries are rebuilt from their expanded StringVal; entries of other types
                // are carried over as they are.
                string value = VarExpander.Expand(kvp.Value.StringVal, replacements);
                innerDict.Add(kvp.Key, kvp.Value.ValueType == ConfigValueTypes.StringVal ? ConfigValueObjectHelper.Create(value) : kvp.Value);
              }
              finalDict.Add(dicts.Key, innerDict);
            }

            cvo = ConfigValueObjectHelper.Create(finalDict);
          } break;
      }

      return cvo;
    }

    #endregion

    #region Safe, static type getters

    /// <summary>
    /// Updates a given variable from a specific key (so long as that key exists and is viable).
    /// Returns true of the value was static-cast-able, false otherwise (potentially leaving target unmodified).
    /// </summary>
    /// <param name="ivrConfigKey">Key of which to try according to its presence in supplied configDict </param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="intVal">>Target variable to modify, in case of inner reference</param>
    /// <returns>true iff the value was available and the operation succeeded.</returns>
    public static bool TryUpdateConfigValue(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, ref int intVal) {
      // A null configDict throws on TryGetValue here and in every getter below. intVal is left
      // untouched when the key is missing, the entry is null, or its IntVal is null. True is
      // returned only after assigning. Example: an entry holding only a string value returns
      // false, and intVal keeps its prior value.
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        if (value.IntVal != null) {
          intVal = value.IntVal.Value;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Updates a given variable from a specific key (so long as that key exists and is viable).
    /// Returns true of the value was static-cast-able, false otherwise (potentially leaving target unmodified).
    /// </summary>
    /// <param name="ivrConfigKey">Key of which to try according to its presence in supplied configDict </param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="longVal">>Target variable to modify, in case of inner reference</param>
    /// <returns>true iff the value was available and the operation succeeded.</returns>
    public static bool TryUpdateConfigValue(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, ref long longVal) {
      // Same rules as the int overload, applied to LongVal.
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        if (value.LongVal != null) {
          longVal = value.LongVal.Value;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Updates a given variable from a specific key (so long as that key exists and is viable).
    /// Returns true of the value was static-cast-able, false otherwise (potentially leaving target unmodified).
    /// </summary>
    /// <param name="ivrConfigKey">Key of which to try according to its presence in supplied configDict </param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="boolVal">>Target variable to modify, in case of inner reference</param>
    /// <returns>true iff the value was available and the operation succeeded.</returns>
    public static bool TryUpdateConfigValue(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, ref bool boolVal) {
      // Same rules as the int overload, applied to BoolVal.
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        if (value.BoolVal != null) {
          boolVal = value.BoolVal.Value;
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static int? GetSafeInt(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      // Null covers three cases that callers cannot tell apart: a missing key, a null entry, and
      // an entry whose IntVal is null.
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.IntVal;
      }

      return null;
    }

    /// <summary>
    /// Updates result from target, or the default if that is null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="defaultVal">Default value to apply to result, if the key is unable to yield results</param>
    /// <param name="result">Value result from the function, passed by reference</param>
    /// <returns>true if the target succeeded, false otherwise</returns>
    public static bool GetIntOrDefault(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, int defaultVal, out int result) {
      // result is always assigned; the return value only says whether it came from config.
      // Example: key missing with defaultVal 30 gives result 30 and false.
      int? value = GetSafeInt(ivrConfigKey, configDict);
      if (value != null) {
        result = value.Value;
        return true;
      }
      else {
        result = defaultVal;
        return false;
      }
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static long? GetSafeLong(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.LongVal;
      }

      return null;
    }

    /// <summary>
    /// Updates result from target, or the default if that is null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="defaultVal">Default value to apply to result, if the key is unable to yield results</param>
    /// <param name="result">Value result from the function, passed by reference</param>
    /// <returns>true if the target succeeded, false otherwise</returns>
    public static bool GetLongOrDefault(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, long defaultVal, out long result) {
      // Same as GetIntOrDefault, for long values.
      long? value = GetSafeLong(ivrConfigKey, configDict);
      if (value != null) {
        result = value.Value;
        return true;
      }
      else {
        result = defaultVal;
        return false;
      }
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static bool? GetSafeBool(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      // A null result here is what lets SetRingback fall back from the node config to the tree
      // defaults.
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.BoolVal;
      }

      return null;
    }

    /// <summary>
    /// Updates result from target, or the default if that is null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    /// <param name="defaultVal">Default value to apply to result, if the key is unable to yield results</param>
    /// <param name="result">Value result from the function, passed by reference</param>
    /// <returns>true if the target succeeded, false otherwise</returns>
    public static bool GetBoolOrDefault(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict, bool defaultVal, out bool result) {
      // Callers such as IvrTransfer.Validate use the return value, not result, to tell an explicit
      // setting from the default.
      bool? value = GetSafeBool(ivrConfigKey, configDict);
      if (value != null) {
        result = value.Value;
        return true;
      }
      else {
        result = defaultVal;
        return false;
      }
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static string GetSafeString(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      // A missing key or a null entry gives null, the same as an entry whose StringVal is null.
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.StringVal;
      }

      return null;
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static List<string> GetSafeStringList(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      // Same lookup rules as GetSafeString, applied to StringList.
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.StringList;
      }

      return null;
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static Dictionary<string, string> GetSafeStringDict(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.StringDict;
      }

      return null;
    }

    /// <summary>
    /// Returns the value getter iff it is available for the key. Otherwise, returns null.
    /// </summary>
    /// <param name="ivrConfigKey">A valid IvrConfigKeyName entry</param>
    /// <param name="configDict">Configuration ConfigValueObject Static Typed Dictionary (invisible to callers of the Ivr.Tree.Ivr.Platform.Node hierarchy!)</param>
    public static Dictionary<string, Dictionary<string, ConfigValueObject>> GetSafeStringDictDict(string ivrConfigKey, Dictionary<string, ConfigValueObject> configDict) {
      ConfigValueObject value;
      if (configDict.TryGetValue(ivrConfigKey, out value) && value != null) {
        return value.StringDictDict;
      }

      return null;
    }

    #endregion
  }
}
