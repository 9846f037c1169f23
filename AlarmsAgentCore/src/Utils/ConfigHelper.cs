/*
 * Turns the configurable properties of a configuration section into ConfigItem records holding a
 * name, a type description and a string value, reading each value by reflection.
 */
using NLog;
using RestModel.Response;
using System.Collections.Generic;
using System.Reflection;
using AlarmsAgent.Core.Alarms.EventViewer;
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.Alarms.PerformanceCounters;
using AlarmsAgent.Core.Alarms.Services;
using AlarmsAgent.Common.Config;
using RestModel.Response;

namespace AlarmsAgent.Core.Utils
{
    class ConfigHelper
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        public ConfigHelper()
        {
        }

        /// <summary>
        /// Produces one item per property returned by GetConfigurablePropeties, in the order it
        /// returns them.
        /// </summary>
        public List<ConfigItem> GetConfigItems(CustomConfigurationSection section)
        {
            var answer = new List<ConfigItem>();

            var configurablePropeties = section.GetConfigurablePropeties();

            foreach (var configProperty in configurablePropeties)
            {
                var item = CreateConfigItem(section,configProperty);
                answer.Add(item);
            }

            return answer;
        }


        /// <summary>
        /// The property value must not be null, since its runtime type is inspected. An enum
        /// reports "Enum:" followed by its member names joined by "|"; for example, members Low and
        /// High give "Enum:Low|High". Other values report the type's short name, such as "Int32"
        /// for an int, and Value holds ToString() of the value.
        /// </summary>
        public ConfigItem CreateConfigItem(CustomConfigurationSection section, PropertyInfo property)
        {
            var item = new ConfigItem();
            var val = property.GetValue(section, null);
            item.Name = property.Name;

            if (val.GetType().IsEnum)
            {
                item.Type = "Enum:"+ string.Join("|", val.GetType().GetEnumNames());
            }
            else
            {
                item.Type = val.GetType().Name;
            }
            
            item.Value = val.ToString();
            return item;
        }

        
    }
    
}
