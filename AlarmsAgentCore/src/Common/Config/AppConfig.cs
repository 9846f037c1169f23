/*
 * Lazily reads the System section of the running executable's configuration file once per process
 * and hands it out through Instance.
 */
using NLog;
using System;
using System.Configuration;

namespace AlarmsAgent.Common.Config
{
    /// <summary>
    /// Process-wide singleton over the "System" section of the host program's configuration file.
    /// </summary>
    public sealed class AppConfig
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private static volatile AppConfig _instance;
        private static readonly object _syncRoot = new object();

        public SystemConfig SystemConfig { get; }

        private AppConfig()
        {
            Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // A missing section throws ConfigurationErrorsException, and a section of another type
            // throws InvalidCastException.
            SystemConfig = (SystemConfig)configuration.GetSection("System")
                ?? throw new ConfigurationErrorsException("Null configuration section: System");
        }

        public static AppConfig Instance
        {
            get
            {
                // Double-checked locking: the volatile field lets the unlocked read see a fully
                // built instance, and the second check inside the lock stops two threads from each
                // building one.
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
                                log.Fatal(e, "Configuration error");
                                // _instance stays null, so the next access tries again.
                                throw;
                            }
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
