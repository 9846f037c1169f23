/*
 * Extends ConfigurationSection with access to a subclass's settings by property name through
 * reflection: listing, reading, writing, converting loose input, looking up declared defaults and
 * running declared validators. The constructor gathers each ConfigurationValidatorAttribute into
 * _validatorsDict, which Validate consults by name. The stored flag sets include DeclaredOnly, so
 * the listing, lookup and plain get/set methods see only properties declared on the concrete
 * subclass, such as SystemConfig, not those inherited from ConfigurationSection. LogValues reports
 * what was loaded.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace FaxAlarmsManager.Config
{
    public class CustomConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Keyed by property name; properties without a validator attribute have no entry.
        /// </summary>
        protected Dictionary<string, ConfigurationValidatorBase> _validatorsDict;
        protected BindingFlags _reflectionFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly;
        protected BindingFlags _reflectionNonPublicflags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public CustomConfigurationSection()
        {
            _validatorsDict = new Dictionary<string, ConfigurationValidatorBase>();
            // Build _validatorsDict
            PropertyInfo[] configurablePropeties = this.GetType().GetProperties();
            foreach (PropertyInfo pi in configurablePropeties)
            {
                // Unlike the flag-based lookups below, the parameterless GetProperties also
                // returns inherited public properties, so validators declared on them are
                // collected too.
                ConfigurationValidatorAttribute attr = Attribute.GetCustomAttribute(pi, typeof(ConfigurationValidatorAttribute)) as ConfigurationValidatorAttribute;
                if (attr != null)
                {
                    _validatorsDict.Add(pi.Name, attr.ValidatorInstance);
                }
            }
        }

        public PropertyInfo[] GetConfigurablePropeties()
        {
            var allProps = this.GetType().GetProperties(_reflectionFlags);
            var props = new List<PropertyInfo>(allProps.Length);
            foreach (var prop in allProps)
            {
                // ignore obsolete properties
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                    props.Add(prop);
            }
            return props.ToArray();
        }

        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {
            var allProps = this.GetType().GetProperties(_reflectionNonPublicflags);
            var props = new List<PropertyInfo>(allProps.Length);
            foreach (var prop in allProps)
            {
                // ignore obsolete properties
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                    props.Add(prop);
            }
            return props.ToArray();
        }


        /// <summary>
        /// Returns null when the name is not a public instance property declared on the subclass;
        /// the match is case-sensitive.
        /// </summary>
        public PropertyInfo GetConfigurablePropety(string name)
        {
            return this.GetType().GetProperty(name, _reflectionFlags);
        }

        public object GetValue(string name)
        {
            var prop = this.GetType()
                   .GetProperty(name, _reflectionFlags);

            // An unknown name leaves prop null and this call throws NullReferenceException; the
            // value comes back boxed, without conversion.
            object ret = prop.GetValue(this, null);

            return ret;
        }

        public void SetValue(string name, object value)
        {
            var prop = this.GetType().GetProperty(name, _reflectionFlags);
            // No conversion happens here, so value must already be of the property's type;
            // SetSingleSystemConfigData handles strings and other convertible input.
            prop.SetValue(this, value, null);
        }

        public void SetSingleSystemConfigData(string property, object value)
        {
            SystemConfig sysConfig = AppConfig.Instance.SystemConfig;
            try
            {
                // This lookup uses the default binding, which also matches inherited and static
                // public properties, unlike the DeclaredOnly lookups above.
                PropertyInfo propInfo = this.GetType().GetProperty(property);
                if (propInfo == null)
                {
                    throw new ArgumentException(string.Format("invalid property: '{0}' of section '{1}'", property, "System"));
                }

                object prop;
                if (propInfo.PropertyType.IsEnum)
                {
                    // Enum.Parse accepts member names and numeric strings alike, and a numeric
                    // string parses even when no member has that value, so IsDefined catches that
                    // case: for ESeverityType, "7" parses to 7 and is rejected, while "Major"
                    // passes.
                    prop = Enum.Parse(propInfo.PropertyType, value.ToString());
                    if (!Enum.IsDefined(propInfo.PropertyType, prop))
                    {
                        throw new ArgumentException(string.Format("Cannot convert '{0}' to '{1}'", value.ToString(), propInfo.PropertyType.Name));
                    }
                }
                else
                {
                    // Converts input such as the string "15000" into 15000.0 for a double
                    // property; input that cannot be converted throws, and the catch below logs
                    // and rethrows it.
                    prop = Convert.ChangeType(value, propInfo.PropertyType);
                }

                // The change is made in memory on this section object; nothing is written to disk
                // here.
                propInfo.SetValue(this, prop, null);
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception e)
            {
                log.Warn(e, @"SetConfigData error");
                throw;
            }
        }

        /// <summary>
        /// Reads DefaultValue from the property's ConfigurationPropertyAttribute; a null result
        /// covers an unknown name, a property without that attribute and a declared default of null
        /// alike.
        /// </summary>
        public virtual object GetDefaultValue(string propertyName)
        {
            PropertyInfo prop = this.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                ConfigurationPropertyAttribute attr = Attribute.GetCustomAttribute(prop, typeof(ConfigurationPropertyAttribute)) as ConfigurationPropertyAttribute;
                if (attr != null)
                {
                    return attr.DefaultValue;
                }
            }
            return null;
        }

        public void Validate(string propertyName, object value)
        {
            // Properties with no validator are accepted without checks; a validator rejects a
            // value by throwing, which reaches the caller.
            if (_validatorsDict.TryGetValue(propertyName, out ConfigurationValidatorBase validator))
            {
                validator.Validate(value);
            }
        }

        public void LogValues()
        {
            string sectionName = SectionInformation.Name;
            PropertyInformationCollection propertyInfoCollection = this.ElementInformation.Properties;
            log.Debug("Configuration section: '{0}' source: '{1}'", sectionName, this.ElementInformation.Source);
            foreach (PropertyInformation elementInfo in propertyInfoCollection)
            {
                string name = elementInfo.Name;
                object value = elementInfo.Value;
                // Values taken from defaults are logged at Debug, while file values are logged at
                // Info only when they differ from the default, so a setting written in the file
                // with its default value produces no line.
                if (elementInfo.ValueOrigin == PropertyValueOrigin.Default)
                {
                    log.Debug("'{0}.{1}'='{2}' (default value)", sectionName, name, value);
                }
                else if (!elementInfo.Value.Equals(elementInfo.DefaultValue))
                {
                    log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", sectionName, name, value, elementInfo.DefaultValue);
                }
            }
        }
    }
}
