/*
 * Enumerations and delegate types shared across the watchdog. Member names double as configuration
 * keys, and Description attributes attach a text value to a member. The delegates fix handler
 * signatures for timer and folder events. ConfigAppSettings.Init looks up app settings by
 * WatchHttpFolders member names through ToString(), so the spelling of those members is part of
 * the configuration contract.
 */
using System.ComponentModel;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Faxreceiver xml values
    /// </summary>
    public enum FaxReceiverXmlValues
    {
        needrestart
    };

    /// <summary>
    /// Values are implicit, so inserting a member shifts the numeric value of every later one.
    /// </summary>
    public enum WatchFaxElements
    {
		dir,
		days,
        action,
        deleteDir,
        cleanDir,
        runFile, 
        filePath,
        fileArgs,
        fileProcessTimeout
    }

    /// <summary>
    /// Members are read as app setting keys by name, for example serviceWaitTimeout with default 10
    /// in ConfigAppSettings.Init, so renaming a member changes which key is looked up.
    /// </summary>
    public enum WatchHttpFolders
    {
        serviceWaitTimeout,
		delete_archive_hour,
        delete_archive_after,
        check_cometrex_timeout,
        solvolia_test_send_email_timeout,
		solvolia_test_exe_dir,
		solvolia_test_send_exe_filename,
		solvolia_test_send_filename,
		solvolia_test_send_exe_args,
		solvolia_test_send_to,
		solvolia_test_send_process_timeout,
		solvolia_test_send_fax_folder,
		solvolia_test_send_fax_folder_timeout 
    }

    /// <summary>
    /// Each Description holds its member's value as a string, numbers included as text such as
    /// "9437"; SMTP_SERVER, SUCCESS_PAGE_PATH and FAILED_PAGE_PATH carry no Description.
    /// </summary>
    public enum ConfigRequiredNames
    {
        [Description(@"C:\F2MAdmin\Services\F2M\")]
        F2E_ROOT,
        [Description(@"C:\F2MAdmin\log\Watchdog")]
        LOGS_ROOT,
        [Description("9437")]
        HTTP_LISTENER_PORT,
        [Description(@"C:\F2MAdmin\F2M\test")]
        TEST_OUTPUT_PATH,
        [Description("900")]
        TEST_SEND_TIMEOUT,
        [Description("5")]
        TEST_IMAGE_SIZE,
        [Description(@"C:\Program Files (x86)\Solvolia\otf\bin")]
        TEST_FAXSENDER_DIRECTORY,
        [Description("faxsender")]
        TEST_FAXSENDER_FILE_NAME,
        [Description("-u sip:%PH_to%@%PH_IP% -f testfax.tif -o mulaw -a T38 -c sip:%PH_from%@%PH_IP%")]
        TEST_FAXSENDER_ARGS,
        [Description("testcall")]
        TEST_FAXSENDER_FROM,
        [Description("testcall")]
        TEST_FAXSENDER_TO,
        [Description(@"C:\F2MAdmin\faxsender\success")]
        SEND_SUCCEEDED_FOLDER,
        [Description(@"C:\F2MAdmin\faxsender\failed")]
        SEND_FAILED_FOLDER,
        [Description(@"C:\F2MAdmin\faxsender\send")]
        FAXSENDER_FOLDER,
        [Description("60")]
        TEST_FAXSENDER_FOLDER_TIMEOUT,
        [Description("testcall")]
        TEST_FAXSENDER_FILE_NAME_START_WITH,
        SMTP_SERVER,
        [Description("25")]
        SMTP_SERVER_PORT,
        [Description("fax.admin@mail.example")]
        DEFAULT_EMAIL,
        [Description("Fax Watchdog Service")]
        SERVICE_NAME,
        [Description(@"C:\F2MAdmin\Services\Watchdog\")]
        FWD_ROOT,
        SUCCESS_PAGE_PATH,
        FAILED_PAGE_PATH
    }

    #region Dll Enums
    /// <summary>
    /// Every delegate here except TestCallHandler takes an SSimpleTimerEventArgs. M2FLogFileTimer
    /// declares nested delegates of the same shape and raises them with a new object as sender, so
    /// handlers get nothing useful from the sender argument.
    /// </summary>
    public delegate void TestCallHandler(object o, TestCallEventArgs e);
    public delegate void PrinterTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void PrinterFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaEmailTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaEmailFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaCheckFileFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaCheckFileTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaDeleteFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaTestDeleteFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaDeleteTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaTestDeleteTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SolvoliaFolderHandler(object o, SSimpleTimerEventArgs e);

    /// <summary>
    /// Email status when failed or succeeded to send an email
    /// </summary>
    enum EmailStatus
    {
        NOTHING,
        FAILED
    };

    /// <summary>
    /// The M2FLogFileTimer member matches the name that class passes to SetProperties through
    /// GetType().Name.
    /// </summary>
    public enum AllTimers
    {
        SolvoliaCheckFile,
        SolvoliaEmailTimer,
        F2MTimer,
        SPrinter,
        M2FLogFileTimer
    };
    #endregion Dll Enums
}
