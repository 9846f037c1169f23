/*
 * Moves each incoming fax from the Solvolia drop folder to the ready folder or to failure.
 * HandleFiles passes every config file to HandleFile, which skips locked files, deletes XML marked
 * canceled, rejected or without image, adds the service's own nodes, and looks for the image with
 * the same name and the sender extension. A valid pair is moved with its attachment into
 * Ready\<ID>, copied to Failed\<ID>, archived and marked ready to send. An invalid one goes to the
 * failed or unknown folder with an admin email. Missing pairs and errors raise retry counters kept
 * in the XML until FAX_SEARCH_PAIR is reached.
 */
using F2MHelper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Fax_To_Email {
    class Solvolia : BaseFolder {
        protected static readonly Solvolia _instance = new Solvolia();
        protected int _ok;
        public static Solvolia Instance { get { return _instance; } }
        /// <summary>
        /// Built on first use of Instance, so Folders.Instance must already have resolved the
        /// Solvolia path.
        /// </summary>
        private Solvolia() {
            Init(Folders.Instance.Solvolia);
            logger.Info("Solvolia instance started.");
            _ok = F2MHelper.Utils.GetInt(Errors.Instance.ErrorOk.Error, 200);
        }
        private void test() {
            try {
                string ID = "12414234";
                JsonFaxIn _JsonFaxIn = new JsonFaxIn(Folder, ID);
                _JsonFaxIn.id = ID;
                _JsonFaxIn.Save();
                _JsonFaxIn.UpdatePropValue(JsonElements.error, 202);
                JsonFaxIn _JsonFaxs = new JsonFaxIn(Folder, ID);
                int er = _JsonFaxs.error;
            }
            catch (Exception e) {
                logger.Error(e.Message);
            }
        }
        /// <summary>
        /// HandleFile catches its own exceptions, so this catch sees only errors that escape it,
        /// and such an error ends the rest of the batch; UNKNOWN is returned on every path.
        /// </summary>
        public override ConfigOptionalNames HandleFiles() {
            string[] cfgFiles = GetConfigFiles();
            if(null != cfgFiles && cfgFiles.Length > 0) {
                try {
                    foreach(string cfgFile in cfgFiles) {
                        HandleFile(cfgFile);
                    }
                }
                catch (Exception e) {
                    logger.Error("Failed to handle sending files. Error: '{0}'.", e.Message);
                }
            }
            return ConfigOptionalNames.UNKNOWN;
        }
        /// <summary>
        /// Steps run in a fixed order: the lock check, then the XML check that may delete or fail
        /// the file, then the service nodes. The nodes must exist before the pair lookup because
        /// they add the RetryFileSearching and RetryHandle counters that the retry handling reads
        /// and increments.
        /// </summary>
        public void HandleFile(string xmlFileUrl) {
            try {
                if (F2MHelper.Utils.IsFileLocked(xmlFileUrl)) {
                    logger.Warn("The file is locked: {0}. Do nothing.", xmlFileUrl);
                    return;
                }
                //check xml is ok
                if (!IsXmlFileReadyToUse(xmlFileUrl)) {
                    // False means the file was already deleted or sent to the failed folder, so
                    // nothing more is done with it here.
                    return;
                }
                //append service nodes
                AppendServiceNodes(xmlFileUrl);

                //handle
                string faxImageFileUrl = GetXmlFileHasPair(xmlFileUrl);
                // A null or empty result means no image pair exists yet.
                if (!string.IsNullOrEmpty(faxImageFileUrl)) {
                    // A damaged image fails the fax at once, with Corrupt_Image_File as its status
                    // and no retry.
                    if (Fax_To_Email.Cls.SBitMiracle.IsCorruptedImage(faxImageFileUrl)) { 
                        logger.Warn("The file {0} is corrupted. Remove pairs.", xmlFileUrl);
                        SendFailed(xmlFileUrl, ConfigOptionalNames.Corrupt_Image_File, FailedFolder.Instance.Folder);
                        return;
                    }
                    TryMoveReady(xmlFileUrl, faxImageFileUrl);
                }
                else {
                    // With no pair yet, the search counter rises, and the fax fails only once that
                    // counter reaches the limit.
                    CheckMaxRetryReached(xmlFileUrl, FaxElements.RetryFileSearching);
                }
            }
            catch (Exception e) {
                logger.Error("Failed to handle file: {0}. Error: '{1}'.", xmlFileUrl, e.Message);
                // Any other error counts against the separate RetryHandle counter.
                CheckMaxRetryReached(xmlFileUrl, FaxElements.RetryHandle);
            }
        }
        private void TryMoveReady(string xmlFileUrl, string fax) {
            try {
                FaxXml _FaxXml = new FaxXml(xmlFileUrl);
                // Any ValidResult other than result_ok sends the fax to the unknown folder, not
                // the failed one, with that result as its status.
                if(_FaxXml.ValidResult != ConfigOptionalNames.result_ok) {
                    logger.Warn("User ({0}) has no permision to get fax.", _FaxXml.ToD);
                    SendFailed(xmlFileUrl, _FaxXml.ValidResult, UnknownFolder.Instance.Folder);
                    return;
                }

                MoveReady(fax, _FaxXml);
            }
            catch (Exception e) {
                logger.Error("Failed to try to move fax: {0}to ready folder. Error: {1}",xmlFileUrl, e.Message);
            }
        }
        /// <summary>
        /// Returns false only after the file is dealt with: unreadable XML goes to the failed
        /// folder, and an Error node equal to the canceled, rejected or no-image description
        /// deletes the file. Any other value, an empty one, or an exception during the check
        /// returns true, and handling goes on.
        /// </summary>
        private bool IsXmlFileReadyToUse(string xmlFileUrl) {
            try {
                XDocument document = F2MHelper.HandleXDocument.Instance.Read(xmlFileUrl);
                if (null == document) {
                    logger.Warn("Failed to read xml document send failed to admin. File: {0}.", xmlFileUrl);
                    SendFailed(xmlFileUrl, ConfigOptionalNames.Failed_Read_Xml_File, FailedFolder.Instance.Folder);
                    return false; 
                }
                string error = F2MHelper.Utils.GetNodeValue(xmlFileUrl, FaxElements.Error);
                if (!string.IsNullOrEmpty(error)) {
                    string canceled = DllEnums.GetEnumDescription(ConfigOptionalNames.Canceled_Image_File);
                    string rejected = DllEnums.GetEnumDescription(ConfigOptionalNames.Rejected_Image_File);
                    string noImage = DllEnums.GetEnumDescription(ConfigOptionalNames.No_Image_File);
                    // The match uses the enum descriptions, not member names, so the Error node
                    // must hold the description text.
                    if (error.Equals(canceled) || error.Equals(rejected) || error.Equals(noImage)) {
                        string op = error.Equals(canceled) ? "canceled" : error.Equals(rejected) ? "rejected" : "no fax image";
                        logger.Warn("------------------------------------  Fax  Error = {0}, Note = {1}  -------------------------------------------------------", error, op);
                        logger.Warn("Found  {0} (error = {1}) xml file: {2}. DELETE the file", op, error, xmlFileUrl);
                        logger.Warn("------------------------------------  Fax  Error = {0}, Note = {1}  -------------------------------------------------------", error, op);
                        F2MHelper.Utils.Remove(xmlFileUrl);
                        return false;
                    }
                }
            }
            catch (Exception e) {
                logger.Error("Failed to detect error value of the fax XML file {0}. Error: {1}", xmlFileUrl, e.Message);
            }
            return true;
        }
        /// <summary>
        /// Swaps the XML extension for the sender extension, so D:\in\4711.xml becomes
        /// D:\in\4711.tif; null means the image is not there or the lookup failed.
        /// </summary>
        private string GetXmlFileHasPair(string xmlFileUrl) {
            try {
                string fromExtension = Path.GetExtension(xmlFileUrl);
                string toExtension = "." + Folders.Instance.FaxSenderExtension;
                string url = xmlFileUrl.Replace(fromExtension, toExtension);
                return File.Exists(url) ? url : null;
            }
            catch (Exception e) {
                logger.Error("Failed to detect fax image pair file by XML {0}. Error: {1}", xmlFileUrl, e.Message);
            }
            return null;
        }
        private string GetXmlFileHasPair_old(string xmlFileUrl) {
            try {
                FileInfo info = new FileInfo(xmlFileUrl);
                string name = info.Name;
                string nameOnly = FoldersBase.GetFileNameNoExtension(xmlFileUrl);
                string faxToSearch = FoldersBase.GetFilePath(Folder, nameOnly, Folders.Instance.FaxSenderExtension);
                return File.Exists(faxToSearch) ? faxToSearch : null;
            }
            catch(Exception e) {
                logger.Error("Failed to detect fax image pair file by XML {0}. Error: {1}", xmlFileUrl, e.Message);
            }
            return null;
        }
        private void MoveReady(string fax, FaxXml _FaxXml) {
            try {
                // ErrorOk starts at 0 from AppendServiceNodes, and a zero here sends the fax
                // through Convert before the move.
                int noFax = F2MHelper.Utils.GetNodeIntValue(_FaxXml.FileUrl, FaxElements.ErrorOk);
                if (noFax == 0) {
                    Convert(_FaxXml);
                }
                // Each fax gets its own Ready\<ID> subfolder, the unit that the ready folder
                // handler sends and then deletes.
                string dirUrl = F2MHelper.Utils.Combine(Folders.Instance.Ready, _FaxXml.ID);
                // The template attachment is copied next to the XML so that all three files move
                // in one call. The file at tempImageFax stays in place, and Archive later uses its
                // name to find the archived copy.
                string tempImageFax = _FaxXml.LoadTemplateAttacment();
                FileInfo _FileInfo = new FileInfo(tempImageFax);
                string copyUrl = FoldersBase.GetFilePath(Folder, _FileInfo.Name);
                F2MHelper.Utils.Copy(tempImageFax, copyUrl);
                // XML, image and attachment copy move together, and on false nothing is backed up,
                // archived or marked ready.
                bool moved = F2MHelper.Utils.MoveFiles(new string[] { _FaxXml.FileUrl, fax, copyUrl }, dirUrl);
                if (moved) {
                    logger.Info("All files moved to ready folder to scan. ID = {0}.", _FaxXml.ID);
                    string failedUrl = F2MHelper.Utils.Combine(Folders.Instance.Failed, _FaxXml.ID);
                    DirectoryInfo dirInfo = new DirectoryInfo(dirUrl);
                    // A copy also goes to Failed\<ID>, and only CleanFolders with result_ok true
                    // removes it.
                    F2MHelper.Utils.CopyDirectory(dirInfo, new DirectoryInfo(failedUrl));
                    string faxXmlFile = F2MHelper.Utils.Combine(dirUrl, _FaxXml.FileName);
                    // The XML is reopened at its new path because the original file has moved.
                    FaxXml faxXml = new FaxXml(faxXmlFile);
                    Archive(dirInfo, faxXml, tempImageFax);
                    ChangeStatus(faxXml.FileUrl, ConfigOptionalNames.status_ready_to_send);
                }
                else {
                    logger.Warn("??????????????????????????????????????????????????????????????");
                    logger.Warn("Failed to move All files to ready folder to scan. ID = {0}.", _FaxXml.ID);
                    logger.Warn("??????????????????????????????????????????????????????????????");
                }
            }
            catch (Exception e) {
                logger.Error("Failed to move fax files {0} to ready folder. Error: {1}", _FaxXml.FileUrl, e.Message);
                // A failure while moving also counts against RetryHandle.
                CheckMaxRetryReached(_FaxXml.FileUrl, FaxElements.RetryHandle);
            }
        }
        /// <summary>
        /// IsMaxReached does the counting, and only when the limit is hit does this set the retry
        /// status and send the fax to the failed folder.
        /// </summary>
        private void CheckMaxRetryReached(string xmlFileUrl, FaxElements retryCounter) {
            bool reached = IsMaxReached(xmlFileUrl, retryCounter);
            if (reached) {
                // Search and handle retries map to different statuses, so the status passed to the
                // admin email shows which limit was hit.
                ConfigOptionalNames status = retryCounter == FaxElements.RetryFileSearching ? ConfigOptionalNames.status_retry_search_pair : ConfigOptionalNames.status_retry_handle;
                ChangeStatus(xmlFileUrl, status);
                SendFailed(xmlFileUrl, status, FailedFolder.Instance.Folder);
            }
        }
        /// <summary>
        /// Both counters share the FAX_SEARCH_PAIR limit of 10. Below it, the XML counter node is
        /// incremented and the new count goes to FaxStatus with the doing-retry status; for
        /// example, a node holding 3 gives a recorded and logged count of 4.
        /// </summary>
        protected bool IsMaxReached(string xmlFileUrl, FaxElements retryCounter) {
            string fileID = F2MHelper.Utils.GetId(xmlFileUrl);
            int configMax = Folders.Instance.FAX_SEARCH_PAIR;
            bool reached = F2MHelper.Utils.IsMaxReached(xmlFileUrl, retryCounter, configMax);
            if (reached) {
                string faxError = F2MHelper.Utils.GetNodeValue(xmlFileUrl, FaxElements.Error);
                ConfigOptionalNames retryType = ConfigOptionalNames.result_ok;
                if (!string.IsNullOrEmpty(faxError)) {
                    // The Error node is parsed by enum member name here, unlike the description
                    // match in IsXmlFileReadyToUse, and it only adds the extra
                    // Send_Transmission_Error log line.
                    retryType = (ConfigOptionalNames)DllEnums.GetValueOf(typeof(ConfigOptionalNames), faxError);
                }
                string type = retryCounter == FaxElements.RetryFileSearching ? "SEARCH IAMGE PAIR" : "RETRY HANDLE";
                string message = F2MHelper.Utils.FormatString("Searching fax image pair was max reached: {0}, file: {1}.", configMax, xmlFileUrl);
                if (FaxElements.RetryHandle == retryCounter) {
                    message = F2MHelper.Utils.FormatString("Trying to handle file was max reached: {0}, file: {1}.", configMax, xmlFileUrl);
                }
                logger.Warn("--------------------------- MAX {0} REACHED ------------------------------------------------------", type);
                logger.Warn(message);
                logger.Warn("RETRY MAX REACHED [{0} :  {1}]. Move files to failed folder. Send failed email. ID = {2}", retryCounter.ToString(), message, fileID);
                if (retryType == ConfigOptionalNames.Send_Transmission_Error) {
                    logger.Warn("============ Fax  Error = 6 :  Send transmission error. ========");
                }
                logger.Warn("--------------------------- MAX {0} REACHED ------------------------------------------------------", type);
            }
            else {
                int counter = F2MHelper.Utils.GetNodeIntValue(xmlFileUrl, retryCounter);
                // This local copy is raised separately so the status record and the log show the
                // count after this attempt.
                counter++;
                F2MHelper.Utils.IncrementNodeElement(xmlFileUrl, retryCounter);
                ErrorItem doing = F2MHelper.Errors.Instance.GetErrorItem(ConfigOptionalNames.status_doing_retry);
                Dictionary<CdrDbSchema, object> values = new Dictionary<CdrDbSchema, object>() {
                    { CdrDbSchema.RetryCounter, counter },
                    { CdrDbSchema.Status, doing.Error},
                    { CdrDbSchema.Note, doing.Note}
                };
                FaxStatus.Instance.Update(xmlFileUrl, values);

                string type = retryCounter == FaxElements.RetryFileSearching ? "Not found search image pair" : "Failed to handle file";
                logger.Warn("{0}: {1} times. ID = {2}", type, counter, fileID);
            }
            return reached;
        }
        /// <summary>
        /// Order matters: the status is set and the XML copied to toFolder before cleanup.
        /// CleanFolders with result_ok false clears the Solvolia, ready, trash and temp folders but
        /// leaves failed and unknown, and toFolder is one of these two in every call here.
        /// </summary>
        protected void SendFailed(string xmlFileUrl, ConfigOptionalNames st, string toFolder) {
            ChangeStatus(xmlFileUrl, st);
            Copy2Folder(xmlFileUrl, toFolder);
            string id = "";
            try {
                FaxXml _FaxXml = new FaxXml(xmlFileUrl);
                id = _FaxXml.ID;
                // An un-permitted status is written into ValidResult so that the admin email built
                // from this FaxXml reflects it.
                if(st == ConfigOptionalNames.result_un_permited) {
                    _FaxXml.ValidResult = ConfigOptionalNames.result_un_permited;
                }
                Email email = Fax_To_Email.F2MCustomize.Instance.GetEmail(_FaxXml, true);
                logger.Warn("Fax invalid. Create ADMIN email. Error: {0}. XML = {1}. Sent to {2} folder.", st.ToString(), xmlFileUrl, toFolder);
                email.Send2Admin(xmlFileUrl, st);
            }
            catch (Exception e) {
                logger.Error("Send email to admin failed. Error: {0}", e.Message);
                // If the XML could not be opened, the file name without extension is used as the
                // ID for cleanup.
                if (string.IsNullOrEmpty(id)) {
                    id = FoldersBase.GetFileNameNoExtension(xmlFileUrl);
                }
            }
            Utils.CleanFolders(id, false);
        }
        /// <summary>
        /// Writes the No_Fax error item's error and note into ErrorOk and Status, sets RetryHandle
        /// back to 0, records the No_Fax status and loads the template attachment; errors are
        /// logged and MoveReady carries on.
        /// </summary>
        protected void Convert(FaxXml xml) {
            try {
                ErrorItem noFax = Errors.Instance.GetErrorItem(ConfigOptionalNames.No_Fax);
                xml.UpdateNodeValue(FaxElements.ErrorOk, noFax.Error);
                xml.UpdateNodeValue(FaxElements.Status, noFax.Note);
                xml.UpdateNodeValue(FaxElements.RetryHandle, 0);
                ChangeStatus(xml.FileUrl, ConfigOptionalNames.No_Fax);
                xml.LoadTemplateAttacment();
            }
            catch (Exception e) {
                logger.Error("Failed to convert image: {0}. Error = {1}.", xml.FileUrl, e.Message);
            }
        }
        /// <summary>
        /// Works only when archiving is on: the whole ready subfolder is copied into this ID's
        /// archive folder. If the attachment copy is found there by its file name, that path is
        /// stored in ArchiveUrlDest and in FaxStatus.
        /// </summary>
        protected void Archive(DirectoryInfo from, FaxXml xml, string url) {
            try {
                ArchiveFolder _Archive_Folder = ArchiveFolder.Instance;
                if (_Archive_Folder.IsArchive) {
                    string archiveFolder = _Archive_Folder.GetArchiveFolder(xml.ID, null);
                    F2MHelper.Utils.CopyDirectory(from, new DirectoryInfo(archiveFolder));
                    string fileName = FoldersBase.GetFileName(url);
                    string toFile = F2MHelper.Utils.Combine(archiveFolder, fileName);
                    if (File.Exists(toFile)) {
                        xml.UpdateNodeValue(FaxElements.ArchiveUrlDest, toFile);
                        FaxStatus.Instance.Update(xml, CdrDbSchema.ArchiveFile, toFile);
                    }
                }
            }
            catch (Exception e) {
                logger.Error("Failed to archive files: {0}. Error = {1}.", xml.FileUrl, e.Message);
            }
        }
        /// <summary>
        /// Service nodes are appended once per file name, and FaxInXmlReadyArray remembers names
        /// already done. Counters, ErrorOk and ID start at 0 and other nodes start empty.
        /// ServiceNodes gets no node; the nodes go under faxinfo, where the service reads them.
        /// </summary>
        protected void AppendServiceNodes(string xmlFileUrl) {
            try {
                string faxId = FoldersBase.GetFileNameNoExtension(xmlFileUrl);
                if (FaxInXmlReadyArray.Instance.HasId(faxId)) {
                    logger.Info("Xml had been loaded once : {0}.", xmlFileUrl);
                    return;
                }
                Dictionary<string, object> nodes = new Dictionary<string, object>();
                IEnumerable<FaxElements> faxElements = DllEnums.GetValues<FaxElements>();
                foreach (FaxElements node in faxElements) {
                    switch (node) {
                        case FaxElements.ServiceNodes:
                            break;
                        case FaxElements.RetryHandle:
                        case FaxElements.ErrorOk:
                        case FaxElements.ID:
                        case FaxElements.RetryCounter:
                        case FaxElements.RetryFileSearching:
                            nodes.Add(node.ToString(), 0);
                            break;
                        default:
                            nodes.Add(node.ToString(), string.Empty);
                            break;
                    }
                }
                F2MHelper.Utils.AppendNodeValues(xmlFileUrl, FaxElements.faxinfo, nodes);
                // The doing-handle status is set only on a file's first pass.
                ChangeStatus(xmlFileUrl, ConfigOptionalNames.status_doing_handle);

                // The ID is recorded only after the nodes and status are written, so a failure
                // above leaves it unrecorded and the next pass tries again.
                FaxInXmlReadyArray.Instance.Add(faxId);
            }
            catch (Exception e) {
                logger.Error("Failed to append inner used XML nodes. Error: '{0}'.", e.Message);
            }
        }
    }
}
