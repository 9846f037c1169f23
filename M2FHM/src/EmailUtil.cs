/*
 * Singleton that builds outgoing mail messages from one sender. Init reads the sender address and
 * display name, plus the success and failure subject lines, from Configurations once. Each
 * GetMailMessage passes that sender, a single recipient, a subject and a body to
 * MailData.GetMailMessage, with null as the last argument.
 */
using System.Net.Mail;
using hMailServer;
using NLog;
using F2MHelper;


namespace M2FHM
{
    public class EmailUtil
    {
        #region Members

        public MailAddress SendFrom { get; protected set; }
        public string SubjectOk { get; protected set; }
        public string SubjectFailed { get; protected set; }

        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Declared after logger, so static initialisers, which run in text order, have already set
        /// logger when this constructor runs.
        /// </summary>
        protected static readonly EmailUtil _instance = new EmailUtil();

        #endregion

        #region c'ctor

        private EmailUtil()
        {
            Init();
        }

        public static EmailUtil Instance
        {
            get { return _instance; }
        }

        protected void Init()
        {
            Configurations conf = Configurations.Instance;

            SendFrom = MailData.GetMailAddress(
                conf.GetString(ConfigOptionalNames.SEND_FROM),
                conf.GetString(ConfigRequiredNames.SERVICE_NAME));

            SubjectOk = conf.GetString(ConfigOptionalNames.SUBJECT_OK);
            SubjectFailed = conf.GetString(ConfigOptionalNames.SUBJECT_FAILED);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Addresses the message to the source message's sender, using its From value as the
        /// recipient name.
        /// </summary>
        public MailMessage GetMailMessage(Message source, string subject, string body)
        {
            return MailData.GetMailMessage(
                SendFrom.Address,
                SendFrom.DisplayName,
                new string[] { source.FromAddress },
                source.From,
                subject,
                body,
                null);
        }
        public MailMessage GetMailMessage(string _FromAddress, string _from, string subject, string body)
        {
            return MailData.GetMailMessage(
                SendFrom.Address,
                SendFrom.DisplayName,
                new string[] { _FromAddress },
                _from,
                subject,
                body,
                null);
        }
        #endregion

    }
}
