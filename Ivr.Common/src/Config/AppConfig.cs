/*
 * Loads the executable's configuration file once per process and exposes four typed sections from
 * it: System, IvrGlobal, SystemRestricted and MongoDB. A lazily created shared instance holds
 * them. Refresh opens the file, casts each section, fails on any that is absent and logs its
 * values. The constructor runs Refresh, so the first read of Instance does the whole load. Save
 * writes edited section values back through the same Configuration object and then calls Refresh
 * to reload them.
 */
using System;
using System.Configuration;
using Ivr.Common.Extensions;
using NLog;

namespace Ivr.Common.Config
{
    public sealed class AppConfig
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Marked volatile so that the unlocked null check in Instance sees a fully constructed
        /// object once another thread has published it.
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new object();

        /// <summary>
        /// Kept between calls because Save must write through the same Configuration object whose
        /// sections callers edited.
        /// </summary>
        private System.Configuration.Configuration _configuration;

        private SystemConfig _systemConfig;
        public SystemConfig SystemConfig
        {
            get { return _systemConfig; }
        }

        private SystemRestrictedConfig _systemRestrictedConfig;
        public SystemRestrictedConfig SystemRestrictedConfig
        {
            get { return _systemRestrictedConfig; }
        }

        private IvrGlobalConfig _ivrGlobalConfig;
        public IvrGlobalConfig IvrGlobalConfig
        {
            get { return _ivrGlobalConfig; }
        }

        private MongoDBConfig _mongoDBConfig;
        public MongoDBConfig MongoDBConfig
        {
            get { return _mongoDBConfig; }
        }

        private AppConfig()
        {
            Refresh();
        }

        public void Refresh()
        {            
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            // Set before each lookup so the catch block can name the section that was missing. An
            // InvalidCastException from a section of the wrong type is reported under the same
            // name.
            string sectionName = null;
            try
            {
                // Sections load in a fixed order, and each field is assigned before its null
                // check. A failure on a later section therefore leaves the earlier fields already
                // replaced by the new load.
                sectionName = "System";
                _systemConfig = (SystemConfig)_configuration.GetSection(sectionName);
                if (_systemConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                _systemConfig.LogValues();

                sectionName = "IvrGlobal";
                _ivrGlobalConfig = (IvrGlobalConfig)_configuration.GetSection(sectionName);
                if (_ivrGlobalConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                _ivrGlobalConfig.LogValues();

                sectionName = "SystemRestricted";
                _systemRestrictedConfig = (SystemRestrictedConfig)_configuration.GetSection(sectionName);
                if (_systemRestrictedConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                SystemRestrictedConfig.LogValues();

                sectionName = "MongoDB";
                _mongoDBConfig = (MongoDBConfig)_configuration.GetSection(sectionName);
                if (_mongoDBConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }

                MongoDBConfig.LogValues();
            }
            catch (Exception ex)
            {
                // Uses the NlogExtensions overload that takes the exception first. The exception
                // is rethrown, so a bad file stops the first Instance read, or the reload inside
                // Save.
                log.FatalException(ex, "Error getting configuration section: '{0}'", sectionName);
                throw;
            }
        }

        public static AppConfig Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance is
                // built, and the inner check stops a thread that waited on the lock from building
                // a second one.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                // If construction throws, _instance stays null, so the next read
                                // of Instance attempts the whole load again.
                                _instance = new AppConfig();
                            }
                            catch (Exception ex)
                            {
                                log.FatalException("Configuration error", ex);
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        public void Save()
        {
            try
            {
                // Minimal mode writes only properties that differ from their inherited values, not
                // every section property.
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");
                // Reloads so that the section properties return objects read back from the saved
                // file.
                Refresh();
            }
            catch (Exception ex)
            {
                // Errors from saving or from the reload are logged and not rethrown, so the caller
                // gets no exception from a failed Save.
                log.ErrorException("Configuration save error", ex);
            }
        }
    } 
}
