/*
 * Sends the test call result e-mail and decides, from the result of the previous call, whether it
 * is needed at all. A failure always goes out, and a success goes out only right after a failure
 * or when the option asks for every result. Errors while building or sending are logged, and the
 * method then returns false.
 */
using System;
using System.IO;
using System.Net.Mail;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// E-mails the test call result to DEFAULT_EMAIL. A failure is always sent; a success only
    /// after a failure or when WATCHDOG_SEND_TESTCALL_EMAIL is set. The body is the
    /// SUCCESS_PAGE_PATH or FAILED_PAGE_PATH template when it exists.
    /// </summary>
    public class Email
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        private static readonly Email _instance = new Email();
        public static Email Instance { get { return _instance; } }

        /// <summary>
        /// Holds the outcome of the previous Send call. It is shared by every caller, because Email
        /// is a single instance.
        /// </summary>
        private EmailStatus _last = EmailStatus.NOTHING;

        public bool Send(bool isSucceed)
        {
            Configurations config = Configurations.Instance;
            // The old state is read before it is overwritten. This lets a success that follows a
            // failure still be e-mailed. For example, with the option off, the calls fail,
            // succeed, succeed send e-mails for the first two calls only.
            bool wasFailed = _last == EmailStatus.FAILED;
            // The state is updated before any e-mail is sent. A send that throws still counts as
            // reported.
            _last = isSucceed ? EmailStatus.NOTHING : EmailStatus.FAILED;
            if (isSucceed && !wasFailed && !config.GetBool(ConfigOptionalNames.WATCHDOG_SEND_TESTCALL_EMAIL))
                return false;
            try
            {
                string template = config.GetString(isSucceed ? ConfigRequiredNames.SUCCESS_PAGE_PATH : ConfigRequiredNames.FAILED_PAGE_PATH);
                string subject = Utils.FormatString("{0}: {1}", config.GetString(ConfigRequiredNames.SERVICE_NAME),
                    DllEnums.GetEnumDescription(isSucceed ? WatchTestFaxError.OK : WatchTestFaxError.FAX_TEST_FAILED));
                using (var msg = new MailMessage(config.GetString(ConfigOptionalNames.EMAIL_FROM), config.GetString(ConfigRequiredNames.DEFAULT_EMAIL)))
                {
                    msg.Subject = subject;
                    // When the template file is missing, the body is the subject text in plain
                    // text.
                    msg.IsBodyHtml = File.Exists(template);
                    msg.Body = msg.IsBodyHtml ? File.ReadAllText(template) : subject;
                    SMTP.Instance.Client.Send(msg);
                }
                logger.Info("Sent the test call result e-mail: {0}.", subject);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send the test call result e-mail. Error: '{0}'.", ex.Message);
            }
            return false;
        }
    }
}
