/*
 * Defines the five optional settings of the "System" section, each with a default from its
 * ConfigurationProperty attribute and read or written through the ConfigurationSection indexer.
 * AppConfig loads this section, and the reflection helpers in CustomConfigurationSection find
 * these properties by name.
 */
using System;
using System.Configuration;

namespace IvrReportsService.Config
{
    class SystemConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Each key constant is used in both the attribute and the indexer, so the declared key and
        /// the lookup always match; the key is also the attribute name expected in the config file.
        /// </summary>
        private const String s_listeningUrl = "listeningUrl";
        private const String s_scheduleTaskTime = "scheduleTaskTime";
        private const String s_ageoutAgentPresenceDays = "ageoutAgentPresenceDays";
        private const String s_ageoutCdrDays = "ageoutCdrDays";
        private const String s_ageoutCacheFilesDays = "ageoutCacheFilesDays";

        [ConfigurationProperty(s_listeningUrl, IsRequired = false, DefaultValue = "http://localhost:8866/")]
        public String listeningUrl
        {
            get
            {
                return (String)this[s_listeningUrl];
            }
            set
            {
                this[s_listeningUrl] = value;
            }
        }

        /// <summary>
        /// Stored as a string; nothing in this class checks its format.
        /// </summary>
        [ConfigurationProperty(s_scheduleTaskTime, IsRequired = false, DefaultValue = "00:05")]
        public String scheduleTaskTime
        {
            get
            {
                return (String)this[s_scheduleTaskTime];
            }
            set
            {
                this[s_scheduleTaskTime] = value;
            }
        }

        /// <summary>
        /// The three ageout settings default to 30, 60 and 90 days when the file leaves them out.
        /// </summary>
        [ConfigurationProperty(s_ageoutAgentPresenceDays, IsRequired = false, DefaultValue = 30)]
        public int ageoutAgentPresenceDays
        {
            get
            {
                // The cast holds because the property is declared as int, so both the default and
                // values read from the file are held as int.
                return (int)this[s_ageoutAgentPresenceDays];
            }
            set
            {
                this[s_ageoutAgentPresenceDays] = value;
            }
        }

        [ConfigurationProperty(s_ageoutCdrDays, IsRequired = false, DefaultValue = 60)]
        public int ageoutCdrDays
        {
            get
            {
                return (int)this[s_ageoutCdrDays];
            }
            set
            {
                this[s_ageoutCdrDays] = value;
            }
        }
        [ConfigurationProperty(s_ageoutCacheFilesDays, IsRequired = false, DefaultValue = 90)]
        public int ageoutCacheFilesDays
        {
            get
            {
                return (int)this[s_ageoutCacheFilesDays];
            }
            set
            {
                this[s_ageoutCacheFilesDays] = value;
            }
        }


    }


}
