/*
 * Scans the per-message directories under the sources folder and moves each fax number's XML and
 * image pair into the fax sender folder. It also records conversion results for each number.
 * Handle walks every message directory and calls LoadDir, which takes one of two paths. If every
 * number of the message has failed, it records a single failure row, raises an alarm and sends an
 * email. Otherwise it passes each number to HandleNumber and then Handle, which copy the pair,
 * create an empty marker file and notify the fax sender over the web. The public methods are
 * called from the converter side: they place per-number images, merge cover pages, and mark
 * numbers OK or failed in the database through UpdateData. The number list of each message comes
 * from SValidNumbers.Instance.GetOrAdd, which every path here shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using F2MHelper;
using hMailServer;
using HtmlAgilityPack;
using System.Diagnostics;

namespace M2FHM
{
    public class SourceFolder : SourceBase
    {
        /// <summary>
        /// Eager singleton: the static initializer runs the private constructor, which calls Init.
        /// Folders.Instance must therefore be usable when this type is first touched.
        /// </summary>
        protected static readonly SourceFolder _instance = new SourceFolder();

        private SourceFolder()
        {
            Init();
        }

        public static SourceFolder Instance => _instance;

        /// <summary>
        /// Binds Folder to the sources folder. Every per-message path in this class is built from
        /// Folder.
        /// </summary>
        protected override void Init()
        {
            Folder = Folders.Instance.Sources;
        }
        /// <summary>
        /// The message argument is not used; each scan covers all directories under Folder. The
        /// method returns true even when no directory is found.
        /// </summary>
        protected override bool Handle(Message _msg)
        {
            var allsrcDirs = Utils.GetDirectoriesInfo(Folder, "");
            if (allsrcDirs == null || allsrcDirs.Length == 0)
            {
                return true;
            }
            foreach (var dir in allsrcDirs)
            {
                // Each directory is loaded on its own, and LoadDir catches its own exceptions, so
                // one bad directory does not stop the rest of the scan.
                LoadDir(dir);
            }
            return true;
        }

        protected void LoadDir(DirectoryInfo dir)
        {
            try
            {
                // Directories rejected by FoldersManager are skipped silently.
                if (!FoldersManager.Instance.IsValidDirectory(dir))
                {
                    return;
                }
                var dirname = dir.FullName;
                // The message id is taken from the directory's full path, so the directory layout
                // sets which hMailServer message is processed.
                var id = GetIdByDir(dirname);

                // Ids already held by EmailArray or CleanArray are left alone on this pass.
                if (EmailArray.Instance.HasId(id) || CleanArray.Instance.HasId(id))
                {
                    return;
                }
                // A null message means hMailServer no longer has it, so its resources are cleaned
                // up and nothing else is done.
                var msg = HMailServer.Instance.GetMessage(id);
                if (msg == null)
                {
                    Email.Instance.CleanResources(id);
                    return;
                }

                // IsAllFailed returns -1, 0 or 1; -1 stops the load for this pass without
                // recording anything.
                var allFailed = IsAllFailed(id);
                if (allFailed == -1)
                {
                    return;
                }
                if (allFailed == 1)
                {
                    // When all numbers failed, the per-number child rows are deleted and replaced
                    // by one row with an empty number. The row's page count is set to the
                    // attachment count, and the method returns without handling any number.
                    UpdateData.Instance.DeleteFaxOutChild(id);
                    var error = Errors.Instance.GetErrorItem(ConfigOptionalNames.ConvertFailed_MessageComposeOrStirlingIssue);
                    var faxdb = new FaxDbRow(msg);
                    faxdb.number.CellValue = "";
                    faxdb.pages.CellValue = msg.Attachments.Count;
                    faxdb.SetError(error);
                    UpdateData.Instance.Insert(faxdb);
                    M2FRestAlarms.Instance.SendConvertFailed(msg, dirname);
                    Email.Instance.SendEmailFailed(msg, error, CoverPageFolders.Instance.FilesToString(id));
                    return;
                }

                // On this path at least one number has not failed, so every number is handed on;
                // HandleNumber skips the ones that are already handled.
                var arrayNumbersOrig = SValidNumbers.Instance.GetOrAdd(id);
                if (arrayNumbersOrig.Count == 0)
                {
                    return;
                }
                foreach (var number in arrayNumbersOrig)
                {
                    HandleNumber(id, number);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the directory is picked up again on
                // the next scan.
                logger.Error("Failed to load the directory: {0}. Error: {1}", dir.FullName, ex.Message);
            }
        }

        /// <summary>
        /// Compares the count of failed numbers with the count of valid numbers. For example, 3
        /// numbers with 3 failed entries returns 1, and 3 numbers with 2 failed entries returns 0.
        /// A null or empty failure map gives 0, so messages with no XML errors go on to normal
        /// handling.
        /// </summary>
        protected int IsAllFailed(long id)
        {
            var failedDic = GetFailed(id);
            if (failedDic == null || failedDic.Count == 0)
            {
                return 0;
            }
            var arrayNumbersOrig = SValidNumbers.Instance.GetOrAdd(id);
            var cnt = arrayNumbersOrig.Count;
            if (cnt == 0)
            {
                return -1;
            }
            // Only counts are compared. GetFailed keys come from the same number list, so equal
            // counts mean every number has an error.
            var isAllFailed = cnt == failedDic.Count;
            if (isAllFailed)
            {
                logger.Warn("All numbers failed of the message id: {0}", id);
                foreach (var kvp in failedDic)
                {
                    logger.Warn("ID = {0}, number = {1}, Failed note = {2}", id, kvp.Key, kvp.Value.Note);
                }
            }

            if (!isAllFailed)
            {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// Here we handle each number .
        /// If the handled marker file does not exist yet, the fax is handed to the fax sender.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="number"></param>
        protected void HandleNumber(long id, string number)
        {
            // The file name comes from BaseXml for this id and number, and the path is built
            // inside the message's directory under Folder.
            var baseXml = new BaseXml(id, number);
            var dirInfo = FoldersBase.GetPath(Folder, id);
            var filePath = Formatter.Instance.GetXmlFilePath(dirInfo, baseXml.FileName);
            // A file already at this path means the number needs no further handling, so repeated
            // scans do not send it twice.
            if (File.Exists(filePath))
            {
                return;
            }
            logger.Trace("Fax, message id = '{0}',  to number: '{1}' is in handling state", id, number);
            Handle(id, number);

        }

        /// <summary>
        /// Handle the fax .
        /// If the pair of the files is ready we copy it to the fax sender dir.
        /// If copying fails, the retry counter is incremented or the fax is marked as failed after the retry time.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        protected bool Handle(long id, string number)
        {
            // The XML path, file name and existence flag are all read from BaseXml for this id and
            // number.
            var baseXml = new BaseXml(id, number);
            var dirInfo = baseXml.FolderByID;
            var filePath = baseXml.FilePath;
            var fileExist = baseXml.FileExist;
            // Returning false here leaves no marker, so the number is retried on the next scan.
            if (!fileExist)
            {
                logger.Warn("XML file: '{0}' does not exist.", filePath);
                return false;
            }

            var fileName = baseXml.FileNameImage;
            var oldFaxImageFile = baseXml.FilePathImage;

            // Both destination paths sit in the fax sender folder and keep the source file names.
            var xmlFile = GetReadyFilePath(baseXml.FileName);
            var imageFile = GetReadyFilePath(fileName);

            // Both files must exist and neither may be locked. Otherwise the converter may still
            // be writing, so the method waits for the next scan without touching the retry
            // counter.
            if (!File.Exists(filePath) || !File.Exists(oldFaxImageFile) ||
                Utils.IsFileLocked(filePath) || Utils.IsFileLocked(oldFaxImageFile))
            {
                logger.Trace("Not found one of the pair of the files: {0} and {1}. Wait for converting.",
                    filePath, oldFaxImageFile);
                return false;
            }

            var ok = false;
            // When Create2Faxsender yields no path, the From value is appended to the source XML.
            // The source XML is then copied, so it stays in place. When a path is returned, that
            // generated file is moved instead.
            var xmlFileMove = baseXml.Create2Faxsender();
            if (string.IsNullOrEmpty(xmlFileMove))
            {
                Utils.AppendNodeValue(filePath, XmlNodes.faxoutinfo, FaxElements.From.ToString(),
                    baseXml.From);
                xmlFileMove = filePath;
                logger.Warn("Use copy source file to send to fax sender.");
                ok = Utils.Copy(xmlFileMove, xmlFile);
            }
            else
            {
                ok = Utils.MoveTo(Utils.GetFileInfo(xmlFileMove), xmlFile);
            }
            // A failed XML transfer goes to RemoveOldTime, which either counts a retry or marks
            // the number failed once the retry window has passed.
            if (!ok)
            {
                logger.Warn("Failed to copy xml file: {0} to sender directory: {1}. Try again.", xmlFileMove, xmlFile);
                RemoveOldTime(id, number);
                return ok;
            }
            // The image is copied, not moved, so the source copy stays for later steps.
            ok = Utils.Copy(oldFaxImageFile, imageFile);
            if (!ok)
            {
                logger.Warn("Failed to copy tif file: {0} to sender directory: {1}. Try again.", oldFaxImageFile, imageFile);
                RemoveOldTime(id, number);
                return ok;
            }
            // The marker is written only after both files reach the sender folder; this is what
            // makes HandleNumber skip the number later.
            MailUtils.CreateEmtyFile(dirInfo, baseXml.FileName);
            var uri = WebRequestManager.FaxSendStart(Configurations.Instance.FaxReceiverUriBuilder);
            // The result of the web notification is only logged. The method still returns true
            // after a successful copy even when the notification fails.
            if (uri)
            {
                logger.Info("Succeeded to send web notification to fax sender. Id = {0}, number = {1}", id, number);
            }
            else
            {
                logger.Warn("Failed to send web notification to fax sender (Response Failed) . Id = {0}, number = {1}",
                    id, number);
            }
            return ok;
        }

        /// <summary>
        /// Without a database row the number is marked failed at once with the retry-timeout error.
        /// </summary>
        protected void RemoveOldTime(long id, string number)
        {
            var row = FaxItems.Instance.GetFirstRow(id, number);
            if (row == null)
            {
                logger.Warn("SET TIMEOUT. Not found DB row of the of the message ID = '{0}' and number: {1}.", id, number);
                Instance.SetAsFailed(id, number, ConfigOptionalNames.ConvertFailed_RetryTimout);
                return;
            }
            // The cell value is cast directly to DateTime, so a different cell type throws here to
            // the caller.
            var firstDate = (DateTime)row.date.CellValue;
            var tm = (DateTime.Now - firstDate);
            var retryTime = RetryData.Instance.RetryTime;
            // Example: a row dated 10:00 checked at 10:45 with a RetryTime of 30 gives 45 > 30, so
            // the number fails. With a RetryTime of 60 the retry counter goes up by one instead.
            if (tm.TotalMinutes > retryTime)
            {
                logger.Warn(
                    "SET TIMEOUT. RETRY CONVERT TIMEOUT ('{0}') of the message ID = '{1}' and number: {2}.", retryTime, id,
                    number);
                Instance.SetAsFailed(id, number, ConfigOptionalNames.ConvertFailed_RetryTimout);
                return;
            }
            var cnt = row.retry.GetInt();
            logger.Info(
                "Not all files ready from converting. Converter problem. INCREMENT CONVERT RETRY COUNTER:  ('{0}'). Message ID = '{1}'.",
                cnt, id);
            // The pre-increment writes cnt + 1; for example, a stored value of 2 becomes 3.
            UpdateData.Instance.UpdateXml(id, number, Columns.retry, ++cnt);
        }

        protected string GetReadyFilePath(string fileName)
        {
            // Builds the target path in the fax sender folder, where Handle places both the XML
            // and the image.
            var dir = Folders.Instance.FaxSender;
            var filepath = FoldersBase.GetFilePath(dir, fileName);
            return filepath;
        }

        /// <summary>
        /// Gwt image .tif or .tiff f file in dir.
        /// </summary>
        /// <param name="number"></param>
        /// <param name="dir"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        private FileInfo GetImageFile(string dir, string number, string filter)
        {
            // Returns the first file that the filter matches, in enumeration order, or null when
            // the listing is null or empty.
            var path = FoldersBase.GetPath(dir, number);
            var files = Utils.GetFilesInfo(path, filter);
            if (files != null)
            {
                foreach (var file in files)
                {
                    return file;
                }
            }
            return null;
        }
        public void SetNumberAsConvertFailed(FileInfo failedConvert)
        {
            // The id and number are parsed from the file name. An id that parses to 0 leaves the
            // file in place and records nothing.
            if (failedConvert == null) return;
            var id = "";
            var number = "";
            Utils.SplitFileName(failedConvert.Name, ref id, ref number);
            var _id = Utils.GetLong(id, 0);
            if (_id == 0)
            {
                return;
            }
            // The failed file is removed before the status is written, so it is not reported
            // again.
            Utils.Remove(failedConvert);
            SetAsFailed(_id, number, ConfigOptionalNames.ConvertFailed_MessageComposeOrStirlingIssue);
        }

        public void SetAsFailed(long id, string number, ConfigOptionalNames error)
        {
            // Records the error in the database, then writes the marker file so that HandleNumber
            // stops retrying the number.
            logger.Warn("Failed to convert fax images: ID = {0}, number = {1}, error = {2}.", id, number,
                error.ToString());
            var baseXml = new BaseXml(id, number);
            var errorItem = Errors.Instance.GetErrorItem(error);
            UpdateData.Instance.Update(id, number, errorItem);
            var dirInfo = baseXml.FolderByID;
            MailUtils.CreateEmtyFile(dirInfo, baseXml.FileName);
        }

        /// <summary>
        /// Writes the OK status, converts the number's image to PDF, and copies the number's
        /// directory to the archive.
        /// </summary>
        public void SetAsOK(long id, string number)
        {
            logger.Info("Succeeded to convert fax images: ID = {0}, number = {1}.", id, number);
            var baseXml = new BaseXml(id, number);
            var ok = Errors.Instance.ErrorOk;
            UpdateData.Instance.Update(id, number, ok);
            var dirInfo = GetFolder(id, number);
            var faxImage = Formatter.Instance.GetImageFilePath(dirInfo, id, number);

            // Called with true as the third argument; when the result is empty, the path column
            // keeps its previous value.
            var pdf = PdfConverter.Instance.Convert(faxImage, dirInfo, true);
            if (!string.IsNullOrEmpty(pdf))
            {
                // The path column is updated only when a PDF path came back. A failed conversion
                // leaves the column as it was and does not stop archiving.
                UpdateData.Instance.Update(id, number, Columns.path, pdf);
            }

            var dirFax = FoldersBase.GetPath(Instance.Folder, id, number);
            // Archiving runs whatever the result of the PDF step.
            ArchiveFolder.Instance.Copy2Archive(dirFax, id, number);
        }

        /// <summary>
        /// Lists the subdirectories of the message folder and takes the number from each directory.
        /// </summary>
        public List<SentResultData> GetXmlFailedNumbers(long id)
        {
            var srcDirs = Utils.GetDirectories(GetFolder(id));
            var results = new List<SentResultData>();
            if (srcDirs != null)
            {
                foreach (var srcDir in srcDirs)
                {
                    try
                    {
                        var number = GetNumberByDir(srcDir);
                        var bxml = new BaseXml(id, number);
                        // The error is read before the image check, but it is only used when the
                        // image is missing.
                        var intError = bxml.GetInt(Columns.FaxErrorNum);
                        var error = Errors.Instance.GetErrorItem(intError);
                        // A number that has its image is not reported as failed.
                        if (File.Exists(bxml.FilePathImage))
                        {
                            continue;
                        }
                        var result = new SentResultData(id, number, "", error);
                        results.Add(result);

                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to add xml failed folder number: {0}, ID = {1}. Error: {2}", srcDir, id,
                            ex.Message);
                    }
                }
            }
            return results;
        }
        public string GetParentIdImageFileName(long id)
        {
            // The parent image name depends on the id alone, with no number part.
            return Formatter.Instance.GetImageFileName(id);
        }
        public string GetParentIdImageFilePath(long id)
        {
            var name = GetParentIdImageFileName(id);
            // Builds the path from Folders.Instance.Sources directly rather than from Folder.
            var src = FoldersBase.GetPath(Folders.Instance.Sources, id);
            return FoldersBase.GetFilePath(src, name);
        }

        public FileInfo GetParentImage(long id)
        {
            var dirInfo =
                FoldersBase.GetPath(Folder, id);

            // Exactly one file with the fax sender extension must be present; zero or several
            // files give null.
            var files = Utils.GetFilesInfo(dirInfo, "*." + Folders.Instance.FaxSenderExtension);
            if (files == null || files.Length != 1)
            {
                return null;
            }
            return files.First();
        }

        /// <summary>
        /// Pages counted from the parent image, plus one when a cover page is configured and the
        /// message does not already contain one. For example, a 4-page image plus an added cover
        /// page gives 5.
        /// </summary>
        public int GetParentImageCountPages(long id)
        {
            var pages = 0;

            try
            {
                var msg = HMailServer.Instance.GetMessage(id);
                // A message with no attachments and an empty body counts as 0 pages.
                if (msg.Attachments.Count == 0 && string.IsNullOrEmpty(FaxBody.GetBody(msg)))
                {
                    return 0;
                }
                var info = GetParentImage(id);
                pages = M2FFileConverter.Instance.GetPagesNumber(info);
                if (CoverPageData.Instance.IsAddCoverPage && !CoverPage.HasCoverPage(msg))
                {
                    pages++;
                }
            }
            catch
            {
            }
            return pages;
        }

        /// <summary>
        /// Every subdirectory name is treated as a number. Numbers whose BaseXml is not valid are
        /// reported with the ValidationFailed error.
        /// </summary>
        public List<SentResultData> GetValidationFailedNumbers(Message msg)
        {
            var results = new List<SentResultData>();
            if (msg == null)
            {
                return results;
            }
            var id = msg.ID;
            var dirInfo = FoldersBase.GetPath(Folder, id);
            var dir = new DirectoryInfo(dirInfo);
            if (!dir.Exists)
            {
                return results;
            }
            var directories = dir.GetDirectories();
            if (directories == null || directories.Length == 0)
            {
                return results;
            }
            var error = Errors.Instance.GetErrorItem(ConfigOptionalNames.ValidationFailed);
            foreach (var directory in directories)
            {
                var bxml = new BaseXml(id, directory.Name);
                if (bxml.IsValid)
                {
                    continue;
                }
                var result = new SentResultData(id, bxml.Number, "", error);
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Returns null when ArchiveFolder has no folder for this id and number; otherwise returns
        /// the download file name inside that folder.
        /// </summary>
        public string GetArchiveDefaultFilePath(long id, string number)
        {
            var archive = ArchiveFolder.Instance.GetArchiveFolder(id, number);
            if (string.IsNullOrEmpty(archive))
            {
                return null;
            }
            var name = Formatter.Instance.GetDownloadImageFileName(id, number);
            archive = FoldersBase.GetFilePath(archive, name);
            return archive;
        }

        /// <summary>
        /// Returns the display name of the first valid number directory that has a non-empty value.
        /// Directory order follows the file system listing.
        /// </summary>
        public string GetDisplayName(long id)
        {
            var dir = FoldersBase.GetPath(Folder, id);
            var dirInfo = new DirectoryInfo(dir);
            if (dirInfo.Exists)
            {
                var dirs = dirInfo.GetDirectories();
                if (dirs != null)
                {
                    foreach (var info in dirs)
                    {
                        var bxml = new BaseXml(id, info.Name);
                        if (!bxml.IsValid)
                        {
                            continue;
                        }
                        var display = bxml.GetString(Columns.displayname);
                        if (!string.IsNullOrEmpty(display))
                        {
                            return display;
                        }
                    }
                }
            }
            return null;
        }

        public void SetMergedCpReady(FileInfo coverpage)
        {
            // A locked cover page is skipped; no status is recorded for it.
            if ((coverpage == null) || Utils.IsFileLocked(coverpage.FullName)) return;
            var fileName = coverpage.Name;
            try
            {
                var id = "";
                var number = "";
                Utils.SplitFileName(fileName, ref id, ref number);
                var _id = Utils.GetLong(id, 0);
                // Both the id and the number must parse from the file name, because the cover page
                // is specific to one number.
                if ((_id == 0) || string.IsNullOrEmpty(number))
                {
                    logger.Warn("Failed to get id or number from file name: {0}", fileName);
                    return;
                }

                var dirInfo = GetFolder(_id);
                // Both the message directory and the number directory are created before the move,
                // so MoveTo has a target.
                FoldersBase.CreateDir(dirInfo);
                // srcPath is the parent image of the whole message, inside the message directory.
                var srcPath = Formatter.Instance.GetImageFilePath(dirInfo, _id);
                var dirDest = GetFolder(_id, number);
                FoldersBase.CreateDir(dirDest);
                var destPath = GetFilePath(_id, number, fileName);

                if (!Utils.MoveTo(coverpage, destPath))
                {
                    return;
                }
                var name = Formatter.Instance.GetImageFileName(_id, number);
                var destFilePath = Formatter.Instance.GetImageFilePath(dirDest, _id, number);
                var ok = Errors.Instance.GetErrorItem(ConfigOptionalNames.NoError_MergedCoverPage);
                // The merged-cover-page status is written before the merge, and the result below
                // then overwrites it with OK or failed.
                UpdateData.Instance.Update(_id, number, ok);
                var done = false;
                // With a valid main image, the cover page and the parent image are merged into the
                // number's image. Otherwise the cover page alone becomes the number's image.
                if (HMailServer.Instance.HasValidImage(_id))
                {
                    done = M2FFileConverter.Instance.MergeCpAndMain(destPath, srcPath, destFilePath);
                }
                else
                {
                    done = Utils.Copy(destPath, destFilePath);
                }
                // The moved cover page is removed in both cases once the number's image has been
                // produced or has failed.
                Utils.Remove(destPath);
                if (done)
                {
                    logger.Info(
                        "Set Status OK. Succeeded to merge coverpage and main image fax images: ID = {0}, number = {1}.", _id,
                        number);
                    SetAsOK(_id, number);
                }
                else
                {
                    logger.Warn(
                        "Set Status FAILED. Failed to merge coverpage and main image fax images: ID = {0}, number = {1}.", _id,
                        number);
                    SetAsFailed(_id, number, ConfigOptionalNames.FailedMergeCp);
                }
            }
            catch (Exception ex)
            {
                logger.Error(
                    "Failed to merge coverpage and main image: {0}. Error: {1}.", fileName, ex.Message);
            }

        }
        public bool CopyMainImageAndCreateCP(FileInfo converted)
        {
            if (converted == null) return false;
            logger.Info("Start to copy main images and to create Cover pages by numbers: {0}", converted.FullName);
            var fileName = converted.Name;
            // The id comes from the converted file; 0 means it could not be determined.
            var id = MailUtils.GetId(converted);
            if (id == 0)
            {
                return false;
            }
            var dirInfo = GetFolder(id);
            if (!Utils.DirectoryExist(dirInfo))
            {
                logger.Warn("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                logger.Warn("!!!!!!!!!  Folder : {0} is not exist. No directory to move the converted file. Remove the file: {1}", dirInfo, converted.FullName); 
                logger.Warn("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                // When the message directory is gone, the whole directory holding the converted
                // file is removed, not only the file.
                Utils.RemoveDirectory(converted.DirectoryName);
                return false;
            }
            var srcPath = converted.FullName;

            var destPath = FoldersBase.GetFilePath(dirInfo, fileName);
            // Any earlier file with the same name is removed first, so the move can replace it.
            if (File.Exists(destPath))
            {
                Utils.Remove(destPath);
            }
            if (!Utils.MoveTo(converted, destPath))
            {
                return false;
            }
            var arrayNumbersOrig = SValidNumbers.Instance.GetOrAdd(id);
            if (arrayNumbersOrig == null || arrayNumbersOrig.Count == 0)
            {
                return false;
            }
            var msg = HMailServer.Instance.GetMessage(id);

            // The page count of the converted file is written to every number's row below.
            var pagesNumber = M2FFileConverter.Instance.GetPagesNumber(destPath);
            var faxImageFileParent = GetParentIdImageFilePath(id);
            var parentInfo = Utils.GetFileInfo(faxImageFileParent);
            // A missing parent image is only logged. CopyNumberImage returns early for a null or
            // missing file, so in that case no fallback image is written.
            if (parentInfo == null || !parentInfo.Exists)
            {
                logger.Warn("Try to get parent image of the file that not exists: {0}.", faxImageFileParent);
            }
            foreach (var number in arrayNumbersOrig)
            {
                var cp = new CoverPage();

                var baseXml = new BaseXml(id, number);
                UpdateData.Instance.Update(id, number, Columns.pages, pagesNumber);
                // When the cover page cannot load, the parent image is used as the number's final
                // image. CopyNumberImage then marks the number OK.
                if (!cp.LoadPage(msg, baseXml))
                {
                    logger.Warn("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                    logger.Warn("!!!!!!!!!  FAILED TO LAOD COVERPAGE. Set the main image as ready with cover page and send it.");
                    logger.Warn("<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<<>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>>");
                    CopyNumberImage(parentInfo, id, number);
                }
            }
            // Returns true once the file is moved and numbers exist, whatever the per-number cover
            // page results.
            return true;
        }

        public void CopyMainImageToAll(FileInfo converted)
        {
            if (converted == null) return;
            try
            {
                logger.Info("Message contains a coverpage. Start to copy main image as is to number folders: {0}.",
                    converted.FullName);
                var fileName = converted.Name;
                var id = MailUtils.GetId(converted);
                if (id == 0)
                {
                    return;
                }
                // The converted file is moved into the message directory, then copied from there
                // into each number directory.
                var destPath = FoldersBase.GetFilePath(GetFolder(id), fileName);
                if (!Utils.MoveTo(converted, destPath))
                {
                    return;
                }
                // The FileInfo is refreshed after the move, so the copies read from the new
                // location.
                converted = Utils.GetFileInfo(destPath);
                if (converted == null || !converted.Exists)
                {
                    logger.Warn("Try to get file info that empty or not exists: {0}.", destPath);
                }
                var arrayNumbersOrig = SValidNumbers.Instance.GetOrAdd(id);
                if (arrayNumbersOrig == null || arrayNumbersOrig.Count == 0)
                {
                    return;
                }
                foreach (var number in arrayNumbersOrig)
                {
                    var baseXml = new BaseXml(id, number);
                    // Each copy that succeeds calls SetAsOK, which runs the PDF conversion and
                    // archiving for that number.
                    CopyNumberImage(converted, id, number);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to parent image with coverpage INTO to all number folders. File = {0}. Error : {1}",
                    converted.FullName, ex.Message);
            }
        }
        public void CopyNumberImage(FileInfo converted, long id, string number)
        {
            if ((converted == null) || !converted.Exists)
            {
                return;
            }
            try
            {
                // The target name is built from the id, the number and the source file's
                // extension, so the image keeps its format.
                var _ext = Utils.GetExtension(converted.Name);
                var name = FoldersBase.GetImageFileNameNoExtension(id, number);
                name = Formatter.Instance.GetImageFileNameByExt(name, _ext);
                var path = FoldersBase.GetFilePath(GetFolder(id, number), name);
                // A failed copy records no status; the number keeps its previous state.
                if (Utils.Copy(converted.FullName, path))
                {
                    SetAsOK(id, number);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy ready id_number image to source folder. ID = {0}. Number = {1}. Error: {2}.", id, number, ex.Message);
            }
        }
        public void CdrDeleteParentAddAllNumbers(long id)
        {
            try
            {
                // This initial value is replaced before use once numbers are found.
                var ok = Errors.Instance.ErrorOk;

                logger.Info("Start to Delete  parent CDR by id = : {0}.", id);
                // The parent row is deleted first. If the number list is empty, the method returns
                // with no rows inserted.
                UpdateData.Instance.DeleteFaxOut(id);
                var arrayNumbers = SValidNumbers.Instance.GetOrAdd(id);
                if (arrayNumbers == null || arrayNumbers.Count == 0)
                {
                    return;
                }
                ok = Errors.Instance.GetErrorItem(ConfigOptionalNames.FaxOutParentImageMergeDoneSendingAsSimple);
                foreach (var number in arrayNumbers)
                {
                    logger.Info("Start to insert new rows to CDR by id = : {0} and number : {1}.", id, number);
                    var bxml = new BaseXml(id, number);
                    // Each number gets its own row, marked as a merged parent image sent as a
                    // plain fax; a failed insert is logged and the loop goes on.
                    bxml.Update(ok);
                    if (!UpdateData.Instance.Insert(bxml))
                    {
                        logger.Warn("Failed to insert new cdr db row by id = {0} ", id);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to update parent CDR row ( ID + {0}) to delete or to insert new CDR rows by numbers. Error : {1}", id, ex.Message);
            }
        }

        /// <summary>
        /// Writes the marker file only, with no database change, so the invalid number is no longer
        /// handled.
        /// </summary>
        public void SetInvalidNumberHandled(BaseXml bxml)
        {
            var dirInfo = bxml.FolderByID;
            MailUtils.CreateEmtyFile(dirInfo, bxml.FileName);
        }
        /// <summary>
        /// Returns the map with the folder name and the error of the folder that includes failed xml.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public Dictionary<string, ErrorItem> GetFailed(long id)
        {
            // Returns null, not an empty map, when the message has no numbers; IsAllFailed treats
            // both cases as "not all failed".
            var arrayNumbers = SValidNumbers.Instance.GetOrAdd(id);
            if (arrayNumbers.Count == 0)
            {
                return null;
            }
            var results = new Dictionary<string, ErrorItem>();
            foreach (var number in arrayNumbers)
            {
                var baseXml = new BaseXml(id, number);
                // Numbers without an XML file have no recorded error yet and are left out.
                if (!baseXml.FileExist)
                {
                    continue;
                }
                var intError = baseXml.GetInt(Columns.FaxErrorNum);
                var error = Errors.Instance.GetErrorItem(intError);
                if (error.IsError())
                {
                    // Dictionary.Add throws on a duplicate number. When the call comes from
                    // LoadDir, that exception is caught and logged there.
                    results.Add(number, error);
                    logger.Trace("Found failed ({0}) by id_number: {1}", error.Note, $"{id}_{number}");
                }
            }
            return results;
        }
    }
}
