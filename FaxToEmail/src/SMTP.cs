/*
 * Singleton holding SMTP connection settings read from configuration. Host and port are required
 * settings, while the user name, password, SSL switch and default-credentials switch are optional.
 */
using System;
using System.Text;
using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    //for single thread
    public class SMTP : SMTPBase
    {
        #region Fields

        private static readonly SMTP _instance = new SMTP();

        #endregion

        #region Ctor

        private SMTP()
        { }

        #endregion

        #region Properties

        public static SMTP Instance { get { return _instance; } 
        }

        #endregion

        #region Protected Methods

        protected override void Init()
        {
            base.Init();

            try{
                Configurations config = Configurations.Instance;

                Host = config.GetString(ConfigRequiredNames.SMTP_SERVER);
                Port = config.GetInt(ConfigRequiredNames.SMTP_SERVER_PORT);
                SMTP_UN = config.GetString(ConfigOptionalNames.SMTP_SERVER_UN);
                SMTP_PASW = config.GetString(ConfigOptionalNames.SMTP_SERVER_PASSWORD);
                // Any value above zero turns the switch on; zero or a negative value leaves it
                // off.
                SMTP_ENABLE_SSL = config.GetInt(ConfigOptionalNames.SMTP_SERVER_ENABLE_SSL) > 0;
                SMTP_USE_DEFAULT_CREDENTIALS = config.GetInt(ConfigOptionalNames.SMTP_SERVER_USE_DEFAULT_CREDENTIAL) > 0;
            }
            catch (Exception e)
            {
                // Settings read before a failure keep their values, and the remaining ones are not
                // set by this method.
                logger.Error("Failed to init. Error: '{0}'.", e.Message);
            }
        }

        #endregion
    }
}
