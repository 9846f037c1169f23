/*
 * Holds one shared SMTP client whose host, port, credentials and SSL and default-credential flags
 * are read from configuration in Init, after the base setup.
 */
using System;
using F2MHelper;

namespace M2FHM
{
    /// <summary>
    /// The SMTP client of the result and failure e-mails, set from configuration.
    /// </summary>
    public class SMTP : SMTPBase
    {
        private static readonly SMTP _instance = new SMTP();

        private SMTP() { }

        public static SMTP Instance { get { return _instance; } }

        protected override void Init()
        {
            // base.Init runs first, so the settings assigned below come after the base setup.
            base.Init();
            try
            {
                Configurations config = Configurations.Instance;
                Host = config.GetString(ConfigRequiredNames.SMTP_SERVER);
                Port = config.GetInt(ConfigRequiredNames.SMTP_SERVER_PORT);
                SMTP_UN = config.GetString(ConfigOptionalNames.SMTP_SERVER_UN);
                SMTP_PASW = config.GetString(ConfigOptionalNames.SMTP_SERVER_PASSWORD);
                // Any value above zero turns SSL on, and zero or a negative value leaves it off.
                SMTP_ENABLE_SSL = config.GetInt(ConfigOptionalNames.SMTP_SERVER_ENABLE_SSL) > 0;
                SMTP_USE_DEFAULT_CREDENTIALS = config.GetInt(ConfigOptionalNames.SMTP_SERVER_USE_DEFAULT_CREDENTIAL) > 0;
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so settings read before the failing call
                // stay set and the later ones are not assigned.
                logger.Error("Failed to init. Error: '{0}'.", e.Message);
            }
        }
    }
}
