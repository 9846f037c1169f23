/*
 * Defines enums naming timers, email templates, required configuration settings and methods.
 * AllTimers numbers three members from 0, and F2MMethods has a single member. Each EmailTemplates
 * and ConfigRequiredNames member carries a Description attribute holding a text value.
 * EmailCustomizationBase reads EMAIL_HTML, EMAIL_2_ADMIN_HTML, TEMPLATES_PATH, COMPANY_HREF and
 * SERVICE_NAME through Configurations, and it reads FAX_SAVE_ARCHIVE as a bool.
 */
using F2MHelper;
using System.ComponentModel;

namespace Fax_To_Email
{
    public enum AllTimers
    {
        SolvoliaTimer = 0,
        ReadyTimer,
        EmailTimer
    }
    public enum EmailTemplates
    {
        [Description("email.txt")]
        email_txt = 0,
        [Description("email2admin.txt")]
        email2admin_txt
    }
    /// <summary>
    /// Member order fixes the numeric values, starting at 0 with F2E_ROOT, so inserting a member
    /// shifts every later value.
    /// </summary>
    public enum ConfigRequiredNames
    {
        [Description("C:\\F2MAdmin\\Services\\F2M\\")]
        F2E_ROOT = 0,
        [Description("C:\\F2MAdmin\\log\\F2M")]
        LOGS_ROOT,
        [Description("C:\\F2MAdmin\\Services\\F2M\\solvolia")]
        SOLVOLIA_ROOT,
        [Description("1")]
        FAX_SAVE_ARCHIVE,
        [Description("C:\\F2MAdmin\\ARCHIVE\\F2M")]
        ARCHIVE_ROOT,
        [Description("localhost")]
        SMTP_SERVER,
        [Description("25")]
        SMTP_SERVER_PORT,
        [Description("fax.admin@dorbevio.example")]
        DEFAULT_SYSTEM_EMAIL,
        [Description("9436")]
        HTTP_LISTENER_PORT,
        [Description("C:\\F2MAdmin\\templates")]
        TEMPLATES_PATH,
        [Description("C:\\F2MAdmin\\Services\\F2M\\test")]
        TEST_OUTPUT_PATH,
        [Description("email.htm")]
        EMAIL_HTML,
        [Description("email2admin.htm")]
        EMAIL_2_ADMIN_HTML,
        [Description("5")]
        TIMER_TIMEOUT,
        [Description("http://www.dorbevio.example/")]
        COMPANY_HREF,
        [Description("Mail To Fax Service")]
        SERVICE_NAME,
        [Description("pdf")]
        FAX_EXTENSION
    }
    public enum F2MMethods
    {
        getEmailRoot = 0
    }
}
