/*
 * Two configuration sections for the IVR system. SystemConfig holds backup timing and retention,
 * MOH and prompt file size limits, test call length, endpoint discovery and SIP proxy check
 * intervals, an NLog network layout, extra headers and CDR generation. SystemRestrictedConfig
 * holds the application id, user agent, listening URL, backup folder, activity history and weak
 * reference limits, and the prompt and music folder names. Every property uses the same string
 * constant for its ConfigurationProperty attribute and its indexer key, so an attribute missing
 * from the file yields the DefaultValue.
 */
using System.Configuration;

namespace Ivr.Common.Config
{
    public class SystemConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Public, unlike the other keys, so code outside the class can refer to this attribute
        /// name.
        /// </summary>
        public const string s_backupHours = "backupHours";

        private const string i_numOfBackupsSave = "numOfBackupsSave";
        private const string b_enableBackup = "enableBackup";
        private const string s_mohMaxFileSize = "mohMaxFileSize";
        private const string s_promptMaxFileSize = "promptMaxFileSize";
        private const string c_testCallDurationMiliseconds = "testCallDurationMiliseconds";
        private const string s_maxEndpointDiscoverySeconds = "maxEndpointDiscoverySeconds";
        private const string s_sipProxyCheckSeconds = "sipProxyCheckSeconds";
        private const string s_nlogNetworkLayout = "nlogNetworkLayout";
        private const string s_extraHeaders = "extraHeaders";
        private const string b_generateCDR = "generateCDR";


        /// <summary>
        /// The default is the text 02:52, and nothing here parses it, so any string is accepted at
        /// this level.
        /// </summary>
        [ConfigurationProperty(s_backupHours, DefaultValue = "02:52", IsRequired = false)]
        public string backupHours
        {
            get { return (string)this[s_backupHours]; }
            set { this[s_backupHours] = value; }
        }


        //The number of Backups ot Save
        [ConfigurationProperty(i_numOfBackupsSave, DefaultValue = 3, IsRequired = false)]
        [IntegerValidator(MinValue = 1)]
        public int numOfBackupsSave
        {
            // The IntegerValidator rejects values below 1 when the section is validated, so
            // configuration cannot ask for zero backups. The default is 3.
            get { return (int)this[i_numOfBackupsSave]; }
            set { this[i_numOfBackupsSave] = value; }
        }

        /// Enable Backup
        [ConfigurationProperty(b_enableBackup, DefaultValue = true, IsRequired = false)]
        public bool enableBackup
        {
            get { return (bool)this[b_enableBackup]; }
            set { this[b_enableBackup] = value; }
        }

        // Max MOH file size
        [ConfigurationProperty(s_mohMaxFileSize, DefaultValue = (long)20 * 1024 * 1024, IsRequired = false)]//Default=20M
        public long mohsMaxFileSize
        {
            // The property is named mohsMaxFileSize, but its attribute key is mohMaxFileSize. The
            // default is 20 * 1024 * 1024 = 20971520 bytes. The (long) cast makes the default a
            // long, which matches the unboxing here, because a boxed int cannot be unboxed as
            // long.
            get { return (long)this[s_mohMaxFileSize]; }
            set { this[s_mohMaxFileSize] = value; }
        }

        // Max Prompt file size
        [ConfigurationProperty(s_promptMaxFileSize, DefaultValue = (long)5 * 1024 * 1024, IsRequired = false)]//Default=5M
        public long promptMaxFileSize
        {
            // The default is 5 * 1024 * 1024 = 5242880 bytes, a quarter of the MOH limit. It is
            // kept as a long for the same unboxing reason.
            get { return (long)this[s_promptMaxFileSize]; }
            set { this[s_promptMaxFileSize] = value; }
        }

        [ConfigurationProperty(c_testCallDurationMiliseconds, DefaultValue = 60000, IsRequired = false)]
        public int TestCallDurationMiliseconds
        {
            // This uses base[...] where the other properties use this[...]. The class declares no
            // indexer of its own, so both reach the same inherited indexer. The default of 60000
            // ms is 60 seconds.
            get { return (int)base[c_testCallDurationMiliseconds]; }
            set { base[c_testCallDurationMiliseconds] = value; }
        }

        [ConfigurationProperty(s_maxEndpointDiscoverySeconds, DefaultValue = 60, IsRequired = false)]
        public int maxEndpointDiscoverySeconds
        {
            get { return (int)this[s_maxEndpointDiscoverySeconds]; }
            set { this[s_maxEndpointDiscoverySeconds] = value; }
        }

        //The number of seconds between check of sip proxy
        [ConfigurationProperty(s_sipProxyCheckSeconds, DefaultValue = 300, IsRequired = false)]
        [IntegerValidator(MinValue = 0, MaxValue = 21600)]
        public int sipProxyCheckSeconds
        {
            // The allowed range is 0 to 21600 seconds, which is up to 6 hours. The default of 300
            // is 5 minutes.
            get { return (int)this[s_sipProxyCheckSeconds]; }
            set { this[s_sipProxyCheckSeconds] = value; }
        }

