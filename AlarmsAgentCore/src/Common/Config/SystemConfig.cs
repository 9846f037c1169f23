/*
 * Exposes the System section's attributes as typed properties; each reads and writes the section's
 * value under its constant key and falls back to its default when the attribute is absent.
 */
using System.Configuration;

namespace AlarmsAgent.Common.Config
{
    /// <summary>
    /// The "System" section of the host program's configuration file.
    /// </summary>
    public class SystemConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Each constant is the attribute name in the configuration file, so renaming one changes
        /// which attribute is read.
        /// </summary>
        const string s_ServerType = "ServerType";
        /// <summary>
        /// Picks the alarms file Config/&lt;ServerType&gt;.xml and is reported as the component type.
        /// </summary>
        [ConfigurationProperty(s_ServerType, IsRequired = false, DefaultValue = "Virtual")]
        public string ServerType
        {
            // With no attribute this is Virtual, so the alarms file is Config/Virtual.xml.
            get { return (string)this[s_ServerType]; }
            set { this[s_ServerType] = value; }
        }

        const string s_ManagerRestBaseUrl = "ManagerRestBaseUrl";
        [ConfigurationProperty(s_ManagerRestBaseUrl, IsRequired = false, DefaultValue = "http://localhost:8861/")]
        public string ManagerRestBaseUrl
        {
            get { return (string)this[s_ManagerRestBaseUrl]; }
            set { this[s_ManagerRestBaseUrl] = value; }
        }

        const string s_RestClientTimeoutMiliseconds = "RestClientTimeoutMiliseconds";
        /// <summary>
        /// In milliseconds, so the default 10000 is a 10-second timeout.
        /// </summary>
        [ConfigurationProperty(s_RestClientTimeoutMiliseconds, IsRequired = false, DefaultValue = 10000)]
        public int RestClientTimeoutMiliseconds
        {
            get { return (int)this[s_RestClientTimeoutMiliseconds]; }
            set { this[s_RestClientTimeoutMiliseconds] = value; }
        }

        const string s_WaitBetweenSysInfoRequestsMiliseconds = "WaitBetweenSysInfoRequestsMiliseconds";
        /// <summary>
        /// In milliseconds, so the default 30000 is 30 seconds.
        /// </summary>
        [ConfigurationProperty(s_WaitBetweenSysInfoRequestsMiliseconds, IsRequired = false, DefaultValue = 30000)]
        public int WaitBetweenSysInfoRequestsMiliseconds
        {
            get { return (int)this[s_WaitBetweenSysInfoRequestsMiliseconds]; }
            set { this[s_WaitBetweenSysInfoRequestsMiliseconds] = value; }
        }

        const string s_WebServiceBaseUrl = "WebServiceBaseUrl";
        /// <summary>
        /// Written with https; WebServiceStarter listens on http when the manager URL is http.
        /// </summary>
        [ConfigurationProperty(s_WebServiceBaseUrl, IsRequired = false, DefaultValue = "https://localhost:8862/")]
        public string WebServiceBaseUrl
        {
            get { return (string)this[s_WebServiceBaseUrl]; }
            set { this[s_WebServiceBaseUrl] = value; }
        }
    }
}
