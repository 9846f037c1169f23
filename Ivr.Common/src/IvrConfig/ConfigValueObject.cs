/*
 * Holds one configuration value as a tagged union: ValueType says which of the seven typed
 * properties carries the data, and the helper's Create overloads fill in only that one.
 */
using System;
using System.Collections.Generic;

namespace Ivr.Common.IvrConfig
{
    public class ConfigValueObject
    {
        public ConfigValueTypes ValueType { get; set; }

        public String StringVal { get; set; }

        public int? IntVal { get; set; }

        public long? LongVal { get; set; }

        public bool? BoolVal { get; set; }

        public List<String> StringList { get; set; }

        public Dictionary<String, String> StringDict { get; set; }

        public Dictionary<String, Dictionary<String, ConfigValueObject>> StringDictDict { get; set; }
    }
}
