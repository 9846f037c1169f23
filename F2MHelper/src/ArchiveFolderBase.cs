/*
 * Manages a dated archive tree under Folder, creating, copying into, searching and pruning folders
 * whose paths FoldersBase.GetPath builds from today's date folder, a message id and an optional
 * number. Copy2Archive creates the target and hands the work to the subclass's PreCopy. Copy
 * instead does a plain directory copy through Utils.CopyDirectory. Image lookups prefer pdf, then
 * tif, then tiff. An empty Folder turns archiving off: IsArchive is false, GetDateFolder returns
 * null and Delete does nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace F2MHelper
{
    /*====================================================================================================
    * Contains some methods and properties to work with Archive Folder
       ===================================================================================================*/
    public abstract class ArchiveFolderBase
    {
        protected static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Subclass hook called once FoldersBase.CreateDir has returned true for the target; its
        /// result becomes Copy2Archive's result.
        /// </summary>
        protected abstract bool PreCopy(string sourceFoder, string arcFoder, object messageId, string number);

        protected virtual void Init(string path)
        {
            Folder = path;
        }

        /// <summary>
        /// Joins today's day, month and year with dots under Folder, in that order, and returns
        /// null when Folder is empty. Every call reads the clock. A message archived before
        /// midnight and looked up after it is therefore searched for in the new day's folder.
        /// </summary>
        protected string GetDateFolder()
        {
            string result = null;
            if (!string.IsNullOrEmpty(Folder))
            {
                string destName = Utils.FormatString("{0}.{1}.{2}",
                    Utils.GetValidDayOrTimeFormat(DateTime.Now.Day),
                    Utils.GetValidDayOrTimeFormat(DateTime.Now.Month),
                    Utils.GetValidDayOrTimeFormat(DateTime.Now.Year));

                result = FoldersBase.GetPath(Folder, destName);
            }
            return result;
        }


        public bool IsArchive
        {
            get
            {
                return (!string.IsNullOrEmpty(Folder));
            }
        }

        /// <summary>
        /// Returns false without logging when the source or the archive path is empty, and logs a
        /// warning when CreateDir fails. Exceptions from any step, PreCopy included, are logged and
        /// become false.
        /// </summary>
        public virtual bool Copy2Archive(string sourceFoder, object messageId, string number)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceFoder))
                {
                    string archFolder = GetArchiveFolder(messageId, number);
                    if (!string.IsNullOrEmpty(archFolder))
                    {
                        if (FoldersBase.CreateDir(archFolder))
                        {
                            return PreCopy(sourceFoder, archFolder, messageId, number);
                        }
                        else
                        {
                            logger.Warn("Failed to create archive directory: {0}.", archFolder);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy files to archive from : {0}. Error: {1}", sourceFoder, ex.Message);
            }
            return false;
        }

        public string GetArchiveFolder(object messageId)
        {
            return GetArchiveFolder(messageId, null);
        }

        public string GetArchiveFolder(object messageId, string number)
        {
            return FoldersBase.GetPath(GetDateFolder(), messageId, number);
        }

        public string GetArchiveImage(object messageId, string fileNameNoExt, string ext)
        {
            return GetArchiveImage(messageId, null, fileNameNoExt, ext);
        }
        /// <summary>
        /// Resolves the archive folder and then probes image files by name; the extension order is
        /// set by GetArchiveImagePath. The result is null when there is no folder or no matching
        /// file.
        /// </summary>
        public string GetArchiveImage(object messageId, string number, string fileNameNoExt, string ext)
        {
            string archImagePath = null;
            string archFolder = GetArchiveFolder(messageId, number);

            if (!string.IsNullOrEmpty(archFolder))
            {
                archImagePath = GetArchiveImagePath(archFolder, fileNameNoExt, ext);
            }
            return archImagePath;
        }

        /// <summary>
        /// Unlike Copy2Archive, this neither creates the target nor calls PreCopy; it copies the
        /// whole source tree directly. An empty target path is taken as archiving being off, logged
        /// at Info level, and gives false.
        /// </summary>
        public bool Copy(string sourceFoder, object messageId, string number)
        {
            try
            {
                if (!string.IsNullOrEmpty(sourceFoder))
                {
                    string destFolder = GetArchiveFolder(messageId, number);
                    if (!string.IsNullOrEmpty(destFolder))
                    {
                        return Copy(sourceFoder, destFolder);
                    }
                    logger.Info("Property SAVE ARCHIVE == FALSE. Don't save files.");
                }
                else
                {
                    logger.Warn("Failed to copy directory. Reason: Source folder was not defined.");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy directory to archive: {0}. Error: {1}", sourceFoder, ex.Message);
            }
            return false;
        }


        /// <summary>
        /// Searches subfolders first. If the archive folder has any, each is searched in the order
        /// GetDirectories returns, and the folder's own files are ignored. Only a folder without
        /// subfolders is searched itself. The folder must exist, because GetDirectories throws
        /// otherwise and nothing here catches it.
        /// </summary>
        public string GetFirstImage(object messageId)
        {
            string resultImage = null;
            string archFolder = GetArchiveFolder(messageId);
            if (!string.IsNullOrEmpty(archFolder))
            {
                DirectoryInfo dirInfo = new DirectoryInfo(archFolder);
                DirectoryInfo[] dirs = dirInfo.GetDirectories();
                
                if (dirs != null && dirs.Length > 0 )
                {
                    foreach (DirectoryInfo each in dirs)
                    {
                        resultImage = GetFirstImage(each.FullName);
                        if (!string.IsNullOrEmpty(resultImage))
                        {
                            return resultImage;
                        }
                    }
                }
                else
                {
                    resultImage = GetFirstImage(archFolder);
                }
            }
            return resultImage;
        }

        /// <summary>
        /// Wraps the single element into a one-entry dictionary keyed by element.ToString(), which
        /// for a defined enum value is its name.
        /// </summary>
        public virtual bool UpdateNode(object messageId, string number, string fileName, Enum nodeRoot, Enum element, object value)
        {
            return UpdateNode(messageId, number, fileName, nodeRoot,
                new Dictionary<string, object>{{ element.ToString(), value }});
        }

        /// <summary>
        /// Writes only into an existing file. Archiving must be on, fileName must be given, and
        /// both the archive folder and the file must exist; otherwise the result is false. Every
        /// exception, including one from building the DirectoryInfo, is logged and turned into
        /// false.
        /// </summary>
        public virtual bool UpdateNode(object messageId, string number, string fileName, Enum nodeRoot,
                                       Dictionary<string, object> dict)
        {
            try
            {
                if (!IsArchive || string.IsNullOrEmpty(fileName))
                {
                    return false;
                }

                string archFolder = GetArchiveFolder(messageId, number);
                DirectoryInfo dir = new DirectoryInfo(archFolder);
                if (string.IsNullOrEmpty(archFolder) || !dir.Exists)
                {
                    return false;
                }
                string archivePath = FoldersBase.GetFilePath(archFolder, fileName);
                if (!File.Exists(archivePath))
                {
                    return false;
                }

                Utils.SetNodeElementValues(archivePath, nodeRoot, dict);
                return true;
            }
            catch (System.Exception ex)
            {
                logger.Error("Failed to add node values to file: {0}. Error: {1}",
                                fileName, ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Tries pdf before tif before tiff, so a folder holding both scan.tif and scan.pdf yields
        /// the pdf.
        /// </summary>
        protected string GetFirstImage(string folder)
        {
            string resultPat = GetFirstImage(folder, FaxExtensions.pdf);
            if (string.IsNullOrEmpty(resultPat))
            {
                resultPat = GetFirstImage(folder, FaxExtensions.tif);
            }
            if (string.IsNullOrEmpty(resultPat))
            {
                resultPat = GetFirstImage(folder, FaxExtensions.tiff);
            }
            return resultPat;
        }

        /// <summary>
        /// Returns the first entry Utils.GetFilesInfo yields for a pattern such as "*.pdf", or null
        /// when it yields none.
        /// </summary>
        protected string GetFirstImage(string folder, FaxExtensions ext)
        {
            var files = Utils.GetFilesInfo(folder, Utils.FormatString("*.{0}", ext.ToString()));
            if (files != null)
            {
                foreach (var each in files)
                {
                    return each.FullName;
                }
            }
            return null;
        }

        /// <summary>
        /// Probes the caller's extension first, then pdf, tif and tiff. Example: name scan with ext
        /// png checks scan.png, scan.pdf, scan.tif and scan.tiff, returning the first that exists
        /// or null.
        /// </summary>
        protected string GetArchiveImagePath(string destinationPath, string fileNameNoExt, string ext)
        {
            string archImagePath;
            archImagePath = GetImagePath(destinationPath, fileNameNoExt, ext);
            if (string.IsNullOrEmpty(archImagePath))
            {
                archImagePath = GetImagePath(destinationPath, fileNameNoExt, FaxExtensions.pdf.ToString());
                if (string.IsNullOrEmpty(archImagePath))
                {
                    archImagePath = GetImagePath(destinationPath, fileNameNoExt, FaxExtensions.tif.ToString());
                    if (string.IsNullOrEmpty(archImagePath))
                    {
                        archImagePath = GetImagePath(destinationPath, fileNameNoExt, FaxExtensions.tiff.ToString());
                    }
                }
            }
            return archImagePath;
        }

        /// <summary>
        /// Returns the path only if that exact file exists. An empty destination gives null without
        /// touching the disk.
        /// </summary>
        protected string GetImagePath(string destinationPath, string fileNameNoExt, string ext)
        {
            string imagePath = null;
            if (!string.IsNullOrEmpty(destinationPath))
            {
                string filePath;
                string imageNameExt = Utils.FormatString("{0}.{1}", fileNameNoExt, ext);
                filePath = FoldersBase.GetFilePath(destinationPath, imageNameExt);

                if (File.Exists(filePath))
                {
                    imagePath = filePath;
                }
            }
            return imagePath;
        }

        /// <summary>
        /// Returns false for an empty destination. A false result or a throw from
        /// Utils.CopyDirectory is logged and also yields false.
        /// </summary>
        protected bool Copy(string sourceFoder, string destinationFolder)
        {
            bool bOk = false;
            if (!string.IsNullOrEmpty(destinationFolder))
            {
                try
                {
                    bOk = Utils.CopyDirectory(new DirectoryInfo(sourceFoder), new DirectoryInfo(destinationFolder));
                    if (bOk)
                    {
                        logger.Info("Succeeded to copy  directory from : {0} to : {1}",
                                    sourceFoder, destinationFolder);
                    }
                    else
                    {
                        logger.Warn("Failed to copy  directory from : {0} to : {1}.",
                                    sourceFoder, destinationFolder);
                    }
                }
                catch (System.Exception ex)
                {
                    logger.Error("Failed to copy directory from : {0} to : {1}. Error: {2}.",
                                sourceFoder, destinationFolder, ex.Message);
                }
            }
            return bOk;
        }

        /// <summary>
        /// A days value of 0 removes the whole archive root through Utils.RemoveDirectory.
        /// Otherwise each direct subfolder created before now minus days is deleted with its
        /// contents. Example: days 7 at noon on the 10th gives a cutoff of noon on the 3rd, so a
        /// folder from the 2nd goes and one from the 4th stays. A negative value moves the cutoff
        /// into the future, so every existing subfolder is removed.
        /// </summary>
        public void Delete(int days)
        {
            if (!string.IsNullOrEmpty(Folder))
            {
                if (days == 0)
                {
                    Utils.RemoveDirectory(Folder);
                    return;
                }
                DirectoryInfo tempInfo = new DirectoryInfo(Folder);
                DateTime critivTime = DateTime.Now.AddDays(-days);

                foreach (DirectoryInfo each in tempInfo.GetDirectories())
                {
                    // Each folder has its own try, so one folder that cannot be deleted is logged
                    // and the rest are still processed. Listing the folders sits outside it and
                    // throws if Folder is missing.
                    try
                    {
                        if (each.CreationTime < critivTime)
                        {
                            each.Delete(true);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        logger.Error("Failed to remove directory: {0}. Error: {1}.", each.FullName, ex.Message);
                    }
                }

            }
        }

        /// <summary>
        /// Returns the path once FoldersBase.CreateDir reports success, or null when the path is
        /// empty or creation fails.
        /// </summary>
        public string CreateDirectory(object id, string number)
        {
            string fullPath = GetArchiveFolder(id, number);
            if (!string.IsNullOrEmpty(fullPath) && FoldersBase.CreateDir(fullPath))
            {
                return fullPath;
            }
            return null;
        }

        /// <summary>
        /// Archive root set by Init; null or empty turns archiving off throughout this class.
        /// </summary>
        public string Folder { get; protected set; }

    }
}
