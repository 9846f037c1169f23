/*
 * Keeps one authenticated hMailServer COM connection for a single account and exposes that
 * account's messages. ReInit runs from the singleton's private constructor: it reads credentials,
 * address and domain from Configurations, connects, and creates the domain and account when they
 * are missing. IsValid ends true only if an account was obtained. Message lookups go through
 * Connect and GetMessage, which caches messages by database id in _list under _lockObject and
 * refuses ids recorded in DeletedMessageIds. DeleteMessage records the id there before deleting.
 * The content helpers judge whether a message has a real body after stripping newlines and the
 * configured BodyInnerTemplate.
 */
using F2MHelper;
using M2FHM;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace M2FHM
{
    public class HMailServer
    {
        #region members
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// COM application object created in InitServer; Connect calls its Connect again before
        /// every account lookup.
        /// </summary>
        protected hMailServer.Application _server;
        /// <summary>
        /// Null when both lookup and creation failed, which makes InitAccount skip its work and
        /// IsValid stay false.
        /// </summary>
        protected hMailServer.Domain _domain;
        protected string _root_folder;
        /// <summary>
        /// Message cache keyed by database id; GetMessage fills it, and an id is removed only when
        /// DeleteMessage confirms the delete.
        /// </summary>
        protected Dictionary<long, hMailServer.Message> _list = new Dictionary<long, hMailServer.Message>();
        protected readonly static HMailServer _instance = new HMailServer(); //thread safe singleton

        /// <summary>
        /// Serializes Connect and the message fetches in GetMessage, GetMessages and DeleteMessage.
        /// </summary>
        protected object _lockObject = new object();

        // prive constructor
        private HMailServer() { Init(); }

        #endregion

        #region properties

        public static HMailServer Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// DefaultValue is metadata only; ReInit sets the value to false at its start, and only
        /// InitAccount makes it true.
        /// </summary>
        [DefaultValue(false)]
        public bool IsValid { get; protected set; }

        public hMailServer.Domain Domain
        {
            get
            {
                return _domain;
            }
        }

        public string ManagerName { get; protected set; }
        public string ManagerPassword { get; protected set; }
        public string Address { get; protected set; }
        public string DomainName { get; protected set; }

        /// <summary>
        /// Holds the flattened template text that HasBody removes before deciding whether a body is
        /// empty. It stays null until a connection succeeds, so readers test it with IsNullOrEmpty.
        /// </summary>
        [DefaultValue("")]
        public string BodyInnerTemplate { get; protected set; }

        /// <summary>
        /// Mailbox address built with the pattern {0}@{1}; Address "fax" and DomainName "local"
        /// give "fax@local".
        /// </summary>
        public string AccountName
        {
            get { return Utils.FormatString("{0}@{1}", Address, DomainName); }
        }

        #endregion

        #region init

        /// <summary>
        /// Runs from the private constructor, so the connection is attempted when the static
        /// _instance is created.
        /// </summary>
        protected void Init()
        {
            ReInit();
        }

        /// <summary>
        /// Reloads settings and reconnects. IsValid is cleared first, so a failure at any later
        /// step leaves Connect returning null instead of working on half-set state. An empty
        /// manager name falls back to "Administrator", while address and domain are read under
        /// required names.
        /// </summary>
        public  void ReInit()
        {
            try
            {
                IsValid = false;
                Configurations config = Configurations.Instance;
                ManagerName = config.GetString(ConfigOptionalNames.HMAIL_MANAGER_NAME);
                if (string.IsNullOrEmpty(ManagerName)) { ManagerName = "Administrator"; }
                ManagerPassword = config.GetString(ConfigOptionalNames.HMAIL_MANAGER_PASSWORD);
                Address = config.GetString(ConfigRequiredNames.HMAIL_ADDRESS);
                DomainName = config.GetString(ConfigRequiredNames.HMAIL_DOMAIN);
                string file_html_body = config.GetString(ConfigOptionalNames.HMAIL_FILE_HTML_BODY);

                InitServer();

                if (IsValid)
                {
                    // The template is read only after a successful connection. It is flattened the
                    // same way as message bodies, so the Replace calls in HasBody can match it.
                    string body_template = FoldersBase.ReadAllText(file_html_body);
                    BodyInnerTemplate = GetNoNewLineString(body_template);
                }
            }
            catch (Exception e) { logger.Error("Failed to init HMailServer properties. Error: '{0}'.", e.Message); }
        }

        /// <summary>
        /// Removes every Environment.NewLine and then trims. On Windows, where NewLine is CR LF,
        /// the text ' Hi', CR LF, 'there ', CR LF becomes ' Hithere ' and then 'Hithere'. A lone LF
        /// is not a NewLine there and stays. Null or empty input gives "".
        /// </summary>
        protected string GetNoNewLineString(string text)
        {
            if (string.IsNullOrEmpty(text)) { return ""; }
            try
            {
                string no_new_line = text.Replace(Environment.NewLine, "");
                no_new_line = no_new_line.Trim();
                return no_new_line;
            }
            catch (Exception e) { logger.Error("Failed to get no new line string from {0}. Error: '{1}'.", text, e.Message); }
            return "";
        }

        /// <summary>
        /// Order matters: authenticate, connect, then the domain, then the account inside it. Any
        /// exception is logged and leaves IsValid false, since only InitAccount sets it true.
        /// </summary>
        protected void InitServer()
        {
            try
            {
                _server = new hMailServer.Application();
                _server.Authenticate(ManagerName, ManagerPassword);
                _server.Connect();
                InitDomain();
                InitAccount();
            }
            catch (Exception e) { logger.Error("Failed to Init HMailServer. Error: {0}. Inner error: {1}", e.Message, e.InnerException); }
        }

        /// <summary>
        /// Uses the existing domain or creates an active one whose postmaster is the same address
        /// as AccountName; any failure sets _domain to null.
        /// </summary>
        protected void InitDomain()
        {
            try
            {
                _domain = GetDomain();
                if (null == _domain)
                {
                    logger.Warn("Domain: '{0}' does no exist. Create new.", DomainName);
                    _domain = _server.Domains.Add();
                    _domain.Name = DomainName;
                    _domain.Active = true;
                    _domain.Postmaster = Utils.FormatString("{0}@{1}", Address, DomainName);
                    _domain.Save();
                }
                logger.Info("Domain details: {0}.", _domain.ToString());
            }
            catch (Exception e)
            {
                logger.Error("Failed to get HMailServer domain {0}. Error: '{1}'", DomainName, e.Message);
                _domain = null;
            }
        }

        /// <summary>
        /// Skips the by-name lookup when the server has no domains. Any exception from the lookup
        /// is logged as a warning and yields null, which InitDomain treats as not found.
        /// </summary>
        protected hMailServer.Domain GetDomain()
        {
            hMailServer.Domain domain = null;
            try
            {
                logger.Info("Start to search domain: {0}", DomainName);
                if (_server.Domains.Count > 0)
                {
                    domain = _server.Domains.get_ItemByName(DomainName);
                }
            }
            catch (Exception e) { logger.Warn("Doamin: {0} is not exist. Erorr: {0}.", DomainName, e.Message); }

            return domain;
        }

        /// <summary>
        /// Same pattern as GetDomain, for the account named AccountName inside _domain; null means
        /// not found or a failed lookup.
        /// </summary>
        protected hMailServer.Account GetAccount()
        {
            hMailServer.Account account = null;
            try
            {
                logger.Info("Start to search account: {0}", AccountName);
                if (_domain.Accounts.Count > 0)
                {
                    account = _domain.Accounts.get_ItemByAddress(AccountName);
                }
            }
            catch (Exception e) { logger.Warn("Doamin: {0} is not exist. Error: {0}.", DomainName, e.Message); }
            return account;
        }

        /// <summary>
        /// Finds or creates the account. IsValid ends true only when an account was found, or was
        /// created and saved, without an exception.
        /// </summary>
        protected void InitAccount()
        {
            if (null == _domain)
            {
                logger.Warn("Domain does not created. Impossible to create account."); return;
            }

            hMailServer.Account account = null;
            try
            {
                account = GetAccount();
                if (null == account)
                {
                    logger.Warn("Account: '{0}' does no exist. Create new.", Address);
                    account = _domain.Accounts.Add();
                    account.Address = AccountName;
                    account.Active = true;
                    account.Save();
                }
                logger.Info("Account details: {0}.", account.ToString());
            }
            catch (Exception e)
            {
                logger.Error("Failed to get HMailServer account {0}. Error: '{1}'", AccountName, e.Message);
                account = null;
            }

            IsValid = (null != account);
        }

        /// <summary>
        /// Every message operation calls this first. It returns null while IsValid is false;
        /// otherwise it reconnects and fetches the account afresh, so a dropped session is reopened
        /// on the next call. Errors are logged with the caller's name and also return null.
        /// </summary>
        protected hMailServer.Account Connect()
        {
            if (!IsValid) { return null; }
            try
            {
                _server.Connect();
                return _domain.Accounts.get_ItemByAddress(AccountName);
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace();
                // Frame 0 is Connect itself, so frame 1 names the method that called it.
                var method_name = st.GetFrame(1).GetMethod().Name;
                logger.Error(@"Failed to connect to the mail server = {0}. from method: {1}{4} error: {2}. 
                        {4}Inner error: {3}. {4}Exception", AccountName, method_name, e.Message, e.InnerException, e.ToString(), Environment.NewLine);
            }
            return null;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Gives duplicate attachment base names unique names. Each repeat is saved to the temp
        /// folder as name_index.ext and removed from the message; after the scan it is added back,
        /// the message is saved and the temp copies are deleted. For scan.pdf at index 0 and
        /// scan.pdf at index 1, index 1 is seen first and kept, and index 0 becomes scan_0.pdf.
        /// </summary>
        public void RefreshAttacments(hMailServer.Message msg)
        {
            hMailServer.Attachments atts = msg.Attachments;
            if (null != atts && atts.Count > 0)
            {
                List<string> names = new List<string>();
                List<string> new_files = new List<string>();
                hMailServer.Attachment att;
                string att_file_path;
                string att_file_name;
                string att_file_name_no_ext;
                string new_att_file_name;
                string new_att_file_name_no_ext;
                string new_att_file_path;
                string temp_folder = Folders.Instance.TempFolder;
                // Walks from the last index down, so deleting atts[i] shifts only attachments
                // already visited.
                for (int i = atts.Count - 1; i > -1; i--)
                {
                    try
                    {
                        att = atts[i];
                        att_file_path = att.Filename;
                        FileInfo info = Utils.GetFileInfo(att_file_path);
                        // Attachments whose file is missing are skipped and do not reserve their
                        // name.
                        if (null == info || !info.Exists)
                        {
                            logger.Warn("Try to rename (info) file info that empty or not exists: {0}.", att_file_path); continue;
                        }

                        att_file_name = info.Name;
                        att_file_name_no_ext = FoldersBase.GetFileNameNoExtension(att_file_path);
                        if (names.Contains(att_file_name_no_ext))
                        {
                            new_att_file_name_no_ext = att_file_name_no_ext + "_" + i;
                            // Replacing inside the full file name keeps the extension, so scan.pdf
                            // becomes scan_0.pdf.
                            new_att_file_name = att_file_name.Replace(att_file_name_no_ext, new_att_file_name_no_ext);
                            new_att_file_path = Utils.Combine(temp_folder, new_att_file_name);
                            att.SaveAs(new_att_file_path);
                            att.Delete();
                            new_files.Add(new_att_file_path);
                        }
                        else { names.Add(att_file_name_no_ext); }
                    }
                    catch (Exception e) { logger.Error("Failed to Refresh Attacments  of the email id: {0}, path: {1}. Error: {2}", msg.ID, msg.Filename, e.Message); }
                }

                // Renamed files are added only after the loop, so they are never rescanned or
                // renamed twice.
                if (new_files.Count > 0)
                {
                    logger.Warn("Found same attacments names. Start to refresh attacments of the email id: {0}, path: {1}.", msg.ID, msg.Filename);
                    names.Clear();
                    foreach (var file in new_files)
                    {
                        try
                        {
                            if (File.Exists(file))
                            {
                                msg.Attachments.Add(file);
                            }
                            else { logger.Warn("Copy Failed to refresh attacments of the email id: {0}, path: {1}.", msg.ID, file); }
                        }
                        catch (Exception e) { logger.Error("Failed to Refresh Attacments  of the email id: {0}, path: {1}. Error: {2}", msg.ID, msg.Filename, e.Message); }
                    }
                    try
                    {
                        // Temporary copies are removed only after Save returns; if Save throws,
                        // they remain in the temp folder.
                        msg.Save();
                        foreach (var file in new_files)
                        {
                            Utils.Remove(file);
                        }
                    }
                    catch (Exception e) { logger.Error("Failed to Clear and save new renamed attacments of the email id: {0}, path: {1}. Error: {2}", msg.ID, msg.Filename, e.Message); }
                }
            }
        }

        /// <summary>
        /// Converts the message's internal date; a null message, a null date or a failed conversion
        /// all yield the current local time.
        /// </summary>
        public DateTime GetDateTime(hMailServer.Message msg)
        {
            if (null != msg && null != msg.InternalDate)
            {
                try
                {
                    return Convert.ToDateTime(msg.InternalDate);
                }
                catch { }
            }
            return DateTime.Now;
        }

        #endregion

        #region helpers mail
        /// <summary>
        /// Returns null at once for ids in DeletedMessageIds, so deleted messages are not fetched
        /// again. Otherwise it returns the cached message, or fetches the message by database id
        /// from a freshly connected account and caches it. If adding to the cache fails, the
        /// fetched message is still returned. Fetch errors are logged and give null.
        /// </summary>
        public hMailServer.Message GetMessage(long id)
        {
            if (DeletedMessageIds.Instance.HasId(id)) { return null; }
            lock (_lockObject)
            {
                try
                {
                    if (_list.ContainsKey(id))
                    {
                        return _list[id];
                    }
                }
                catch { }
                hMailServer.Account account = Connect();
                if (null == account) { return null; }
                try
                {
                    hMailServer.Message msg = account.Messages.get_ItemByDBID(id);
                    try
                    {
                        _list.Add(id, msg);
                    }
                    catch { }
                    return msg;
                }
                catch (Exception e) { logger.Info("Failed to get message by id = {0}. Error = {1}.", id, e.Message); }
            }
            return null;
        }

        /// <summary>
        /// A true result also leaves the message cached through GetMessage.
        /// </summary>
        public bool Exists(long id)
        {
            return null != GetMessage(id);
        }

        /// <summary>
        /// Returns the live Messages collection of a freshly connected account, or null when not
        /// valid or on error.
        /// </summary>
        public hMailServer.Messages GetMessages()
        {
            lock (_lockObject)
            {
                hMailServer.Account account = Connect();
                if (null == account) { return null; }
                try
                {
                    return account.Messages;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The id goes into DeletedMessageIds before any server call, so GetMessage stops returning
        /// it even if the delete fails. failed starts true and becomes false once an account is
        /// reached. It is set true around DeleteByDBID so an exception there counts as failure, and
        /// the message is then fetched again to see whether it is gone. The result is false with a
        /// warning when there is no account, false with a DeletedItems row when the message is
        /// still there, and true otherwise.
        /// </summary>
        public bool DeleteMessage(long id)
        {
            hMailServer.Message msg = null;
            bool failed = true;
            DeletedMessageIds.Instance.Add(id);
            lock (_lockObject)
            {
                try
                {
                    hMailServer.Account account = Connect();
                    if (null != account)
                    {
                        failed = false;
                        msg = account.Messages.get_ItemByDBID(id);
                        if (null != msg)
                        {
                            failed = true;
                            account.Messages.DeleteByDBID(id);
                            failed = false;
                            msg = account.Messages.get_ItemByDBID(id);
                        }
                    }
                }
                catch { if (!failed) { msg = null; } }
            }

            // Both conditions hold together only when Connect returned no account.
            if (failed && null == msg)
            {
                logger.Warn("Failed to connect to remove the mail message ({0}) from inbox folder.", id);
                return false;
            }

            // The message still exists, so it is stored in DeletedItems. On success, any earlier
            // DeletedItems row and the cache entry for the id are removed.
            if (null != msg)
            {
                logger.Warn("Failed to remove the mail message ({0}) from inbox folder. Add to deleted table.", id);
                DeletedItems.Instance.Insert(new FaxDbRow(msg));
            }
            else
            {
                logger.Info("Succeeded to remove the mail message ({0}) from inbox folder.", id);
                DeletedItems.Instance.Remove(id);
                try
                {
                    if (_list.ContainsKey(id))
                    {
                        _list.Remove(id);
                    }
                }
                catch { }
            }

            return (null == msg); // deleted successfully
        }

        /// <summary>
        /// Saves only the first attachment that CoverPage.IsCoverPageFile accepts. It goes into the
        /// converter input folder under a name built from the message id, the fax number and the
        /// attachment's extension. Returns false for null arguments or when no attachment
        /// qualifies.
        /// </summary>
        public bool SaveCoverPageFile(hMailServer.Message msg, BaseXml bxml)
        {
            if (null != msg && null != bxml)
            {
                int cnt = msg.Attachments.Count;
                hMailServer.Attachment att;
                for (int i = 0; i < cnt; i++)
                {
                    att = msg.Attachments[i];
                    if (CoverPage.IsCoverPageFile(att.Filename))
                    {
                        CoverPageData cpdata = CoverPageData.Instance;
                        string extension = Utils.GetExtension(att.Filename);
                        string cp_image_file_name = CoverPage.GetCoverPageImageFileName(msg.ID, bxml.Number, extension);
                        string cp_image_file_path = FoldersBase.GetFilePath(cpdata.ConverterInFolder, cp_image_file_name);
                        return SaveAttAs(msg, att, cp_image_file_path);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// An existing destination file is left untouched and still counts as success; false comes
        /// only from an exception while saving.
        /// </summary>
        public bool SaveAttAs(hMailServer.Message msg, hMailServer.Attachment att, string destFilePath)
        {
            try
            {
                if (!File.Exists(destFilePath))
                {
                    att.SaveAs(destFilePath);
                    logger.Info("Finished to save attacment to file: {0}.", destFilePath);
                }
                else { logger.Trace("File: {0} exists. Ignore and continue next file.", destFilePath); }
                return true;
            }
            catch (Exception e) { logger.Error("Failed to save the message attachment: id = '{0}', file name = {1}. Error: {2}.", msg.ID, att.Filename, e.Message); }
            return false;
        }

        #endregion

        #region helpers content

        /// <summary>
        /// The detector's subject replaces the raw subject only when it is not empty.
        /// </summary>
        public string GetSubject(hMailServer.Message msg)
        {
            string subject = msg.Subject;
            LanguageSubjectDetector language_subject_ditector = LanguageSubjectDetector.Instance;
            string sbj = language_subject_ditector.GetSubject(msg.Subject);
            if (!string.IsNullOrEmpty(sbj)) { subject = sbj; }

            return subject;
        }

        /// <summary>
        /// Leans toward having a body: a null message or any exception returns true. The text body
        /// is flattened and stripped of BodyInnerTemplate, and any text left means a body. When a
        /// body made only of the template and line breaks comes out empty, the decision passes to
        /// the HTML body.
        /// </summary>
        public bool HasBody(hMailServer.Message msg)
        {
            if (null == msg) { return true; }
            try
            {
                string text_body = msg.Body;
                if (!string.IsNullOrEmpty(text_body))
                {
                    text_body = GetNoNewLineString(text_body);
                    if (!string.IsNullOrEmpty(BodyInnerTemplate))
                    {
                        text_body = text_body.Replace(BodyInnerTemplate, "");
                    }
                }
                if (!string.IsNullOrEmpty(text_body) && text_body.Length > 0)
                {
                    logger.Info( "email id = {0}, has TEXT body {1}", msg.ID, text_body);
                    return true;
                }

                return HasBody(msg.HTMLBody);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Returns false for missing HTML, a missing body element, or body text that is empty after
        /// flattening, after removing BodyInnerTemplate, or after removing &amp;nbsp;. A missing
        /// document node or a parse exception returns true.
        /// </summary>
        protected bool HasBody(string html)
        {
            if (string.IsNullOrEmpty(html)) { return false; }
            try
            {
                HtmlAgilityPack.HtmlDocument htmlDoc = new HtmlAgilityPack.HtmlDocument();
                htmlDoc.LoadHtml(html);
                if (null == htmlDoc.DocumentNode)
                {
                    logger.Info("email no DocumentNode html = {0}, return true", html);
                    return true;
                }

                // The XPath //body takes the first body element anywhere in the document.
                HtmlAgilityPack.HtmlNode node = htmlDoc.DocumentNode.SelectSingleNode("//body");
                if (null == node)
                {
                    logger.Info("email no BODY HtmlNode html = {0}, return false", html);
                    return false;
                }

                string inner_text = node.InnerText;
                if (string.IsNullOrEmpty(inner_text))
                {
                    logger.Info("email no InnerText html = {0}, return false", html);
                    return false;
                }

                string text = GetNoNewLineString(inner_text);
                if (string.IsNullOrEmpty(text))
                {
                    logger.Info( "email no Replaced \\r\\n InnerText html = {0}, return false", text);
                    return false;
                }

                if (!string.IsNullOrEmpty(BodyInnerTemplate))
                {
                    text = text.Replace(BodyInnerTemplate, "");
                }
                if (string.IsNullOrEmpty(text))
                {
                    logger.Info("email no Replaced BodyInnerTemplate InnerText html = {0}, return false", text);
                    return false;
                }

                // InnerText keeps the entity text, so "<body>&nbsp;\r\n</body>" reaches here as
                // "&nbsp;" and becomes "", meaning no body.
                text = text.Replace("&nbsp;", "");
                return !string.IsNullOrEmpty(text);
            }
            catch (Exception e) { logger.Warn("Failed to detect empty HTML BODY. {0}. Error: {1}.", html, e.Message); }
            return true;
        }

        /// <summary>
        /// An id that GetMessage cannot return, including one already deleted, gives HasBody(null),
        /// which is true.
        /// </summary>
        public bool HasBody(long id)
        {
            return HasBody(GetMessage(id));
        }

        /// <summary>
        /// A null message throws on Attachments; the exception is caught and gives false.
        /// </summary>
        public bool HasAttachments(hMailServer.Message msg)
        {
            try { return msg.Attachments.Count > 0; }
            catch { }
            return false;
        }

        public bool HasAttachments(long id)
        {
            try { return HasAttachments(GetMessage(id)); }
            catch { }
            return false;
        }

        /// <summary>
        /// Because HasBody treats a null message as having a body, this returns true for a null
        /// message too.
        /// </summary>
        public bool HasValidImage(hMailServer.Message msg)
        {
            return HasBody(msg) || HasAttachments(msg);
        }

        public bool HasValidImage(long id)
        {
            return HasValidImage(GetMessage(id));
        }
        #endregion
    }

}
