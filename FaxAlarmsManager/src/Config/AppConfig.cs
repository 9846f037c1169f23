/*
 * Keeps one process-wide object that opens the executable's configuration file, reads its "System"
 * section as a SystemConfig and logs the loaded values. Instance creates it on first use with
 * double-checked locking, and the constructor runs Refresh, which reopens the file and replaces
 * the held section each time. Save writes pending changes to the file and then calls Refresh.
 * Errors in loading or saving are logged and rethrown to the caller.
 */
using FaxAlarmsManager.Extensions;
using NLog;
using System;
using System.Configuration;

namespace FaxAlarmsManager.Config
{
    internal sealed class AppConfig
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Volatile so a thread that skips the lock sees a fully published instance rather than a
        /// partly written reference.
        /// </summary>
        private static volatile AppConfig _instance = null;
        private static object _syncRoot = new Object();

        private Configuration _configuration;

        private SystemConfig _systemConfig;
        public SystemConfig SystemConfig { get { return _systemConfig; } }

        private AppConfig()
        {
            Refresh();
        }

        public void Refresh()
        {
            _configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

            string sectionName = null;
            try
            {
                sectionName = "System";
                _systemConfig = (SystemConfig)_configuration.GetSection(sectionName);
                if (_systemConfig == null)
                {
                    // GetSection gives null when no section of that name exists, so a missing
                    // section becomes an error here rather than a null SystemConfig later.
                    throw new ConfigurationErrorsException("Null configuration section: " + sectionName);
                }
                _systemConfig.LogValues();
            }
            catch (Exception ex)
            {
                log.FatalException(ex, "Error getting configuration section: '{0}'", sectionName);
                throw;
            }
        }

        public static AppConfig Instance
        {
            get
            {
                // double-checked locking pattern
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
                            catch (Exception e)
                            {
                                log.Fatal(e, @"Configuration error");
                                // On failure _instance stays null, so the next access to Instance
                                // tries the load again.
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
                // Minimal mode writes only settings that differ from inherited values; the Refresh
                // that follows replaces _systemConfig, so a SystemConfig reference taken before
                // the save no longer tracks the file.
                _configuration.Save(ConfigurationSaveMode.Minimal);
                log.Info("Saving new configuration settings");
                Refresh();
            }
            catch (Exception e)
            {
                log.Error(e, @"Configuration save error");
                throw;
            }
        }
    }
}
