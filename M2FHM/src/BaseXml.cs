/*
 * Manages one fax status XML file for a mail message, identified by a numeric ID and a number,
 * kept in a folder derived from both. Construction only works out and creates the folders and file
 * paths. Load builds the file from the hMailServer message when it is missing, merges in sender
 * details returned by the web admin, and then validates the called number and csid. All reads and
 * writes go through Utils helpers on the faxoutinfo node, each under a per-instance lock, and
 * Create2Faxsender copies selected values into a second XML in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Web.UI;
using F2MHelper;
using NLog;

namespace M2FHM
{
    public class BaseXml
    {
        /// <summary>
        /// Splits the file name into ID and number text; if the parsed ID is zero or less, Init is
        /// not called, so no folders are created and the path properties stay unset.
        /// </summary>
        public BaseXml(string file_name)
        {
            string _id = "", _number = "";
            Utils.SplitFileName(file_name, ref _id, ref _number);

            long id = Utils.GetLong(_id, 0L);
            if(id > 0)
            {
                Init(Folders.Instance.Sources, id, _number);
            }
        }
        #region Fields
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards file access for this instance only; another BaseXml built for the same file has
        /// its own lock object.
        /// </summary>
        protected object _lockObject = new object();
        #endregion
        public BaseXml(long _id, string _number)
        {
            Init(Folders.Instance.Sources, _id, _number);
        }

        /// <summary>
        /// Virtual and called from the constructors, so an override runs before the body of a
        /// derived constructor. Each folder is created before the next one is derived from it:
        /// Root, then FolderByID from Root and the ID, then FolderByNumber from FolderByID and the
        /// number.
        /// </summary>
        protected virtual void Init(string _root, long _id, string _number)
        {
            Root = _root;
            FoldersBase.CreateDir(Root);

            var folders = Folders.Instance;

            ID = _id;
            FolderByID = FoldersBase.GetPath(Root, _id);
            FoldersBase.CreateDir(FolderByID);

            FolderByNumber = FoldersBase.GetPath(FolderByID, _number);
            FoldersBase.CreateDir(FolderByNumber);

            Number = _number;
            FileName = Formatter.Instance.GetXmlFileName(_id, _number);
            FilePath = Formatter.Instance.GetXmlFilePath(FolderByNumber, FileName);

            FileNameImage = Formatter.Instance.GetImageFileName(_id, _number);
            FilePathImage = Formatter.Instance.GetImageFilePath(FolderByNumber, FileNameImage);

            // A snapshot taken at construction; only Create refreshes it later.
            FileExist = File.Exists(FilePath);
        }

        public void Load()
        {
            // An existing file is kept as it is, so the web admin merge and validation run only
            // when the file is first built.
            if (File.Exists(FilePath)) return;

            lock (_lockObject)
            {
                // The order matters: SetWebAdminFaxDetails reads senderName, senderMail and
                // xmlName from the file Create just wrote, and Validate then reads callednum and
                // csid, which may have been filled in by the web admin step.
                Create(HMailServer.Instance.GetMessage(ID));
                SetWebAdminFaxDetails();
                Validate();
            }
        }

        /// <summary>
        /// Returns false after logging if any step throws; in that case FileExist and
        /// CreateTimeSeconds are not updated.
        /// </summary>
        protected virtual Boolean Create(hMailServer.Message _msg)
        {
            var ret = true;
            try
            {
                From = _msg.FromAddress;

                var vals = new Dictionary<string, object>();

                var cols = DllEnums.GetValues<Columns>();

                // Every Columns value is first set to an empty string, so the XML gets a node for
                // each column even when no value is assigned below.
                foreach (var _col in cols)
                {
                    vals.Add(_col.ToString(), "");
                }

                vals[Columns.status.ToString()] = 0;
                vals[Columns.msgid.ToString()] = ID;

                vals[Columns.ident.ToString()] = ID; //required for TPM

                vals[Columns.senderMail.ToString()] = _msg.FromAddress;

                var sender = _msg.From;
                // With an empty display name, the left part of the sender address from MailUtils
                // becomes senderName.
                if (string.IsNullOrEmpty(sender))
                {
                    sender = MailUtils.GetMailLeftAddress(_msg.FromAddress);
                    logger.Warn("Message has empty FROM field. Set left email address as from: {0}.", sender);
                }
                vals[Columns.senderName.ToString()] = sender;

                var err = Errors.Instance.GetErrorItem(ConfigOptionalNames.ValuesOk);

                vals[Columns.FaxErrorNum.ToString()] = err.Error;
                vals[Columns.faxErrorText.ToString()] = err.Note; 

                // The page count starts as the number of attachments on the message.
                vals[Columns.pages.ToString()] = _msg.Attachments.Count;

                // The number from the file name fills both xmlName and callednum.
                vals[Columns.xmlName.ToString()] = Number;
                vals[Columns.callednum.ToString()] = Number;

                vals[Columns.time.ToString()] = DateTime.Now;

                vals[Columns.duration.ToString()] = -1;
                vals[Columns.price.ToString()] = "";

                // attempts is the count of the collection that SMessageNumbers holds for this ID.
                var msgIds = SMessageNumbers.Instance.GetOrAdd(ID);

                vals[Columns.attempts.ToString()] = msgIds.Count; ;
                // csid starts empty, so IsValid fails unless a later update fills it in.
                vals[Columns.csid.ToString()] = "";
                vals[Columns.tsid.ToString()] = "";
                vals[Columns.profile.ToString()] = "";

                Utils.CreateXML(FilePath, XmlNodes.faxoutinfo, vals);
                logger.Debug("XML status file: {0} not exists. Created new.", FilePath);

                FileExist = File.Exists(FilePath);

                CreateTimeSeconds.Instance.GetOrAdd(ID);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create xml file by ID = {0}. Error: '{1}'.", ID, ex.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Sends the sender name, sender mail and xmlName stored in the file to the web admin and
        /// writes back the values it returns. A null or empty reply leaves the file unchanged. Any
        /// failure is logged and not rethrown.
        /// </summary>
        public void SetWebAdminFaxDetails()
        {
            try
            {
                logger.Trace("Start to update fax status to web admin . ID = {0}. file = {1}", ID, FilePath);
                var data = new Dictionary<string, object> {
                    { Columns.senderName.ToString(), GetString(Columns.senderName) },
                    { Columns.senderMail.ToString(), GetString(Columns.senderMail) },
                        { Columns.xmlName.ToString(), GetString(Columns.xmlName) }
                    };

                var vals = WebRequestManager.GetFaxDetails(Configurations.Instance.WebAdminUriBuilder, data);

                if (vals == null || vals.Count == 0) return;

                logger.Info("Got user fax details. ID = {0}. File = {1}. Email = {2}", ID, FilePath, From);

                // Despite its name, exclude_list collects the entries that will be written to the
                // file.
                var exclude_list = new Dictionary<string, object>();

                foreach (var val in vals)
                {
                    var node = val.Key;
                    var value = val.Value;

                    try
                    {
                        if (node.Equals(Columns.senderName.ToString()))
                        {
                            var s = Utils.GetString(value, "");
                            // An empty or "*" senderName from the web admin is skipped, so the
                            // sender name already in the file is kept.
                            if (string.IsNullOrEmpty(s) || s.Equals("*"))
                            {
                                logger.Info("User passed validation as an anonymous user ( *@vendor.example ). Don't change from name to new value: {0}", s);
                                continue;
                            }
                        }

                        exclude_list.Add(node, value);
                    }
                    catch(Exception ex)
                    {
                        logger.Error("Failed to add new value to node: {0} of the xml file: {1}. Error: {2}", node, FilePath, ex.Message);
                    }
                }

                Update(exclude_list);
            }
            catch(Exception ex)
            {
                logger.Error("Failed to Update web admin fax status.{0} Error: {1}", Environment.NewLine, ex.Message);
            }
        }

        /// <summary>
        /// When callednum or csid is empty, the WrongCalledNumber error is recorded through
        /// UpdateData, and an empty file with the XML file name is created in the ID folder, not in
        /// the number folder.
        /// </summary>
        protected void Validate()
        {
            if (!IsValid)
            {
                var _error = Errors.Instance.GetErrorItem(ConfigOptionalNames.WrongCalledNumber);

                UpdateData.Instance.Update(ID, Number, _error);

                var f = FoldersBase.GetPath(Root, ID);

                var s = FoldersBase.CreateDir(f);
                // If the ID folder cannot be created, the error is still recorded but no empty
                // file is written.
                if (!s) return;

                logger.Warn("Failed to validate fax number. Create handled empty file: {0} in folder: {1}.", FileName, f);
                MailUtils.CreateEmtyFile(f, FileName);
            }
        }

        public Dictionary<string, object> GetAll()
        {
            Dictionary<string, object> _ret;
            lock (_lockObject)
            {
                _ret = Utils.GetElements(FilePath, XmlNodes.faxoutinfo);
            }

            return _ret;
           
        }

        /// <summary>
        /// Each call reads the file again; nothing is cached between calls.
        /// </summary>
        public virtual int GetInt(Columns node)
        {
            int _ret; 
            lock (_lockObject)
            {
                _ret = Utils.GetNodeIntValue(FilePath, XmlNodes.faxoutinfo, node);
            }

            return _ret;
        }

        public virtual string GetString(Columns node)
        {
            string _ret;
            lock (_lockObject)
            {
                _ret = Utils.GetNodeValue(FilePath, XmlNodes.faxoutinfo, node);
            }

            return _ret;
            
        }

        /// <summary>
        /// Writes the item's Note into faxErrorText and its Error into FaxErrorNum in one update.
        /// </summary>
        public virtual Boolean Update(ErrorItem item)
        {
            return Update(new Dictionary<string, object>
            {
                { Columns.faxErrorText.ToString() , item.Note },
                { Columns.FaxErrorNum.ToString(), item.Error }
            });
        }

        public Boolean Update(string node, object value)
        {
            return Update(new Dictionary<string, object> { { node, value } });
        }

        public Boolean Update(Dictionary<Columns, object> value)
        {
            return Update(ConvertToStringObject(value));
        }

        /// <summary>
        /// A null or empty input gives an empty dictionary, and an entry whose Add throws is
        /// dropped.
        /// </summary>
        protected Dictionary<string, object> ConvertToStringObject(Dictionary<Columns, object> value)
        {
            Dictionary<string, object>  _ret = new Dictionary<string, object>();

            if(value!=null && value.Count>0)
            {
                foreach(var val in value)
                {
                    try
                    {
                        _ret.Add(val.Key.ToString(), val.Value);
                    }
                    catch { }
                }
            }

            return _ret;
        }

        /// <summary>
        /// Every Update overload ends here; the result is whatever SetNodeElementValues returns for
        /// the batch.
        /// </summary>
        public Boolean Update(Dictionary<string, object> value)
        {
            Boolean ret = false;
            lock (_lockObject)
            {
                ret = Utils.SetNodeElementValues(FilePath, XmlNodes.faxoutinfo, value);
            }

            return ret;
        }


        /// <summary>
        /// Builds a separate XML in the temp folder with the same file name as the status file.
        /// Stored columns are mapped onto the sender's keys: dial becomes callingnum, profile
        /// becomes remoteid, tsid becomes localid and csid becomes destinationip. Note and error
        /// come from Errors.ErrorOk, not from the stored error. The method returns the path only if
        /// the file exists after writing, and null otherwise, including after an exception.
        /// </summary>
        public string Create2Faxsender()
        {
            string _folder = Folders.Instance.TempFolder;
            FoldersBase.CreateDir(_folder);
            string file = FoldersBase.GetFilePath(_folder, FileName);
            try
            {
                Dictionary<string, object> _ret = new Dictionary<string, object>();
                _ret["callednum"] = GetNodeValueEncoded(Columns.callednum);
                _ret["callingnum"] = GetNodeValueEncoded(Columns.dial);
                _ret["displayname"] = GetNodeValueEncoded(Columns.senderName);
                _ret["retry"] = "";
                _ret["remoteid"] = GetNodeValueEncoded(Columns.profile);
                _ret["localid"] = GetNodeValueEncoded(Columns.tsid);
                _ret["destinationip"] = GetNodeValueEncoded(Columns.csid);

                var err = Errors.Instance.ErrorOk;

                _ret["note"] = Utils.GetEncoded(err.Note);
                // The error value is stored without encoding, while every string value above goes
                // through Utils.GetEncoded.
                _ret["error"] = err.Error;

                Utils.CreateXML(file, XmlNodes.faxoutinfo, _ret);
                if (File.Exists(file))
                {
                    logger.Info("Created new xml for fax sender {0}. Content: {1}", file, _ret.ToString());
                    return file;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create fax sender xml file by ID = {0}. Error: '{1}'.", file, ex.Message);
            }
            logger.Warn("Failed to create new xml for fax sender {0}.", file);
            return null;
        }

        public string GetNodeValueEncoded(Columns node)
        {
            return Utils.GetEncoded(GetString(node));
        }

        #region Properties
        [DefaultValue(0)]
        public long ID { get; protected set; }

        [DefaultValue(0)]
        public string Number { get; protected set; }

        [DefaultValue("")]
        public string Root { get; protected set; }

        [DefaultValue("")]
        public string FolderByID { get; protected set; }

        [DefaultValue("")]
        public string FolderByNumber { get; protected set; }
        
        [DefaultValue("")]
        public string FileName { get; protected set; }

        [DefaultValue("")]
        public string FilePath { get; protected set; }

        [DefaultValue(false)]
        public bool FileExist { get; protected set; }

        [DefaultValue("")]
        public string FileNameImage { get; protected set; }

        [DefaultValue("")]
        public string FilePathImage { get; protected set; }
        
        [DefaultValue("")]
        public string From { get; protected set; }

        /// <summary>
        /// Reads the file twice, once for callednum and once for csid, and is true only when both
        /// are non-empty.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var _number = GetString(Columns.callednum);
                var _device = GetString(Columns.csid);

                return (!string.IsNullOrEmpty(_number) && !string.IsNullOrEmpty(_device));
            }
        }
        #endregion

        /// <summary>
        /// The list of columns to get 
        /// </summary>
        /// <param name="columns">Columns to get values by</param>
        /// <option type="Pair">"Left" - the fax column name, "Right" - the xml node value</options>
        /// <returns></returns>
        public List<Pair> GetPairs(List<Columns> columns)
        {
            // Pairs each requested column with its current value. If anything throws, including a
            // null list, the pairs collected so far are returned.
            List<Pair> ret = new List<Pair>();
            try
            {
                foreach (var _col in columns)
                {
                    ret.Add(new Pair(_col, GetString(_col)));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create the pair list of columns. Error: {0}", ex.Message);
            }

            return ret;
        }
    }
}
