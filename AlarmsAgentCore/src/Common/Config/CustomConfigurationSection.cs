using System;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace AlarmsAgent.Common.Config
{
    /// <summary>
    /// Base for configuration sections whose properties are listed by reflection.
    /// </summary>
    public class CustomConfigurationSection : ConfigurationSection
    {
        protected BindingFlags _reflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;

        /// <summary>
        /// The properties declared on the concrete section, obsolete ones left out.
        /// </summary>
        public PropertyInfo[] GetConfigurablePropeties()
        {
            return this.GetType().GetProperties(_reflectionFlags)
                .Where(prop => Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                .ToArray();
        }
    }
}
