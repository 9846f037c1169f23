/*
 * Supplies the SMTP connection settings for the watchdog's mail notifications through one shared
 * instance. Its Init override runs the base setup first, then copies host, port, credentials and
 * the SSL and default-credential flags from the shared configuration into the inherited
 * properties.
 */
using System;
using System.Text;
using NLog;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Send email notification for success or failed test call.
    /// </summary>
    class SMTP : SMTPBase
    {
        #region singelton
        private static readonly SMTP _instance = new SMTP();

        public static SMTP Instance { get { return SMTP._instance; } }

        private SMTP()
        {
        }
        #endregion

        protected override void Init()
        {
            base.Init();
            try
            {
                Configurations config = Configurations.Instance;
                Host = config.GetString(ConfigRequiredNames.SMTP_SERVER);
                Port = config.GetInt(ConfigRequiredNames.SMTP_SERVER_PORT);
                SMTP_UN = config.GetString(ConfigOptionalNames.SMTP_SERVER_UN);
                SMTP_PASW = config.GetString(ConfigOptionalNames.SMTP_SERVER_PASSWORD);
                // Any positive integer turns the flag on; zero or a negative value leaves it off.
                SMTP_ENABLE_SSL = config.GetInt(ConfigOptionalNames.SMTP_SERVER_ENABLE_SSL) > 0;
                SMTP_USE_DEFAULT_CREDENTIALS = config.GetInt(ConfigOptionalNames.SMTP_SERVER_USE_DEFAULT_CREDENTIAL) > 0;
            }
            catch (Exception ex)
            {
                // An exception stops the remaining assignments, so every later setting keeps
                // whatever value it held before the failing lookup.
                logger.Error("Failed to init. Error: '{0}'.", ex.Message);
            }
        }

    }
}
