using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using F2MHelper.Properties.Resources;

namespace F2MHelper
{
    /// <summary>
    /// Enum helpers shared by the fax services; each service derives its own Enums from it.
    /// </summary>
    public class DllEnums
    {
        /// <summary>
        /// The member's Description text, or its name when it has none.
        /// </summary>
        public static string GetEnumDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attr = field == null ? null : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attr == null ? value.ToString() : attr.Description;
        }

        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        /// <summary>
        /// The type name and its member names, as "Type: a, b, c".
        /// </summary>
        public static string EnumToString(Type t)
        {
            return t.Name + ": " + string.Join(", ", Enum.GetNames(t));
        }

        /// <summary>
        /// The member whose Description or name equals the text, or null.
        /// </summary>
        public static object GetValueOf(Type t, string text)
        {
            foreach (Enum v in Enum.GetValues(t))
            {
                if (GetEnumDescription(v) == text)
                    return v;
            }
            foreach (Enum v in Enum.GetValues(t))
            {
                if (string.Equals(v.ToString(), text, StringComparison.OrdinalIgnoreCase))
                    return v;
            }
            return null;
        }

        /// <summary>
        /// The text kept in DllResources under the member's name.
        /// </summary>
        public static string GetResource(Enum value)
        {
            return DllResources.ResourceManager.GetString(value.ToString()) ?? value.ToString();
        }
    }
}