        [ConfigurationProperty(s_nlogNetworkLayout, DefaultValue = "${longdate} ${level} ${message} ${exception:format=Message}${newline}", IsRequired = false)]
        public string nlogNetworkLayout
        {
            get
            {
                // The value is read with ToString() instead of a cast. The default uses NLog
                // layout syntax: date, level, message and the exception message, ending in a
                // newline.
                return this[s_nlogNetworkLayout].ToString();
            }
            set
            {
                this[s_nlogNetworkLayout] = value;
            }
        }

        [ConfigurationProperty(s_extraHeaders, DefaultValue = "", IsRequired = false)]
        public string extraHeaders
        {
            get
            {
                // The default is empty, and the format of the text is not checked here.
                return this[s_extraHeaders].ToString();
            }
            set
            {
                this[s_extraHeaders] = value;
            }
        }

        // Generate CDR
        [ConfigurationProperty(b_generateCDR, DefaultValue = false, IsRequired = false)]
        public bool generateCDR
        {
            get { return (bool)this[b_generateCDR]; }
            set { this[b_generateCDR] = value; }
        }
    }

    /// <summary>
    /// A second section built on the same key-constant pattern, holding ids, URLs, paths and
    /// limits.
    /// </summary>
    public class SystemRestrictedConfig : CustomConfigurationSection
    {
        private const string s_applicationId = "applicationId";
        private const string s_userAgent = "userAgent";

        private const string s_listeningUrl = "listeningUrl";
        private const string s_backupLocation = "backupLocation";

        private const string s_maxActivityHistoryEntries = "maxActivityHistoryEntries";
        private const string s_maxWeakReferenceTrack = "maxWeakReferenceTrack";
        /// <summary>
        /// Prompts Directory Name
        /// </summary>
        public const string s_promptsDirName = "PromptsDirName";
        /// <summary>
        /// Mohs Directory Name
        /// </summary>
        public const string s_mohsDirName = "MohsDirName";

        [ConfigurationProperty(s_applicationId, DefaultValue = "urn:application:ivr", IsRequired = false)]
        public string applicationId
        {
            get { return (string)this[s_applicationId]; }
            set { this[s_applicationId] = value; }
        }

        [ConfigurationProperty(s_userAgent, DefaultValue = "IVR", IsRequired = false)]
        public string userAgent
        {
            get { return (string)this[s_userAgent]; }
            set { this[s_userAgent] = value; }
        }

        [ConfigurationProperty(s_listeningUrl, DefaultValue = "http://localhost:8888/", IsRequired = false)]
        public string listeningUrl
        {
            get { return (string)this[s_listeningUrl]; }
            set { this[s_listeningUrl] = value; }
        }

        /// <summary>
        /// Exposes the private backupLocation key text, so callers can name the attribute without
        /// copying the string.
        /// </summary>
        public string BackupLocationPropertyName
        {
            get { return s_backupLocation; }
        }

        [ConfigurationProperty(s_backupLocation, DefaultValue = ".\\IvrBackup", IsRequired = false)]
        public string backupLocation
        {
            // The default is .\IvrBackup, a relative path; the C# literal doubles the backslash.
            get { return (string)this[s_backupLocation]; }
            set { this[s_backupLocation] = value; }
        }

        [ConfigurationProperty(s_maxActivityHistoryEntries, DefaultValue = 500, IsRequired = false)]
        public int MaxActivityHistoryEntries
        {
            get { return (int)this[s_maxActivityHistoryEntries]; }
            set { this[s_maxActivityHistoryEntries] = value; }
        }

        [ConfigurationProperty(s_maxWeakReferenceTrack, DefaultValue = 0, IsRequired = false)]
        public int MaxWeakReferenceTrack
        {
            // The default of 0 is treated as disabled by IsMaxWeakReferenceEnabled.
            get { return (int)this[s_maxWeakReferenceTrack]; }
            set { this[s_maxWeakReferenceTrack] = value; }
        }

        [ConfigurationProperty(s_promptsDirName, DefaultValue = "Prompt", IsRequired = false)]
        public string PromptsDirName
        {
            // PromptsDirName and MohsDirName are public keys that start with a capital letter,
            // unlike the others. Their defaults are Prompt and Music.
            get { return (string)this[s_promptsDirName]; }
            set { this[s_promptsDirName] = value; }
        }

        [ConfigurationProperty(s_mohsDirName, DefaultValue = "Music", IsRequired = false)]
        public string MohsDirName
        {
            get { return (string)this[s_mohsDirName]; }
            set { this[s_mohsDirName] = value; }
        }

        public bool IsMaxWeakReferenceEnabled
        {
            // True only for a positive limit; zero or any negative value counts as disabled.
            get { return this.MaxWeakReferenceTrack > 0; }
        }
    }
}
