using System.Net.Mail;
using F2MHelper;

namespace Fax_To_Email
{
    /// <summary>
    /// Builds the e-mail of a received fax: to its recipient with the user template, or to the
    /// administrator with the admin template. The subject symbols are set when
    /// SEND_NUMBER_SUBJECT_ADD_PRE_SYMBOL is on.
    /// </summary>
    public class F2MCustomize
    {
        private static readonly F2MCustomize _instance = new F2MCustomize();

        public static F2MCustomize Instance { get { return _instance; } }

        public string symbol_ok { get; private set; }
        public string symbol_failed { get; private set; }

        private F2MCustomize()
        {
            bool symbols = Configurations.Instance.GetBool(ConfigOptionalNames.SEND_NUMBER_SUBJECT_ADD_PRE_SYMBOL);
            symbol_ok = symbols ? " " + '✔' + " " : "";
            symbol_failed = symbols ? " " + '✘' + " " : "";
        }

        public Email GetEmail(FaxXml fax, bool admin)
        {
            Configurations config = Configurations.Instance;
            EmailCustomizationBase customization = admin ? (EmailCustomizationBase)AdminCustomization.Instance : EmailCustomization.Instance;
            string to = admin ? config.GetString(ConfigRequiredNames.DEFAULT_SYSTEM_EMAIL) : fax.Email;
            MailAddress from = new MailAddress(config.GetString(ConfigOptionalNames.EMAIL_FROM), config.GetString(ConfigOptionalNames.EMAIL_FROM_DISPLAY_NAME));
            Email email = new Email(fax) { Mail = new MailMessage(from, new MailAddress(to, admin ? "" : fax.UserName)) };
            email.SetMailMessage(customization.GetSubject(fax), customization.GetBody(fax));
            return email;
        }
    }
}
