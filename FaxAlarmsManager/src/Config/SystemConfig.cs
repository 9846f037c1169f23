/*
 * Typed view of the "System" section that AppConfig loads, with three optional settings, each
 * stored through the section's indexer under its constant key and falling back to the attribute's
 * default when absent from the file.
 */
using System.Configuration;

namespace FaxAlarmsManager.Config
{
    class SystemConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Defines the property names used by this configuration sections.
        /// </summary>

        const string s_listeningUrl = "listeningUrl";
        /// <summary>
        /// One constant names both the attribute and the indexer key, so getter, setter and the
        /// file attribute name stay in step; changing a key means changing only the constant.
        /// </summary>
        [ConfigurationProperty(s_listeningUrl, IsRequired = false, DefaultValue = "http://localhost:8864/")]
        public string listeningUrl
        {
            get { return (string)this[s_listeningUrl]; }
            set { this[s_listeningUrl] = value; }
        }

        const string s_monitorAgentUrl = "monitorAgentUrl";
        [ConfigurationProperty(s_monitorAgentUrl, IsRequired = false, DefaultValue = "http://localhost:8862/")]
        public string monitorAgentUrl
        {
            get { return (string)this[s_monitorAgentUrl]; }
            set { this[s_monitorAgentUrl] = value; }
        }

        const string s_faxKAInterval = "faxKAInterval";
        [ConfigurationProperty(s_faxKAInterval, IsRequired = false, DefaultValue = 30000.0)]
        public double faxKAInterval
        {
            get { return (double)this[s_faxKAInterval]; }
            set { this[s_faxKAInterval] = value; }
        }
    }
}
