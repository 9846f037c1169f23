/*
 * Runs a Windows service helper and a folder-backed email queue. Helper puts shared instances into
 * static Global slots in order: Init (configuration, alarm, service recovery), SetGlobals (socket
 * data, HTTP server), LoadHttp, LoadConfig, then LoadSmtp (folders, NLog paths and level, SMTP
 * client); Start and Stop follow. LoadSmtp reads the log level that Init stored, and Start uses
 * the HTTP server that SetGlobals stored, so that order matters. AEmailFolder sends an EmailData
 * through SMTPBase.Global; a failed email is saved as JSON in Folder/Id/Id.txt, with its
 * attachment beside it. Handle later resends each saved email until it succeeds or passes
 * MaxRetry, and raises results through the subclass's RaiseEvent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Net;
using System.Net.Mail;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.Xml.XPath;
using NLog;
using NLog.Conditions;
using NLog.Config;
using NLog.Internal;
using NLog.LayoutRenderers;
using NLog.Layouts;
using NLog.Targets;
using System.Windows.Forms;
using System.Net.Mime;
using System.Web;
using System.Management;
using PdfSharp.Drawing;
using System.Security;



using System.Web.Script.Serialization;

namespace F2MHelper
{
    /// <summary>
    /// Wires the process-wide singletons used by the email classes below, and reports setup
    /// failures to NLog, the alarm and the Windows event log.
    /// </summary>
    public class Helper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backing field for LoopFlag. Read and write it only through the property so the instance
        /// lock applies.
        /// </summary>
        private bool _LoopFlag;

        public Helper()
        {
            
        }

        /// <summary>
        /// MethodImplOptions.Synchronized on these instance accessors makes each get and set lock
        /// on this Helper, so threads don't read and write the flag at the same moment.
        /// </summary>
        public bool LoopFlag
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return this._LoopFlag;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                this._LoopFlag = value;
            }
        }

        #region Init

        /// <summary>
        /// Initializes dll components.
        /// </summary>
        /// <param name="_name_space"></param>
        /// <param name="_EventViwerName"></param>
        /// <param name="config_app"></param>
        /// <param name="alarm"></param>
        public void Init(string _name_space, string _EventViwerName, ConfigAppSettingsBase config_app, AlarmBase alarm)
        {
            // Set recovery service restart option.
            SetRecoveryOptions(_EventViwerName);

            // Set configuration instance.
            ConfigAppSettingsBase.Global = config_app;

            // Set the alarm instance.
            AlarmBase.Global = alarm;

            // Set application informations.
            AppInfo app = AppInfo.Instance();
            // AppInfo must be loaded before the Load* methods run, because their error paths read
            // AppInfo.Instance().EventViwerName to pick the event log. The same name is passed to
            // SetRecoveryOptions above as the service name for sc.
            app.Load(_name_space, _EventViwerName);
        }

        /// <summary>
        /// Sets globals instances data.
        /// </summary>
        /// <param name="socket_data"></param>
        /// <param name="http_server"></param>
        public void SetGlobals(SocketDataBase socket_data, HttpServerBase http_server)
        {
            // Set socket data instance.
            SocketDataBase.Global = socket_data;

            //set http server instance
            HttpServerBase.Global = http_server;
        }

        /// <summary>
        /// Checks that the http listener is supported.
        /// Returns false if not.
        /// </summary>
        /// <returns></returns>
        public bool LoadHttp()
        {
            
            // Returns true at once when HttpListener is supported. Otherwise the problem is sent
            // to the alarm, NLog and the event log, and the method returns false.
            logger.Info("Starting load http.");
            
            if (HttpListener.IsSupported)
                return true;

            // The reporting calls depend on the globals set by Init. If any of them throws, the
            // error is only logged and the method still returns false.
            try
            {
                string err_msg = "SMTP problem: Windows XP SP2 or Server 2003 is required to use the HttpListener class.";
                AlarmBase.Global.WriteAlarm(err_msg);
                logger.Fatal(err_msg);
                Write2EventlogErr(AppInfo.Instance().EventViwerName, err_msg);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to load HTTP. Error: '{0}'.",     ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Loads a general configurations from web admin
        /// by HTTP GET.
        /// if fail returns false
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool LoadConfig(ConfigurationsBase config)
        {
            // On the exception path err_msg stays empty. The exception text goes to the event log
            // in the catch, and the Fatal log and event-log write after it then carry an empty
            // message.
            string err_msg = string.Empty;
            try
            {
                // Set configuration instance.
                ConfigurationsBase.Global = config;

                // The Global slot is assigned before Load runs, so it stays set even when Load
                // returns false or throws.
                if (config.Load()) // Load Config
                {
                    logger.Info("Configuration loaded successfully.");
                    return true;
                }
                else
                    err_msg = "Web Admin HTTP get configuration response problem .";

            }
            catch (Exception ex)
            {
                Write2EventlogErr(AppInfo.Instance().EventViwerName, "Validation required data failed. Error: " + ex.Message);
            }
            logger.Fatal(err_msg);
            Write2EventlogErr(AppInfo.Instance().EventViwerName, err_msg);
            
            return false;
        }

        /// <summary>
        /// Sets the folders hierarchy and the SMTP
        /// settings and validates the SMTP server.
        /// </summary>
        /// <param name="folders"></param>
        /// <param name="smtp"></param>
        /// <returns></returns>
        public bool LoadSmtp(FoldersBase folders, SMTPBase smtp)
        {
            // Same pattern as LoadConfig: true only when the server validates; otherwise false
            // after Fatal and event-log reports.
            string err_msg = string.Empty;
            try
            {
                // Folders and NLog paths are set up first, so the logging that follows already
                // goes to the configured log folder.
                LoadSmtp(folders);

                // Set SMTP instance.
                SMTPBase.Global = smtp;
                // SMTPBase.Global is assigned before validation, so it holds smtp whether or not
                // IsValidServer succeeds.
                if (smtp.IsValidServer())
                {
                    // Set SMTP instance.
                    SMTPBase.Global = smtp;
                    logger.Info("Dll loaded. Start to run listener.");
                    // On success an empty alarm text is written through AlarmBase.Global.
                    AlarmBase.Global.WriteAlarm(string.Empty);
                    return true;
                }
                else
                    err_msg = "SMTP problem.";
            }
            catch (Exception ex)
            {
                Write2EventlogErr(AppInfo.Instance().EventViwerName, "Validation SMTP failed. Error: " + ex.Message);
            }
            logger.Fatal(err_msg);
            Write2EventlogErr(AppInfo.Instance().EventViwerName, err_msg);
            return false;
        }

        /// <summary>
        /// Requires Init to have run, since it reads ConfigAppSettingsBase.Global.logLevel. NLog's
        /// LogLevel.FromString throws for a name it doesn't know; the two-argument overload catches
        /// that and returns false, but a direct call lets it propagate. It returns true whenever it
        /// doesn't throw.
        /// </summary>
        public bool LoadSmtp(FoldersBase folders)
        {
            logger.Info("Start to LoadSmtp(). folders.Logs = {0}", folders.Logs);

            // Set smtp folders hierarchy instance.
            FoldersBase.Global = folders;
            NlogConfig.Instance().SetNLogPath();
            NlogConfig.Instance().SetLogLevel(NLog.LogLevel.FromString(ConfigAppSettingsBase.Global.logLevel));
            return true;
        }

        /// <summary>
        /// Recourses clearance by user.
        /// </summary>
        public void Clear()
        {
        }

        #endregion Init

        #region Start/Stop

        /// <summary>
        /// Start the dll helper.
        /// </summary>
        public void Start()
        {
            // Start gives no success signal: an exception from HttpServerBase.Global.Start is
            // logged and swallowed.
            logger.Trace("Starting DLL helper.");
            try
            {
                HttpServerBase.Global.Start();
            }
            catch (Exception ex)
            {
                logger.Error("Validation SMTP failed. Error: '{0}'.", ex.Message);
            }
        }

        /// <summary>
        /// Stop the dll helper.
        /// </summary>
        public void Stop()
        {
            logger.Trace("Stoping DLL helper.");
            try
            {
                // Disposes the shared Instances singleton. Any exception is logged and not
                // rethrown.
                Instances.Instance.Dispose();
            }
            catch (Exception ex)
            {
                logger.Error("Validation SMTP failed. Error: '{0}'.", ex.Message);
            }
        }

        #endregion Start/Stop

        #region Service

        /// <summary>
        /// Runs the Windows sc tool as "sc failure &lt;name&gt; reset= 0 actions= restart/60000".
        /// This asks the service control manager to restart the service 60000 ms (one minute) after
        /// a failure. Errors are only logged, so Init carries on either way.
        /// </summary>
        private static void SetRecoveryOptions(string serviceName)
        {
            try
            {
                int exitCode;

                using (var process = new Process())
                {
                    var startInfo = process.StartInfo;
                    startInfo.FileName = "sc";
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    // tell Windows that the service should restart if it fails
                    startInfo.Arguments = string.Format("failure \"{0}\" reset= 0 actions= restart/60000", serviceName);

                    process.Start();
                    // WaitForExit blocks until sc finishes; ExitCode can only be read after that.
                    process.WaitForExit();

                    exitCode = process.ExitCode;

                    process.Close();
                }

                // A non-zero sc exit code (for example when no service has that name) is logged as
                // a warning, not raised.
                if (exitCode != 0)
                    logger.Warn("Failed to set service recovery restart option. exit code: {0}", exitCode);
                else
                    logger.Info("Succeeded to set service recovery restart option.");

            }
            catch (Exception ex)
            {
                logger.Error("Failed to set service recovery restart option. Error: {0}", ex.Message);
            }
        }

        #endregion Service

        #region Eventlog

        /// <summary>
        /// Writes a message to the windows EventLog.
        /// </summary>
        /// <param name="logName"> the log that the service will be execute at</param>
        /// <param name="message"> the message to log</param>
        public static void Write2Eventlog(String logName, String message)
        {

            // Writes the message as Information to the event log named by logName, through
            // EventLogCls.
            EventLogCls.Instance().WriteToEventLog(logName, message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Writes a message to the windows EventLog.
        /// </summary>
        /// <param name="logName"> the log that the service will be execute at</param>
        /// <param name="message"> the message to log</param>
        /// <param name="type"> Information - Error - Warning </param>
        public static void Write2Eventlog(String logName, String message, EventLogEntryType type)
        {
            // Same as above, with the caller choosing the entry type.
            EventLogCls.Instance().WriteToEventLog(logName, message, type);
        }

        /// <summary>
        /// Writes a message as Error to the windows EventLog.
        /// </summary>
        /// <param name="logName"> the log that the service will be execute at</param>
        /// <param name="message"> the message to log</param>
        public static void Write2EventlogErr(String logName, String message)
        {
            // Error-type variant, used by the Helper load methods to report failures.
            EventLogCls.Instance().WriteToEventLog(logName, message, EventLogEntryType.Error);
        }
        #endregion Eventlog

    }

    /// <summary>
    /// Base for one email queue folder. A subclass implements Init and RaiseEvent; Folder and
    /// MaxRetry get values only through the protected Init(string, int). The queue layout is one
    /// subdirectory per email Id under Folder.
    /// </summary>
    public abstract class AEmailFolder
    {
        /// <summary>
        /// _lockDir guards listing, saving and deleting the ID folders; _lockSend lets only one
        /// SMTP send run at a time. Both are instance fields, so separate AEmailFolder objects do
        /// not block each other.
        /// </summary>
        protected object _lockDir = new object();
        protected object _lockSend = new object();
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();

        protected AEmailFolder() { }

        protected abstract void Init();

        protected abstract void RaiseEvent(EmailSentEventArgs result);

        public string Folder { get; protected set; }

        public int MaxRetry { get; protected set; }

        protected void Init(String _Folder, int _MaxRetry)
        {
            this.Folder = _Folder;
            this.MaxRetry = _MaxRetry;
        }


        /// <summary>
        /// Picks what happens after a send. RETRYING: the event is raised and the ID folder is kept
        /// for Handle. A non-Status level: the ID folder is deleted, then the event is raised. A
        /// Status level: no event; the email is reloaded from disk and its folder is deleted. Any
        /// exception deletes the folder only when its ID file is empty or missing.
        /// </summary>
        protected void TryRaiseEvent(EmailSentEventArgs result)
        {
            try
            {
                if (result.Result == EmailEventState.RETRYING)
                {
                    this.RaiseEvent(result);
                    return;
                }

                // Level holds the enum name as a string, so the Status check compares against
                // SendLevel.Status.ToString().
                if (!result.Data.JsonEmail.Level.Equals(SendLevel.Status.ToString()))
                {
                    FoldersBase.DeleteFolder(result.Data.FileIdFolder);
                    this.RaiseEvent(result);
                    return;
                }

                EmailData data = result.Data;
                // Load first sets JsonEmail to null and only fills it if Id.txt exists. Example: a
                // Status email sent OK on the first try by Send was never saved, so Load returns
                // false and nothing is deleted.
                if (data.Load())
                {
                    if (data.JsonEmail != null)
                    {
                        if (data.JsonEmail.Level.Equals(SendLevel.Status.ToString()))
                        {
                            this.DeleteIdFolder(result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After an exception, the ID folder is only removed by the call below when its
                // file is empty or missing; a folder with content is left for the next Handle
                // pass.
                logger.Error("Failed to raise event.error : {0}. Delete Folder : {1}", ex.Message, result.Data.FileIdFolder);
                this.DeleteIdFolderIsEmptyFile(result);
            }
        }

        protected bool DeleteIdFolderIsEmptyFile(EmailSentEventArgs result)
        {
            return this.DeleteIdFolderIsEmptyFile(result.Data);
        }

        protected void DeleteIdFolder(EmailSentEventArgs result)
        {
            this.DeleteIdFolder(result.Data);
        }


        /// <summary>
        /// A missing ID file counts as empty (content ""), so an ID folder without its file is
        /// deleted and true is returned. It returns false when the file has content or the read
        /// throws; Handle uses false to go ahead with a send.
        /// </summary>
        protected bool DeleteIdFolderIsEmptyFile(EmailData data)
        {
            String content;

            try
            {
                content = File.Exists(data.FilePath) ? File.ReadAllText(data.FilePath) : "";
                if (content.Length == 0)
                {
                    this.DeleteIdFolder(data);

                    logger.Error("ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM");
                    logger.Error("Detected empty email file by ID: {0}.", data.FilePath);
                    logger.Error("ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM ALARM");

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to read  ID file: {0}. Error: {1}", data.FilePath, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Deletes under _lockDir so the delete can't overlap a directory listing or Save in this
        /// instance. A failure is logged and swallowed.
        /// </summary>
        protected void DeleteIdFolder(EmailData data)
        {
            try
            {
                lock (_lockDir)
                {
                    FoldersBase.DeleteFolder(data.FileIdFolder);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to delete ID folder : {0}. Error: {1}", data.FileIdFolder, ex.Message);
            }
        }

        /// <summary>
        /// Sends a new email by a given data email
        /// </summary>
        public EmailEventState Send(EmailData email)
        {
            // FAILED is returned unless a later step assigns something else; after an exception
            // the last value assigned is returned.
            EmailEventState result = EmailEventState.FAILED;
            try
            {
                // Only non-Status emails have their Id added to EmailArray.Instance.
                if (!email.JsonEmail.Level.Equals(SendLevel.Status.ToString())) { EmailArray.Instance.Add(email.JsonEmail.Id); }

                // The clone constructor copies the JSON fields, runs GetValidFrom on FromDn again,
                // and works out this queue's paths (Folder/Id/Id.txt).
                EmailData data = new EmailData(this.Folder, email);

                // Moves the attachment from its temp location into the root of Folder; if the move
                // works, Path points there.
                data.CopyTempAttachment();


                ErrorItem ei;
                bool isFaxout = data.JsonEmail.ServiceName.Equals(ServiceNames.FaxOut.ToString());

                ei = Errors.Instance.GetErrorItem(ConfigOptionalNames.ok);
                lock (_lockSend)
                {
                    // data.Send only returns OK or RETRYING, so the default FAILED is replaced
                    // here unless an exception happens first.
                    result = data.Send(ref ei);
                }

                // Email has not been sent
                if (result != EmailEventState.OK)
                {
                    // A failed send is saved under _lockDir. Save creates the ID folder, moves the
                    // attachment into it and writes Id.txt, so the next Handle pass finds it.
                    lock (_lockDir)
                    {
                        data.Save();
                    }
                }
                else
                {
                    // On success this removes the file at JsonEmail.Path, which is the moved copy
                    // in Folder if CopyTempAttachment moved it.
                    data.DeleteTempAttachment();
                }
                // A failed send reaches TryRaiseEvent as RETRYING, so its folder is kept and the
                // event is still raised.
                this.TryRaiseEvent(new EmailSentEventArgs(data, result));
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send the email {0}. Error: {1}.", email.JsonEmail.Id, ex.Message);
            }
            return result;
        }


        /// <summary>
        /// Handles all emails (by ID) on folder.
        /// </summary>
        public virtual void Handle()
        {
            // Runs one retry pass. It lists the subdirectories of Folder under _lockDir, treats
            // each name as an email Id, and loads Folder/Id/Id.txt through the EmailData(folder,
            // id) constructor.
            DirectoryInfo[] emailDirs = null;
            ErrorItem ei;

            lock (_lockDir)
            {
                emailDirs = Utils.GetDirectoriesInfo(this.Folder, null);
            }
            if (emailDirs != null && emailDirs.Length > 0)
            {
                foreach (DirectoryInfo di in emailDirs)
                {
                    EmailEventState result = EmailEventState.RETRYING;
                    EmailData data = new EmailData(this.Folder, di.Name);

                    // Entries whose ID file is empty or missing are deleted and skipped: no send,
                    // no event, no pause.
                    if (!this.DeleteIdFolderIsEmptyFile(data))
                    {
                        try
                        {
                            ei = Errors.Instance.GetErrorItem(ConfigOptionalNames.ok);
                            lock (_lockSend)
                            {
                                result = data.Send(ref ei);
                            }
                            // The error code from this attempt (ok, smtp_network_error,
                            // smtp_connection_error or failed) is written back into the JSON on
                            // disk by Update.
                            data.JsonEmail.ErrorCode = ei.Error;
                            data.Update();

                            if (result != EmailEventState.OK)
                            {
                                // Increment saves the new Retry value at once. Example: Retry is 1
                                // when saved by Send and MaxRetry is 3; failures in Handle give 2
                                // and 3 (RETRYING), then 4 > 3 gives FAILED. That is the first
                                // send plus three retries.
                                int count = data.Increment();
                                result = EmailEventState.RETRYING;
                                if (count > this.MaxRetry)
                                {
                                    logger.Error("==================================  MAX REACHED Retry Send Email   ========================================");
                                    
                                    logger.Error("Max retry send email attempts exceeded ({0}). ID = {1}. Email to: {2}",
                                        count, data.JsonEmail.Id, data.JsonEmail.ToAddress);

                                    logger.Error("==================================  MAX REACHED Retry Send Email   ========================================");

                                    // FAILED sends the email to TryRaiseEvent's delete path, so it
                                    // is not tried again.
                                    result = EmailEventState.FAILED;
                                }
                                else
                                {
                                    logger.Warn("==================================  Retry Send Email   ========================================");
                                    logger.Warn("Retry to send email ( attemp = {0}). ID = {1}. Email to: {2}",
                                        count, data.JsonEmail.Id, data.JsonEmail.ToAddress);
                                    logger.Warn("==================================  Retry Send Email   ========================================");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to handle email directory. ID = {0}. Error: {1}.", di.FullName, ex.Message);
                            // Any exception while handling this entry also ends its retries as
                            // FAILED.
                            result = EmailEventState.FAILED;
                        }

                        this.TryRaiseEvent(new EmailSentEventArgs(data, result));
                        try
                        {
                            // Waits 500 ms after each processed entry before the next one.
                            System.Threading.Thread.Sleep(500);
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to handle email directory. Sleep faile. }. Error: {1}.", di.FullName, ex.Message);
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// An email's data (JsonEmail) plus where it lives on disk. Constructors that take a folder
    /// call Init to work out FileIdFolder, FileName and FilePath. The constructor without a folder
    /// leaves Folder and those paths null.
    /// </summary>
    public class EmailData
    {
        protected static readonly Logger logger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Builds the JSON from a MailMessage (see that GetJsonData for the rules on sender and
        /// recipients), then works out paths under _folder.
        /// </summary>
        public EmailData(object id, System.Net.Mail.MailMessage mail, string path, string _def_subject, string _folder, F2MHelper.ServiceNames name, F2MHelper.SendLevel _level)
        {
            this.JsonEmail = GetJsonData(id, mail, path, _def_subject, name, _level);
            this.Folder = _folder;
            this.Init();
        }
        public EmailData(object id, string from_dn,
       string from_address, string to_dn, string to_address, string subject, string body, string path, string def_subject, ServiceNames name, SendLevel _level)
        {
            // No Init call here, so the path properties stay null unless the folder overload below
            // runs after this one.
            this.JsonEmail = GetJsonData(id, from_dn, from_address, to_dn, to_address, subject, body, path, def_subject, name, _level);
        }
        public EmailData(object id, string from_dn,
       string from_address, string to_dn, string to_address, string subject, string body, string path, string _def_subject, string _folder, ServiceNames name, SendLevel _level)
            : this(id, from_dn, from_address, to_dn, to_address, subject, body, path, _def_subject, name, _level)
        {
            this.Folder = _folder;
            this.Init();
        }


        /// <summary>
        /// Rebuilds an email from Folder/id/id.txt. If that file is missing or can't be read,
        /// JsonEmail ends up null.
        /// </summary>
        public EmailData(string _folder, string id)
        {
            this.Folder = _folder;
            this.JsonEmail = new JsonEmailData()
            {
                Id = id
            };
            this.Init();
            this.Load();
        }
        /// <summary>
        /// Copies another email's JSON into this folder's layout; the source object is not changed.
        /// </summary>
        public EmailData(string _folder, EmailData data)
        {
            this.Folder = _folder;
            this.JsonEmail = GetJsonData(data.JsonEmail);
            this.Init();
        }


        public JsonEmailData GetJsonData(object id, string from_dn,
           string from_address, string to_dn, string to_address, string subject,
           string body, string path, string _def_subject, ServiceNames name, SendLevel _level)
        {
            // Retry starts at 1. ErrorCode, UpdateCDR, HtmlBody, TextPlainBody and SendTo are not
            // set here, so they keep the language defaults (0 or null) and not the DefaultValue
            // attribute values. from_dn must not be null, because GetValidFrom calls Replace on
            // it.
            JsonEmailData data = new JsonEmailData()
            {
                Id = id.ToString(),
                FromDn = GetValidFrom(from_dn), FromAddress = from_address, ToDn = to_dn,
                ToAddress = to_address,
                Subject = subject,
                Body = body,
                Path = path,
                Retry = 1,
                DefaultSubject = _def_subject,
                ServiceName = name.ToString(),
                Level = _level.ToString()
            };

            


            return data;
        }

        /// <summary>
        /// Returns the text of the first text/html alternate view that can be read; returns "" if
        /// there are no views or none match. A view whose read throws is logged and skipped.
        /// </summary>
        protected string GetHtmlBody(object id, AlternateViewCollection views)
        {
            ContentType html_text = new ContentType("text/html");
            if (views != null && views.Count > 0)
            {
                foreach (AlternateView alt_v in views)
                {
                    if (alt_v.ContentType.MediaType.Equals(html_text.MediaType))
                    {
                        try
                        {
                            StreamReader sr = new StreamReader(alt_v.ContentStream);
                            return sr.ReadToEnd();
                        }
                        catch(Exception ex)
                        {
                            logger.Error("Failed to read the alternate html view by ID = {0} . Error = {1}.", id.ToString(), ex.Message);
                        }
                    }

                }                
            }
            return "";
        }

        protected string GetBody(object id, AlternateViewCollection views, string cont_type)
        {
            // Only the media type of cont_type is compared (parameters such as charset are left
            // out), case-sensitively. So a view typed "text/html; charset=utf-8" matches
            // "text/html". Reading starts at the view stream's current position.
            ContentType html_text = new ContentType(cont_type);
            if (views != null && views.Count > 0)
            {
                foreach (AlternateView alt_v in views)
                {
                    if (alt_v.ContentType.MediaType.Equals(html_text.MediaType))
                    {
                        try
                        {
                            StreamReader sr = new StreamReader(alt_v.ContentStream);
                            return sr.ReadToEnd();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to read the alternate html view by ID = {0} . Error = {1}.", id.ToString(), ex.Message);
                        }
                    }

                }
            }
            return "";
        }

        public JsonEmailData GetJsonData(object id, System.Net.Mail.MailMessage mail, string path,
            string _def_subject, ServiceNames name, SendLevel _level)
        {

            // HTML and plain-text bodies come from the alternate views. mail.Body is still stored
            // separately in Body.
            string _html = this.GetBody(id, mail.AlternateViews, "text/html");
            string _plain = this.GetBody(id, mail.AlternateViews, "text/plain");             
            
              
            // Only the first To recipient is kept; First() throws if mail.To is empty, and
            // mail.From must be set. Unlike the string overload, this path sets ErrorCode 200,
            // UpdateCDR 1 and SendTo "User".
            JsonEmailData data = new JsonEmailData()
            {
                Id = id.ToString(),
                FromDn = GetValidFrom(mail.From.DisplayName),
                FromAddress = mail.From.Address,
                ToDn = mail.To.First().DisplayName,
                ToAddress = mail.To.First().Address,
                Subject = mail.Subject,
                Body = mail.Body,
                HtmlBody = _html,
                TextPlainBody = _plain,
                Path = path,
                Retry = 1,
                DefaultSubject = _def_subject,
                ServiceName = name.ToString(),
                Level = _level.ToString(),
                ErrorCode = 200,
                UpdateCDR = 1,
                SendTo = F2MHelper.Send2.User.ToString()
            };

            

            return data;
        }

        public JsonEmailData GetJsonData(JsonEmailData clone)
        {
            // Copies every field, but FromDn goes through GetValidFrom again. That has no effect
            // on a value already cleaned, since no quote or angle bracket is left in it.
            var json_data = new JsonEmailData()
            {
                Id = clone.Id,
                FromDn = GetValidFrom(clone.FromDn), FromAddress = clone.FromAddress, ToDn = clone.ToDn,
                ToAddress = clone.ToAddress,
                Subject = clone.Subject,
                Body = clone.Body,
                HtmlBody = clone.HtmlBody,
                TextPlainBody = clone.TextPlainBody,
                Path = clone.Path,
                Retry = clone.Retry,
                DefaultSubject = clone.DefaultSubject,
                ServiceName = clone.ServiceName,
                Level = clone.Level,
                ErrorCode = clone.ErrorCode,
                UpdateCDR = clone.UpdateCDR, 
                SendTo = clone.SendTo                
            };


            return json_data;
        }

        public override string ToString()
        {
            // If JsonEmail is null, the concatenation throws and the catch falls back to object's
            // ToString.
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Id = " + JsonEmail.Id);
                sb.Append(", ");
                sb.Append("Retry = " + JsonEmail.Retry);
                sb.Append(", ");
                sb.Append("FromAddress = " + JsonEmail.FromAddress);
                sb.Append(", ");
                sb.Append("ToAddress = " + JsonEmail.ToAddress);
                sb.Append(", ");
                sb.Append("ServiceName = " + JsonEmail.ServiceName);
                sb.Append(", ");
                sb.Append("Level = " + JsonEmail.Level);
                return sb.ToString();
            }
            catch { }
            return base.ToString();
        }

        protected void Init()
        {
            String id = this.JsonEmail.Id;

            // Creates only the queue folder. The per-Id subfolder is created later by Save.
            // JsonEmail must already hold an Id.
            FoldersBase.CreateDir(this.Folder);
            this.FileIdFolder = FoldersBase.GetPath(this.Folder, id);
            this.FileName = Utils.FormatString("{0}.txt", id);
            this.FilePath = FoldersBase.GetFilePath(this.FileIdFolder, this.FileName);
        }

        public JsonEmailData JsonEmail { get; set; }

        public string Folder { get; set; }

        public string FileIdFolder { get; protected set; }

        public string FileName { get; protected set; }

        public string FilePath { get; protected set; }

        /// <summary>
        /// Moves an email attachment from temp
        /// to the email folder.
        /// </summary>
        public void CopyTempAttachment()
        {
            if (this.JsonEmail == null || String.IsNullOrEmpty(this.JsonEmail.Path))
            {
                return;
            }

            FileInfo fi = F2MHelper.Utils.GetFileInfo(this.JsonEmail.Path);

            if (fi == null || !fi.Exists)
            {
                logger.Warn("Try to CopyTempAttachment (info) file info that empty or not exists: {0}.", JsonEmail.Path);
                return;
            }
            String destPath = FoldersBase.GetFilePath(this.Folder, fi.Name);

            if (Utils.MoveTo(fi.FullName, this.Folder))
            {
                this.JsonEmail.Path = destPath;
            }
        }

        /// <summary>
        /// Deletes an attachment from temp folder.
        /// </summary>
        public void DeleteTempAttachment()
        {
            // Removes whatever file Path points to now, not the original temp path if
            // CopyTempAttachment changed it.
            Utils.Remove(this.JsonEmail.Path);
        }

        /// <summary>
        /// Increments an email retry attempt value.
        /// </summary>
        /// <returns></returns>
        public int Increment()
        {
            // The new count is saved right away, so Retry on disk always matches what Handle
            // compares with MaxRetry.
            this.JsonEmail.Retry++;
            this.Save();
            return this.JsonEmail.Retry;
        }

        /// <summary>
        /// Saves an instance of an email.
        /// </summary>
        public void Save()
        {
            // Order matters: first the ID folder is created, then the attachment is moved into it,
            // then the JSON is written. That way the saved Path points into FileIdFolder when the
            // move succeeds.
            F2MHelper.FoldersBase.CreateDir(FileIdFolder);


            try
            {
                // A failed or skipped attachment move is only logged; the JSON is still written
                // below with whatever Path holds.
                FileInfo fi = F2MHelper.Utils.GetFileInfo(this.JsonEmail.Path);

                if (fi == null || !fi.Exists)
                {
                    logger.Warn("Try to Save (fi) file info that empty or not exists: {0}.", JsonEmail.Path);
                }
                else
                {
                    String destPath = F2MHelper.FoldersBase.GetFilePath(FileIdFolder, fi.Name);

                    if (Utils.MoveTo(fi, destPath))
                    {
                        JsonEmail.Path = destPath;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to move the attacment: {0} to new ID folder destination. Error: {1}.", JsonEmail.Path, ex.Message);
            }


            try
            {
                string json = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(JsonEmail);

                logger.Info("Saves email to : {0}. Values: {1}", FilePath, JsonEmail.ToString());
                F2MHelper.FoldersBase.WriteAllText(FilePath, json);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to write email to: {0}. Error: {1}.", FilePath, ex.Message);
            }
        }

        /// <summary>
        /// Updates an instance of an email.
        /// </summary>
        public void Update()
        {
            // Rewrites Id.txt with the current fields. Unlike Save, it does not create the folder
            // or move the attachment, so the ID folder must already exist.
            try
            {
                var json = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Serialize(JsonEmail);
                F2MHelper.FoldersBase.WriteAllText(FilePath, json);
                logger.Trace("Update email from: {0}. Values: {1}", FilePath, JsonEmail.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("Failed to handle email failed directory: {0}. Error: {1}.", FilePath, ex.Message);
            }
        }

        /// <summary>
        /// Loads an instance of an email.
        /// </summary>
        public Boolean Load()
        {
            // Returns true only when Id.txt exists and deserializes. In every other case JsonEmail
            // is left null, which callers must check before use.
            try
            {
                this.JsonEmail = null;
                if (System.IO.File.Exists(FilePath))
                {
                    string content = F2MHelper.FoldersBase.ReadAllText(FilePath);
                    this.JsonEmail = new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<JsonEmailData>(content);
                    logger.Info("Loads email from: {0}. Values: {1}", FilePath, JsonEmail.ToString());
                    return true;
                }

            }
            catch (Exception ex)
            {
                logger.Error("Failed to handle email failed directory: {0}. Error: {1}.", FilePath, ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Sends an email.
        /// </summary>
        public EmailEventState Send(ref ErrorItem item)
        {
            // The result is either OK or RETRYING, never FAILED. Retry limits are applied by the
            // caller, and item reports why a send failed.
            Attachment attach = null;
            EmailEventState result = EmailEventState.RETRYING;

            item = Errors.Instance.GetErrorItem(ConfigOptionalNames.ok);
            int err = item.Error;
            try
            {
                MailMessage msg = GetMailMessage();
                // GetMailMessage adds at most one attachment of its own, so only the first is
                // tracked for disposal.
                attach = msg.Attachments.Count > 0 ? msg.Attachments.First() : null;
                if (attach != null)
                {
                    using (attach)
                    {
                        logger.Info("Start to send an email (YES ATTACHMENT) ID = {0}. Level = {1}. To : {2}.",
                        JsonEmail.Id, JsonEmail.Level, JsonEmail.ToAddress);
                        SMTPBase.Global.Client.Send(msg);
                    }
                }
                else
                {
                    logger.Info("Start to send an email (NO ATTACHMENT) ID = {0}. Level = {1}. To : {2}.",
                    JsonEmail.Id, JsonEmail.Level, JsonEmail.ToAddress);
                    SMTPBase.Global.Client.Send(msg);
                }

                logger.Info("Succeeded to send an email ID = {0}. Level = {1}. To : {2}.",
                    JsonEmail.Id, JsonEmail.Level, JsonEmail.ToAddress);
                result = EmailEventState.OK;
            }
            catch (SmtpException ex)
            {
                logger.Error("SMTP error. Failed to send result email. From: {0}. To: {1}. ID = '{2}'. Level = {3}. Error: '{4}'. Inner error: {5}",
                    JsonEmail.FromAddress, JsonEmail.ToAddress,
                    JsonEmail.Id, JsonEmail.Level,
                    ex.Message, ex.InnerException);
                // After an SmtpException the server is checked again: if it still validates, the
                // error is recorded as smtp_network_error, otherwise as smtp_connection_error.
                item = Errors.Instance.GetErrorItem(SMTPBase.Global.IsValidServer() ? ConfigOptionalNames.smtp_network_error : ConfigOptionalNames.smtp_connection_error);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send result email. From: {0}. To: {1}. ID = '{2}'. Level = {3}. Error: '{4}'. Inner error: {5}",
                    JsonEmail.FromAddress, JsonEmail.ToAddress,
                    JsonEmail.Id, JsonEmail.Level,
                    ex.Message, ex.InnerException);
                item = Errors.Instance.GetErrorItem(ConfigOptionalNames.failed);
            }
            finally
            {
                try
                {
                    if (attach != null)
                        attach.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Error("Finally (Send) failed to dispose attachment data. Error: {0}", ex.Message);
                }
            }
            // item started as the ok entry, so a changed Error code means a send failure, and the
            // client's state is logged for diagnosis.
            if (item.Error != err)
                logger.Error(SMTPBase.Global.Client2String());
            return result;
        }

        /// <summary>
        /// Gets an MailMessage instance.
        /// </summary>
        /// <returns></returns>
        protected System.Net.Mail.MailMessage GetMailMessage()
        {
            // The subject falls back to DefaultSubject when it is null or empty. Example: Subject
            // "" and DefaultSubject "Fax" send with "Fax".
            string subject = this.JsonEmail.Subject;

            if (String.IsNullOrEmpty(subject))
            {
                subject = this.JsonEmail.DefaultSubject;
            }
            System.Net.Mail.MailMessage msg = MailData.GetMailMessage(this.JsonEmail.FromAddress,
                this.JsonEmail.FromDn,
                new string[] { this.JsonEmail.ToAddress },
                this.JsonEmail.ToDn,
                subject, this.JsonEmail.HtmlBody, this.JsonEmail.Body);

            // The attachment is added only when Path names an existing file. If building it fails,
            // the mail is still returned and sent without it.
            if (!String.IsNullOrEmpty(JsonEmail.Path) && System.IO.File.Exists(JsonEmail.Path))
            {
                try
                {
                    Attachment attached_data = MailData.GetAttacment(JsonEmail.Path, null);
                    msg.Attachments.Add(attached_data);
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to create attachment image to send. Error: {0}", ex.Message);
                }
            }

            return msg;
        }

        /// <summary>
        /// Removes double quotes and '&gt;', and turns '&lt;' into " - ". Example: "Name
        /// &lt;a@b&gt;" becomes "Name  - a@b" (two spaces). Null input throws.
        /// </summary>
        protected string GetValidFrom(string _msgFrom)
        {
            string _from = _msgFrom.Replace("\"", "");
            _from = _from.Replace("<", " - ");
            _from = _from.Replace(">", "");
            _from = _from.Replace("\"", "");
            return _from;
        }
    }

    /// <summary>
    /// The JSON shape stored in each Id.txt by JavaScriptSerializer. The DefaultValue attributes
    /// are metadata only: a new instance starts with null strings and zero ints until a GetJsonData
    /// overload fills them in.
    /// </summary>
    public class JsonEmailData
    {
        public string Id { get; set; }
        
        public string FromDn { get; set; }

        public string FromAddress { get; set; }
        
        public string ToDn { get; set; }

        public string ToAddress { get; set; }

        [System.ComponentModel.DefaultValue("Result")]
        public string Subject { get; set; }

        [System.ComponentModel.DefaultValue("")]
        public string Body { get; set; }

        [System.ComponentModel.DefaultValue("")]
        public string HtmlBody { get; set; }

        [System.ComponentModel.DefaultValue("")]
        public string TextPlainBody { get; set; }

        public string Path { get; set; }

        public string DefaultSubject { get; set; }

        [System.ComponentModel.DefaultValue(0)]
        public int Retry { get; set; }

        /// <summary>
        /// ServiceName and Level hold enum names as text, set with ToString and compared as strings
        /// by AEmailFolder.
        /// </summary>
        public string ServiceName { get; set; }

        public string Level { get; set; }

        [System.ComponentModel.DefaultValue(200)]
        public int ErrorCode { get; set; }

        [System.ComponentModel.DefaultValue(1)]
        public int UpdateCDR { get; set; }

        [System.ComponentModel.DefaultValue("User")]
        public string SendTo { get; set; }


        /// <summary>
        /// Used in log lines. Id, addresses and bodies other than From/To are left out, and a
        /// failure falls back to object's ToString.
        /// </summary>
        public override string ToString()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("FromAddress = " + FromAddress);
                sb.Append(", ");
                sb.Append("ToAddress = " + ToAddress);
                sb.Append(", ");
                sb.Append("Retry = " + Retry);
                sb.Append(", ");
                sb.Append("ServiceName = " + ServiceName);
                sb.Append(", ");
                sb.Append("Level = " + Level);
                sb.Append(", ");
                sb.Append("ErrorCode = " + ErrorCode);
                sb.Append(", ");
                sb.Append("SendTo = " + SendTo);
                return sb.ToString();
            }
            catch { }
            return base.ToString();
        }
    }

    /// <summary>
    /// Pairs an email with its send outcome (OK, RETRYING or FAILED) for the event raised by an
    /// AEmailFolder subclass.
    /// </summary>
    public class EmailSentEventArgs : EventArgs
    {
        protected EmailEventState _result;
        protected EmailData _data;

        public EmailSentEventArgs(EmailData data, EmailEventState result)
        {
            Data = data;
            Result = result;
        }

        public EmailEventState Result
        {
            get;
            set;
        }

        public EmailData Data
        {
            get;
            set;
        }
    }
}
