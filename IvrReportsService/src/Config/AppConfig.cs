/*
 * Loads the application's "System" and "MongoDB" configuration sections from the executable's
 * config file and shares them through one lazily created instance. Creating the instance runs
 * Refresh, which opens the file, casts each section, throws if it is missing and logs its values.
 * Save writes edits back to the file and then calls Refresh, so afterwards the properties return
 * the sections read from the saved file. Any loading failure is logged as fatal and rethrown, so
 * callers never receive a half-loaded instance.
 */
using System;
using System.Configuration;
using System.ServiceProcess;
using FaxAlarmsManager.Extensions;
using Ivr.Common.Config;
using NLog;

namespace IvrReportsService.Config
{
    sealed class AppConfig
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Kept after Refresh so Save writes through the same Configuration object the sections
        /// came from; edits made to those section objects are what get saved.
        /// </summary>
        Configuration _configuration;
        SystemConfig _systemConfig;
        MongoDBConfig _mongoDBConfig;
        public SystemConfig SystemConfig
        {
            get { return _systemConfig; }
        }

        public MongoDBConfig MongoDBConfig
        {
            get { return _mongoDBConfig; }
        }

        // singleton
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new Object();

        private AppConfig()
        {
            this.Refresh();
        }

        public void Refresh()
        {
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);


            // Set before each section lookup so the fatal log in the catch names the section that
            // failed, e.g. 'MongoDB' when only the second lookup returns null.
            string configSectionName = null;
            try
            {
                configSectionName = "System";
                _systemConfig = (SystemConfig)_configuration.GetSection(configSectionName);

                if (_systemConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + configSectionName);
                }
                _systemConfig.LogValues();

                configSectionName = "MongoDB";
                _mongoDBConfig = (MongoDBConfig)_configuration.GetSection(configSectionName);
                if (_mongoDBConfig == null)
                {
                    throw new ConfigurationErrorsException("Null configuration section: " + configSectionName);
                }
                _mongoDBConfig.LogValues();
            }
            catch (Exception ex)
            {
                log.FatalException(ex, "Error getting configuration section: '{0}'", configSectionName);
                throw;
            }
        }

        public static AppConfig Instance
        {
            get
            {
                // Double-checked locking: the outer check skips the lock once the instance exists,
                // and the inner check stops two threads that both saw null from each building one.
                // If the constructor throws, _instance stays null and the next access tries again.
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                _instance = new AppConfig();
                            }
                            catch (Exception ex)
                            {
                                log.FatalException(ex, "Configuration error");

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
                // Minimal writes only the properties that differ from their inherited values.
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");

                // Reloads after saving; a Refresh failure also lands in this catch and is
                // rethrown.
                Refresh();
            }
            catch (Exception ex)
            {
                log.ErrorException(ex, "Configuration save error");
                throw;
            }
        }

    }


}
