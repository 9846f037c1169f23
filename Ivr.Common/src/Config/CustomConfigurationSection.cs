/*
 * Base class for typed configuration sections that adds access to their properties by name through
 * reflection. The constructor collects each public property's validator attribute into a
 * dictionary that Validate consults. The listing and value methods let callers enumerate settings
 * and read or write them by name, and GetDefaultValue reports a property's declared default.
 * LogValues writes the section's properties to the log, separating defaults from overridden
 * values; AppConfig calls it after loading each section.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using NLog;

namespace Ivr.Common.Config
{
    public class CustomConfigurationSection : ConfigurationSection
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Maps a property name to its validator instance, filled once in the constructor from
        /// attributes such as IntegerValidator and RegexStringValidator.
        /// </summary>
        protected Dictionary<string, ConfigurationValidatorBase> _validatorsDict;

        /// <summary>
        /// DeclaredOnly limits lookups to properties declared on the concrete section class, so
        /// members inherited from ConfigurationSection are never listed, read or set through these
        /// flags.
        /// </summary>
        protected BindingFlags _reflectionFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public;
        protected BindingFlags _reflectionNonPublicflags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic;

        public CustomConfigurationSection()
        {
            _validatorsDict = new Dictionary<string, ConfigurationValidatorBase>();
            // GetProperties() with no flags returns public properties only. Private backing
            // properties, such as the prompt strings, therefore get no validator entry.
            var props = GetType().GetProperties();
            foreach (var prop in props)
            {
                var validatorAttribute = Attribute.GetCustomAttribute(prop, typeof(ConfigurationValidatorAttribute)) as ConfigurationValidatorAttribute;
                if (validatorAttribute != null)
                {
                    _validatorsDict.Add(prop.Name, validatorAttribute.ValidatorInstance);
                }
            }
        }

        /// <summary>
        /// Returns the public properties of the concrete class, minus those marked [Obsolete]. In
        /// IvrGlobalConfig this drops CallMaxEstablishTime.
        /// </summary>
        public PropertyInfo[] GetConfigurablePropeties()
        {
            var props = GetType().GetProperties(_reflectionFlags);
            var configurableProperties = new List<PropertyInfo>(props.Length);
            foreach (var prop in props)
            {
                var deprecatedAttribute = Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) as ObsoleteAttribute;
                if (deprecatedAttribute == null)
                {
                    configurableProperties.Add(prop);
                }
            }
            return configurableProperties.ToArray();
        }

        /// <summary>
        /// Applies the same filter to non-public declared properties, which returns the private
        /// string properties that back the list-typed prompts.
        /// </summary>
        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {
            var props = GetType().GetProperties(_reflectionNonPublicflags);
            var configurableProperties = new List<PropertyInfo>(props.Length);
            foreach (var prop in props)
            {
                var deprecatedAttribute = Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) as ObsoleteAttribute;
                if (deprecatedAttribute == null)
                {
                    configurableProperties.Add(prop);
                }
            }
            return configurableProperties.ToArray();
        }

        public PropertyInfo GetConfigurablePropety(string name)
        {
            return GetType().GetProperty(name, _reflectionFlags);
        }

        /// <summary>
        /// For an unknown or non-public name, GetProperty returns null, so this throws
        /// NullReferenceException.
        /// </summary>
        public object GetValue(string name)
        {
            return GetType().GetProperty(name, _reflectionFlags).GetValue(this, null);
        }

        /// <summary>
        /// Neither converts nor validates the value. It must already be of the property's type or
        /// reflection throws ArgumentException, and range checks happen only if the caller runs
        /// Validate first.
        /// </summary>
        public void SetValue(string name, object value)
        {
            GetType().GetProperty(name, _reflectionFlags).SetValue(this, value, null);
        }

        public void SetSingleSystemConfigData(string property, object value)
        {
            var system = AppConfig.Instance.SystemConfig;

            try
            {
                // Unlike the lookups above, this one also finds inherited public properties.
                var propInfo = GetType().GetProperty(property);
                if (propInfo == null)
                {
                    throw new ArgumentException(string.Format("invalid property: '{0}' of section '{1}'", property, "System"));
                }

                object newValue;
                if (propInfo.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts a member name or a number, so a string such as "99"
                    // parses even when no member has that value. The IsDefined check below rejects
                    // such a value.
                    newValue = Enum.Parse(propInfo.PropertyType, value.ToString());

                    if (!Enum.IsDefined(propInfo.PropertyType, newValue))
                    {
                        throw new ArgumentException(string.Format("Cannot convert '{0}' to '{1}'", value.ToString(), propInfo.PropertyType.Name));
                    }
                }
                else
                {
                    // Converts IConvertible inputs; for example, the string "4000" becomes int
                    // 4000 for an int property. An unconvertible value throws FormatException or
                    // InvalidCastException.
                    newValue = Convert.ChangeType(value, propInfo.PropertyType);
                }

                propInfo.SetValue(this, newValue, null);
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception ex)
            {
                log.WarnException("SetConfigData error", ex);
                // Rethrown after the warning so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Returns the DefaultValue of the property's ConfigurationProperty attribute. Returns null
        /// when the property is not public or has no such attribute.
        /// </summary>
        public virtual object GetDefaultValue(string propertyName)
        {
            var propInfo = GetType().GetProperty(propertyName);
            if (propInfo != null)
            {
                var configurationPropertyAttribute = Attribute.GetCustomAttribute(propInfo, typeof(ConfigurationPropertyAttribute)) as ConfigurationPropertyAttribute;
                if (configurationPropertyAttribute != null)
                {
                    return configurationPropertyAttribute.DefaultValue;
                }
            }

            return null;
        }

        /// <summary>
        /// A name with no validator means any value is accepted. Otherwise the validator throws on
        /// a bad value, e.g. 500 for SilenceTimeOut, whose range is 1000 to 30000.
        /// </summary>
        public void Validate(string propertyName, object value)
        {
            ConfigurationValidatorBase validator;

            if (_validatorsDict.TryGetValue(propertyName, out validator))
            {
                validator.Validate(value);
            }
        }

        public void LogValues()
        {
            var sectionName = SectionInformation.Name;
            var properties = ElementInformation.Properties;
            log.Debug("Configuration section: '{0}' source: '{1}'", sectionName, ElementInformation.Source);

            foreach (PropertyInformation pi in properties)
            {
                var name = pi.Name;
                var value = pi.Value;

                // Default-origin values go to Debug. Values read from the file go to Info only
                // when they differ from the default, so a value explicitly set to its default is
                // not logged at all.
                if (pi.ValueOrigin == PropertyValueOrigin.Default)
                {
                    // this is a default value
                    log.Debug("'{0}.{1}'='{2}' (default value)", sectionName, name, value);
                }
                else if (!pi.Value.Equals(pi.DefaultValue))
                {
                    // this is an overridden value
                    log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", sectionName, name, value, pi.DefaultValue);
                }
            }
        }
    }
}
