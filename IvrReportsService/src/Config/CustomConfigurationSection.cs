/*
 * Base for configuration sections that adds access by property name through reflection: listing,
 * reading and writing properties, converting input into a property's type, reading attribute
 * defaults and running attribute validators. The constructor builds a name-to-validator map once
 * per instance, which Validate consults later. LogValues walks the loaded section's properties and
 * reports which values came from defaults and which override them; AppConfig calls it after
 * loading each section. Lookups use the concrete subclass's type, so they see properties such as
 * those declared on SystemConfig.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.ServiceProcess;

namespace IvrReportsService.Config
{
    public class CustomConfigurationSection : ConfigurationSection
    {
        /// <summary>
        /// Keyed by property name; filled only in the constructor and read only by Validate.
        /// </summary>
        protected Dictionary<string, ConfigurationValidatorBase> _validatorsDict;
        /// <summary>
        /// DeclaredOnly limits name lookups to properties declared on the concrete section class,
        /// so public properties inherited from ConfigurationSection, such as SectionInformation,
        /// are not listed, read or written by name.
        /// </summary>
        protected BindingFlags _reflectionFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        protected BindingFlags _reflectionNonPublicflags = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        public CustomConfigurationSection()
        {
            _validatorsDict = new Dictionary<string, ConfigurationValidatorBase>();

            // pull this instance's Validator attributes
            foreach (var propInfo in this.GetType().GetProperties())
            {
                // GetProperties() without flags also returns inherited public properties; only
                // those carrying a ConfigurationValidatorAttribute get an entry, which holds the
                // validator instance the attribute supplies.
                if (Attribute.GetCustomAttribute(propInfo, typeof(ConfigurationValidatorAttribute)) is ConfigurationValidatorAttribute cva)
                {
                    _validatorsDict.Add(propInfo.Name, cva.ValidatorInstance);
                }
            }
        }
        /// <summary>
        /// Returns declared public instance properties except those marked Obsolete; for
        /// SystemConfig these are its five settings.
        /// </summary>
        public PropertyInfo[] GetConfigurablePropeties()
        {
            PropertyInfo[] props = this.GetType().GetProperties(_reflectionFlags);
            List<PropertyInfo> retVal = new List<PropertyInfo>(props.Length);
            foreach (PropertyInfo prop in props)
            {
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                {
                    retVal.Add(prop);
                }
            }

            return retVal.ToArray();
        }
        /// <summary>
        /// Same Obsolete filtering as GetConfigurablePropeties, applied to declared non-public
        /// instance properties.
        /// </summary>
        public PropertyInfo[] GetConfigurableNonPublicPropeties()
        {

            PropertyInfo[] props = this.GetType().GetProperties(_reflectionNonPublicflags);
            List<PropertyInfo> retVal = new List<PropertyInfo>(props.Length);
            foreach (PropertyInfo prop in props)
            {
                if (Attribute.GetCustomAttribute(prop, typeof(ObsoleteAttribute)) == null)
                {
                    retVal.Add(prop);
                }
            }

            return retVal.ToArray();
        }

        public PropertyInfo GetConfigurablePropety(String name)
        {
            return this.GetType().GetProperty(name, _reflectionFlags);
        }
        /// <summary>
        /// GetValue and SetValue go straight through reflection, so SetValue does no type
        /// conversion or validation; SetSingleSystemConfigData and Validate provide those steps.
        /// </summary>
        public Object GetValue(String name)
        {
            return this.GetType().GetProperty(name, _reflectionFlags).GetValue(this, null);
        }
        public void SetValue(String name, Object value)
        {
            this.GetType().GetProperty(name, _reflectionFlags).SetValue(this, value, null);
        }

        /// <summary>
        /// Setter for a single property to be used when online updates of configuration is supported.
        /// The correct Action needs to be taken on the new data.
        /// </summary>
        public void SetSingleSystemConfigData(String property, Object value)
        {
            // Reading the property makes AppConfig's singleton load before any change is applied,
            // so a configuration load failure surfaces here first.
            _ = AppConfig.Instance.SystemConfig;

            try
            {
                // Unlike the helpers above, this lookup has no binding flags, so it matches any
                // public property, inherited ones included; a name that matches nothing becomes an
                // ArgumentException.
                PropertyInfo prop = this.GetType().GetProperty(property);
                if (prop == null)
                {
                    throw new ArgumentException(String.Format("invalid property: '{0}' of section '{1}'", property, "System"));
                }

                Object newValue;
                // Enum targets are parsed by member name or number; Enum.Parse accepts any number,
                // so IsDefined then rejects e.g. "7" when no member has that value.
                if (prop.PropertyType.IsEnum)
                {
                    newValue = Enum.Parse(prop.PropertyType, value.ToString());
                    if (!Enum.IsDefined(prop.PropertyType, newValue))
                    {
                        throw new ArgumentException(String.Format("Cannot convert '{0}' to '{1}'", value.ToString(), prop.PropertyType.Name));
                    }
                }
                else
                {
                    // Other types go through Convert.ChangeType, e.g. the string "45" becomes 45
                    // for an int property such as ageoutCdrDays; input that can't convert throws,
                    // and the catch below logs and rethrows it.
                    newValue = Convert.ChangeType(value, prop.PropertyType);
                }


                // Changes only this section object; it reaches the file when this is the section
                // AppConfig holds and AppConfig.Save is then called.
                prop.SetValue(this, newValue, null);
                log.Info("SetConfigData: setting {0}.{1}={2}", "System", property, value.ToString());
            }
            catch (Exception ex)
            {
                log.ErrorException("SetConfigData error", ex);
                throw;
            }
        }

        /// <summary>
        /// Virtual so a subclass can supply defaults differently; this version returns the
        /// DefaultValue of the property's ConfigurationProperty attribute, e.g. 60 for
        /// ageoutCdrDays on SystemConfig, or null when the property or the attribute is missing.
        /// </summary>
        public virtual object GetDefaultValue(String propertyName)
        {
            PropertyInfo prop = this.GetType().GetProperty(propertyName);
            if (prop != null)
            {
                if (Attribute.GetCustomAttribute(prop, typeof(ConfigurationPropertyAttribute)) is ConfigurationPropertyAttribute cpa)
                {
                    return cpa.DefaultValue;
                }
            }
            return null;
        }

        public void Validate(String propertyName, Object value)
        {
            // Properties without a validator attribute have no entry and pass with no check; a
            // failing validator throws from chkr.Validate.
            if (_validatorsDict.TryGetValue(propertyName, out ConfigurationValidatorBase chkr))
            {
                chkr.Validate(value);
            }
        }


        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public void LogValues()
        {
            String name = SectionInformation.Name;
            PropertyInformationCollection props = ElementInformation.Properties;

            log.Debug("Configuration section: '{0}' source: '{1}'", name, ElementInformation.Source);

            foreach (PropertyInformation prop in props)
            {
                String propName = prop.Name;
                Object value = prop.Value;

                // Default origin means the file did not set the property; for any other origin an
                // Info line is written only when the value differs from the default, so
                // ageoutCdrDays set to 60 logs nothing while 45 logs an override of 60.
                switch (prop.ValueOrigin)
                {
                    case PropertyValueOrigin.Default:
                        log.Debug("'{0}.{1}'='{2}' (default value)", name, propName, value);
                        break;
                    default:
                        if (!prop.Value.Equals(prop.DefaultValue))
                        {
                            log.Info("'{0}.{1}'='{2}' (overriding default value '{3}')", name, propName, value, prop.DefaultValue);
                        }
                        break;
                }
            }
        }
    }

}
