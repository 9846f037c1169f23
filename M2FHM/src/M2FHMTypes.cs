/*
 * Holds the shared configuration data, singleton timers, delegate types and enumerations used by
 * the mail-to-fax folder handling code. The two settings singletons, HandleImageData and
 * RetryData, read Configurations.Instance once, when each type is first touched, and derive values
 * from those reads. Each of the two timers fires on the shared TIMER_TIMEOUT interval, raises its
 * own events to subscribers, and can also call its folder's HandleFolder directly. The delegates
 * and enums give the folder, timer, configuration, XML, database and result names that other code
 * keys on.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using F2MHelper;
using M2FHM;
using System.Web;
using System.Net.Mail;
using System.Text;
using System.Xml;



namespace M2FHM
{
    /// <summary>
    /// Singleton that decides whether image files get a text clean-up pass and a rotation pass, and
    /// which file extensions each pass accepts.
    /// </summary>
    public class HandleImageData
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both batch file paths are built from the executable's folder, so the scripts must sit
        /// next to the running program.
        /// </summary>
        public string CleanBatPath { get; protected set; }
        public string RotateBatPath { get; protected set; }
        public int MaxNameLength { get; protected set; }

        /// <summary>
        /// DefaultValue only describes a default; it does not assign the property, so the
        /// constructor's configuration reads are what set these values.
        /// </summary>
        [DefaultValue("jpg,jpeg,bmp,gif,png")]
        protected string CImages { get; set; }
        [DefaultValue("jpg,jpeg,bmp,gif,png")]
        protected string RImages { get; set; }

        [DefaultValue(null)]
        public string[] CExtensions { get; protected set; }
        [DefaultValue(null)]
        public string[] RExtensions { get; protected set; }

        [DefaultValue(false)]
        protected bool Clean { get; set; }
        [DefaultValue(false)]
        protected bool Rotate { get; set; }

        /// <summary>
        /// True only when the clean-up flag is set and GetImages returned a non-null extension
        /// list; IsRunRotate follows the same rule for rotation.
        /// </summary>
        public bool IsRunClean { get; protected set; }

        public bool IsRunRotate { get; protected set; }


        /// <summary>
        /// The constructor sets this from ROTATION_OFFSET, not from the -1 in the attribute.
        /// </summary>
        [DefaultValue(-1)]
        public int Offset { get;  protected set; }

        /// <summary>
        /// Built when the type is first used, so Configurations.Instance must be ready to answer
        /// before any member of this class is read.
        /// </summary>
        protected static readonly HandleImageData _instance = new HandleImageData();

        public static HandleImageData Instance { get { return _instance; } }

        /// <summary>
        /// Order matters here: the raw flags and strings are read first, then parsed into extension
        /// arrays, and only then combined into IsRunClean and IsRunRotate.
        /// </summary>
        protected HandleImageData()
        {
            string p = FoldersBase.GetExecutablePath();
            CleanBatPath = FoldersBase.GetPath(p, "converttextcleaner.bat");
            RotateBatPath = FoldersBase.GetPath(p, "rotate.bat");
            MaxNameLength = 20;

            Configurations c = Configurations.Instance;
            Clean = c.GetBool(ConfigOptionalNames.CLEANUP_TEXT_JOB);
            Rotate = c.GetBool(ConfigOptionalNames.ROTATE_JOB);

            CImages = c.GetString(ConfigOptionalNames.CLEAN_UP_PAGE_IMAGES);
            RImages = c.GetString(ConfigOptionalNames.ROTATE_PAGE_IMAGES);

            CExtensions = GetImages(CImages);
            RExtensions = GetImages(RImages);

            IsRunClean = Clean && CExtensions != null;
            IsRunRotate = Rotate && RExtensions != null;
            Offset = c.GetInt(ConfigOptionalNames.ROTATION_OFFSET);
        }

        /// <summary>
        /// Turns a comma-separated extension string into a lower-case array, or null when nothing
        /// usable is left.
        /// </summary>
        protected string[] GetImages(string _images)
        {
            // A null or empty setting is never an error here; it falls back to the built-in list
            // and logs a warning.
            if (String.IsNullOrEmpty(_images))
            {
                _images = "jpg,jpeg,bmp,gif,png";
                logger.Warn("Not defined the clean up text images. Use hard code default string: <jpg,jpeg,bmp,gif,png>");
            }
            try {
                _images = _images.ToLower();
                // Empty entries are dropped, so "JPG,,Png" gives ["jpg","png"], while ",," gives
                // an empty array and the method returns null.
                string[] v = _images.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                if (v.Length > 0)
                    return v;
            }
            catch (Exception e) {
                // Any exception is logged and the method falls through to return null, which turns
                // off the matching pass in the constructor.
                logger.Error("Failed to split the images string: {0}. Error: {1}.",_images, e.Message);
            }
            return null;
        }
    }

    /// <summary>
    /// Singleton holding the timer interval and the number of timer ticks that fit into the maximum
    /// retry time.
    /// </summary>
    public class RetryData
    {
        protected int _retry = 200;
        public int Timeout { get; protected set; }
        public int RetryTime { get; protected set; }
        public int RetryCount { get; protected set; }

        private RetryData()
        {
            Init();
        }

        private static readonly RetryData _instance = new RetryData();

        public static RetryData Instance { get { return _instance; } }

        /// <summary>
        /// Both values are required settings; TIMER_TIMEOUT must be non-zero or the division below
        /// throws.
        /// </summary>
        protected void Init()
        {
            RetryTime = Configurations.Instance.GetInt(ConfigRequiredNames.MAX_RETRY_TIMEOUT);
            Timeout = Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT);
            // Integer division truncates: with MAX_RETRY_TIMEOUT 120 and TIMER_TIMEOUT 10,
            // 120*60/10 gives 720; with 7 and 25, 420/25 gives 16.
            RetryCount =  RetryTime * 60 / Timeout;
        }
   }

    #region Timers

    /// <summary>
    /// Singleton timer for the sources folder, ticking at the TIMER_TIMEOUT interval.
    /// </summary>
    public class SourceTimer : SSimpleTimer
    {
        protected string SOURCE_folder;

        protected event SourceTimerHandler _timerHandler;
        protected event SourceFolderHandler _folderHandler;


        protected static readonly SourceTimer _instance = new SourceTimer();
        private SourceTimer()
        {
            Init();
        }

        public static SourceTimer Instance { get { return _instance; } }

        /// <summary>
        /// base.Init runs before SetProperties, and the timer is named after its runtime type, here
        /// "SourceTimer".
        /// </summary>
        protected override void Init()
        {
            base.Init();

            base.SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            Root = Folders.Instance.Sources;
        }
        /// <summary>
        /// Calls the source folder singleton directly with a null argument instead of going through
        /// the events.
        /// </summary>
        public override void TimerRaised()
        {
            SourceFolder.Instance.HandleFolder(null);
        }
        /// <summary>
        /// Each call adds one more subscription, so a second call without DisposeHandler in between
        /// makes every event run its handler twice.
        /// </summary>
        public override void CreateHandler()
        {
            this._timerHandler += sel.HandleTimer;
            this._folderHandler += fol.HandleFolder;
        }
        /// <summary>
        /// Removes the same two handlers that CreateHandler added; removing handlers that were
        /// never added leaves the events unchanged.
        /// </summary>
        public override void DisposeHandler()
        {
            this._timerHandler -= sel.HandleTimer;
            this._folderHandler -= fol.HandleFolder;
        }

        /// <summary>
        /// With no subscribers the event is null and nothing happens; otherwise the handlers get a
        /// fresh Object as sender and args that carry this timer.
        /// </summary>
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs v = new SSimpleTimerEventArgs(this);
            if (this._folderHandler != null)
                this._folderHandler(new Object(), v);

        }

        /// <summary>
        /// Raised on each elapsed tick, with the same null check and argument shape as
        /// RaiseFolderHandled.
        /// </summary>
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs v = new SSimpleTimerEventArgs(this);
            if (this._timerHandler != null)
                this._timerHandler(new Object(), v);
        }
    }

    /// <summary>
    /// Same pattern as SourceTimer, but rooted at the cover page folder and calling
    /// CoverPageFolders on TimerRaised.
    /// </summary>
    public class CoverPageTimer : SSimpleTimer
    {
        protected string in_folder;
        protected string mail_folder;

        protected event CPTimerHandler _timerHandler;
        protected event CPFolderHandler _folderHandler;

        protected static readonly CoverPageTimer _instance = new CoverPageTimer();
        private CoverPageTimer()
        {
            Init();
        }

        public static CoverPageTimer Instance { get { return _instance; } }

        protected override void Init()
        {
            base.Init();

            base.SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            Root = Folders.Instance.CoverPageFolder;
        }
        public override void TimerRaised()
        {
            CoverPageFolders.Instance.HandleFolder(null);
        }
        public override void CreateHandler()
        {
            this._timerHandler += sel.HandleTimer;
            this._folderHandler += fol.HandleFolder;
        }
        public override void DisposeHandler()
        {
            this._timerHandler -= sel.HandleTimer;
            this._folderHandler -= fol.HandleFolder;
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs v = new SSimpleTimerEventArgs(this);
            if (this._folderHandler != null)
                this._folderHandler(new Object(), v);

        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs v = new SSimpleTimerEventArgs(this);
            if (this._timerHandler != null)
                this._timerHandler(new Object(), v);
        }
    }


    #endregion Timers


   /// <summary>
   /// Checksums has no initializer, so it stays null until some code assigns a dictionary to it.
   /// </summary>
   internal class StructureRelatedData
    {
        internal static Dictionary<string, int> Checksums;
   }

    #region Methods (Delegates)

    /// <summary>
    /// All of these delegates share one signature, so any handler written for one fits the others;
    /// they come in pairs, one for the folder work and one for the timer tick.
    /// </summary>
    public delegate void ConvFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoOutFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoInFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoErrFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void ResourceFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SourceFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CPFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void ReadyFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void MailFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CleanFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SentFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void EmailFolderHandler(object o, SSimpleTimerEventArgs e);
    public delegate void DeleteOldFolderHandler(object o, SSimpleTimerEventArgs e);

    public delegate void ConvTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoOutTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoInTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CoErrTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void ResourceTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SourceTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CPTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void ReadyTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void MailTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void CleanTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void SentTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void EmailTimerHandler(object o, SSimpleTimerEventArgs e);
    public delegate void DeleteOldTimerHandler(object o, SSimpleTimerEventArgs e);

    #endregion Methods (Delegates)

    #region Enumerations

    /// <summary>
    /// Names for every timer in the service; these are different names from the timer classes
    /// above, such as ConverterIn.
    /// </summary>
    public enum AllTimers
    {
        MailTimer,
        ConverterIn,
        ConverterOut,
        ConverterErr,
        ConvertTimer,
        SourceTimer,
        SentTimer,
        ResourcesTimer,
        ReadyTimer,
        EmailTimer,
        CleanTimer,
        DeleteOldFoldersTimer
    }

    /// <summary>
    /// Each Description attribute holds the default text for its setting; values are read through
    /// Configurations, as RetryData does with TIMER_TIMEOUT and MAX_RETRY_TIMEOUT.
    /// </summary>
    public enum ConfigRequiredNames
    {
        [Description(@"C:\F2MAdmin\Services\M2F")]
        SERVICE_ROOT,
        [Description(@"C:\F2MAdmin\log\M2F")]
        LOGS_ROOT,
        [Description(@"DorbeVio")]
        COMPANY_NAME,
        [Description(@"http://www.dorbevio.com/")]
        COMPANY_HREF,
        [Description(@"Mail To Fax Service")]
        SERVICE_NAME,
        [Description(@"dorbevio")]
        HMAIL_ADDRESS,
        [Description(@"fax.com")]
        HMAIL_DOMAIN,
        [Description(@"9438")]
        HTTP_LISTENER_PORT,
        [Description(@"10")]
        TIMER_TIMEOUT,
        [Description(@"C:\F2MAdmin\Services\M2F\db\sqlite\m2f.db")]
        DB_PATH,
        [Description(@"120")]
        MAX_RETRY_TIMEOUT,
        [Description(@"C:\F2MAdmin\templates\coverpage.htm")]
        COVERPAGE_PATH,
        [Description(@"C:\F2MAdmin\templates\body.htm")]
        BODYPAGE_PATH,
        [Description(@"C:\F2MAdmin\templates\send_fax_result.htm")]
        SEND_RESULT_PAGE_PATH,
        [Description(@"C:\F2MAdmin\faxsender\success")]
        SEND_SUCCEEDED_FOLDER,
        [Description(@"C:\F2MAdmin\faxsender\failed")]
        SEND_FAILED_FOLDER,
        [Description(@"C:\F2MAdmin\faxsender\send")]
        FAXSENDER_FOLDER,
        [Description(@"testcall")]
        TEST_FAXSENDER_FILE_NAME_START_WITH,
        [Description(@"localhost")]
        SMTP_SERVER,
        [Description(@"25")]
        SMTP_SERVER_PORT,
        [Description(@"1")]
        FAX_SAVE_ARCHIVE,
        [Description(@"C:\F2MAdmin\ARCHIVE\M2F")]
        ARCHIVE_ROOT,
        /// <summary>
        /// The %PH_...% placeholders are tokens inside the name pattern, kept as literal text in
        /// the default.
        /// </summary>
        [Description(@"%PH_from%_%PH_to%_%PH_id%")]
        FAX_ATTACHMENT_NAME,
        /// <summary>
        /// Extensions here are separated by semicolons and in mixed case, unlike the
        /// comma-separated lower-cased lists that GetImages builds.
        /// </summary>
        [Description(@"BMP;Gif;Jpeg;Jpg;Png;Tiff;Tif;Txt;Text;Pdf;Htm;Html;Xml;Doc;docx;rtf;Ppt;pptx;Xls;xlsx;csv")]
        SUPPORTED_EXTENSIONS
    }

    /// <summary>
    /// Attribute and node names for the converter XML; the member text must match the XML exactly,
    /// including case, such as inFolder and CONFIG.
    /// </summary>
    public enum ConverterXmlAttributes
    {
        inFolder,
        outFolder,
        errorFolder,
        origFolder,
        Name,
        ID,
        jobType,
        DocumentResolution,
        DocumentPaperSize,
        ImageDevice
    }

    public enum ConverterXmlNodes
    {
        configs,
        folderConfiguration,
        CONFIG,
        inputFolders,
        FOLDER
    }

    public enum CountryCode
    {
        en,
        ar,
        ru,
        he,
        eu,
        lv,
        el,
        tr,
        th,

        vi
    }
    internal enum LicenseXmlAttributes
    {
        FaxOutUsers,
        key,
        user,
        company
    }
    internal enum LicenseXmlNodes
    {
        licenseXml,
        license,
        param,
        licenseInfo,
        Neevia,
        Belnorio
    }

    public enum M2FHMRequestParameters
    {
        serviceName,
        directory,
        days,
        fileName
    }

    public enum MailRequestParameters
    {
        id,
        status,
        from,
        to,
        subject,
        faxNumber
    }

    public enum MailServiceFolders
    {
        convert,
        list2file,
        sources,
        waiting,
        mail,
        savedMessages,
        failed,
        temp,
        coverpages
    }

    /// <summary>
    /// Outcomes of saving a message, including retry and a case that cleans resources.
    /// </summary>
    public enum MessageSaveResult
    {
        cleanResources,
        ok,
        nothing,
        retry
    }

    public enum XmlNodes
    {
        faxoutinfo,
        error
    }

    public enum FoldersEnum
    {
        SourceFolder,
        MailFolder,
        ConvertFolder,
        ReadyFolders,
        CoverPageFolders,
        ConverterErrFolder,
        ConverterInFolder,
        ConverterOutFolder,
        ConverterOrigFolder,
        ConverterTempOutFolder,
        ConverterTempInFolder,
        SentOkFolder,
        SentFailedFolder,
        FaxSenderFolder,
        TempFolders
    }

    /// <summary>
    /// Database table names; the member names are used as written.
    /// </summary>
    public enum Tablles
    {
        faxes,
        deleted,
        sent
    }

    /// <summary>
    /// Section names for the HTML templates; nothing is the last member.
    /// </summary>
    public enum CutBetweenClasses
    {
        displayFailed,
        displayResult,
        displayAttachments,
        displayPages,
        displayFaxNumbers,
        displayCoverpageBody,
        faxToOkBody,
        faxToFailedBody,
        metadataOkBody,
        metadataFailedBody,
        sentOkResultsBody,
        sentFailedResultsBody,
        nothing
    }

    public enum FolderFilesCountEnum
    {
        files,
        folders,
        total
    }

    public enum DbAction
    {
        Create,
        Select,
        Insert,
        Update,
        Remove,
        RemoveDates
    }

    /// <summary>
    /// What to do with an image file; CleanAndRotate covers the case where both passes apply, and
    /// Ignore covers neither.
    /// </summary>
    public enum HandleAction
    {
        Clean,
        Rotate,
        Rename,
        CleanAndRotate,
        Ignore
    }

    #endregion Enumerations
}
