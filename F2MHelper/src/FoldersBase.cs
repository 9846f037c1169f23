/*
 * Builds and records the service's working folder tree under a root path, and offers static
 * helpers for building paths, reading and writing files, and age-based cleanup. Init creates
 * root/service, with faxes (and its email, ready and temp subfolders) and json beneath it, then a
 * logs folder with an archive subfolder, and sets IsLoaded last. The folder paths live on an
 * instance reached through Global. Most helpers log their own failures and return an empty string,
 * false, null or DateTime.MinValue instead of throwing. A folder that cannot be removed during
 * cleanup raises the alarm file through AlarmBase.Global.
 */
#region usings

using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;

#endregion

namespace F2MHelper
{
    public class FoldersBase : ABase
    {
        #region fields
        public const string FOLDER_TEMPLATES = "Templates";
        protected static FoldersBase @global;

        #endregion

        public FoldersBase()
        {
        }

        #region init

        /// <summary>
        /// Puts the logs folder under Service, which is why InitBase has to run first: it is what
        /// sets Service.
        /// </summary>
        public virtual void Init(string root)
        {
            InitBase(root);
            InitLogs(GetPath(Service, ServiceFolders.logs.ToString()));
            IsLoaded = true;
        }

        /// <summary>
        /// Same as Init(root), but the logs folder is chosen by the caller and need not lie under
        /// root.
        /// </summary>
        public virtual void Init(string root, string logs)
        {                        
            logger.Info("Start to load folders. Root: {0}. Logs: {1}", root, logs);
            InitBase(root);
            InitLogs(logs);
            IsLoaded = true;
        }
        /// <summary>
        /// Each child path is built from its parent's property, so Service must be set before Faxes
        /// and Json, and Faxes before EmailFolder, Ready and TempFolder. CreateDir failures are
        /// only logged, so Init still sets IsLoaded.
        /// </summary>
        protected void InitBase(string root)
        {
            Root = root;

            Service = GetPath(root, ServiceFolders.service.ToString());
            CreateDir(Service);

            Faxes = GetPath(Service, ServiceFolders.faxes.ToString());
            CreateDir(Faxes);

            EmailFolder = GetPath(Faxes, ServiceFolders.email.ToString());
            CreateDir(EmailFolder);

            Json = GetPath(Service, ServiceFolders.json.ToString());
            CreateDir(Json);


            Ready = GetPath(Faxes, ServiceFolders.ready.ToString());
            CreateDir(Ready);

            TempFolder = GetPath(Faxes, ServiceFolders.temp.ToString());
            CreateDir(TempFolder);
            
            // The DefaultValue attributes on these properties do not assign anything, so the
            // sender extension is set here explicitly.
            FaxSenderExtension = FaxExtensions.tif;
        }

        protected void InitLogs(string logs)
        {
            Logs = logs;
            CreateDir(Logs);

            LogsArchive = GetPath(Logs, ServiceFolders.archive.ToString());
            CreateDir(LogsArchive);
        }


        /// <summary>
        /// An empty arcFolder leaves Archive empty and touches no folder. A saveArchive greater
        /// than zero creates the folder and records it; zero or less deletes the existing folder
        /// and leaves Archive empty.
        /// </summary>
        protected void InitArchive(int saveArchive, string arcFolder)
        {
            Archive = "";
            if (!string.IsNullOrEmpty(arcFolder))
            {
                if (saveArchive > 0)
                {
                    Archive = arcFolder;
                    CreateDir(Archive);
                }
                else
                {
                    logger.Info("ARCHIVE was canceled. Delete folder: {0}.", arcFolder);
                    Utils.RemoveDirectory(arcFolder);
                }
            }
        }

        #endregion
        #region static helpers

        /// <summary>
        /// For example, id 42 with number "7" gives "42_7", and a null or empty number gives just
        /// "42".
        /// </summary>
        static public string GetImageFileNameNoExtension(Object id, string number)
        {
            if (string.IsNullOrEmpty(number))
            {
                return id.ToString();
            }

            return Utils.FormatString("{0}_{1}", id.ToString(), number);
        }

        static public string GetFilePath(string root, string id, FaxExtensions extension)
        {
            return GetFilePath(root, GetFileName(id, extension));
        }
        /// <summary>
        /// The extension is passed without a dot; the dot is inserted here between id and
        /// extension.
        /// </summary>
        static public string GetFilePath(string root, string id, string extension)
        {
            return GetFilePath(root, Utils.FormatString("{0}.{1}", id, extension));
        }
        static public string GetFilePath(string root, string fileName)
        {
            return Utils.Combine(root, fileName);
        }
        static public string GetFileName(string id, FaxExtensions extension)
        {
            return Utils.FormatString("{0}.{1}", id, extension.ToString());
        }

        /// <summary>
        /// Returns an empty string, after logging, when Path.GetFileName throws.
        /// </summary>
        static public string GetFileName(string filepath)
        {
            try
            {
                return Path.GetFileName(filepath);

            }
            catch (Exception e)
            {
                logger.Error("Failed to get file name from the file path. Error: '{0}'.", e.Message);
            }
            return string.Empty;
        }
        static public string GetFileNameNoExtension(string filepath)
        {
            try
            {
                return Path.GetFileNameWithoutExtension(filepath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to get file name from the file path. Error: '{0}'.", e.Message);
            }
            return string.Empty;
        }

        static public string GetPath(string root, Object id)
        {
            return GetPath(root, id.ToString());
        }
        static public string GetPath(string root, long id)
        {
            return GetPath(root, id.ToString());
        }
        static public string GetPath(string root, string folder)
        {
            return Utils.Combine(root, folder);
        }

        /// <summary>
        /// Returns null when messageId yields no text, root/messageId when number is empty, and
        /// otherwise root/messageId/number.
        /// </summary>
        static public string GetPath(string root, Object messageId, string number)
        {
            var dir = Utils.GetString(messageId, null);
            string fullPath = null;
            if (!string.IsNullOrEmpty(dir))
            {
                fullPath = Utils.Combine(root, dir);
                if (!string.IsNullOrEmpty(fullPath))
                {
                    if (!string.IsNullOrEmpty(number))
                    {
                        fullPath = Utils.Combine(fullPath, number);
                    }
                }
            }
            return fullPath;
        }

        static public string GetPath(string root, Enum folder)
        {
            return GetPath(root, folder.ToString());
        }

        /// <summary>
        /// The result is a fresh existence check. It is false for an empty path or a failed create,
        /// and true when the folder already existed.
        /// </summary>
        static public bool CreateDir(string folder)
        {
            if (!string.IsNullOrEmpty(folder))
            {
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(Utils.FormatString("Failed to create directory: {0}.Error: {1}", folder, e.Message));
                }
            }
            return Directory.Exists(folder);
        }

        /// <summary>
        /// Uses the WinForms Application class to get the folder holding the running executable;
        /// returns an empty string on error.
        /// </summary>
        static public string GetExecutablePath()
        {
            try
            {
                return Path.GetDirectoryName(Application.ExecutablePath);
            }
            catch (Exception e)
            {
                logger.Error(Utils.FormatString("Failed to get Executable Path. Error: {0}", e.Message));
            }
            return string.Empty;
        }

        /// <summary>
        /// An empty path or a missing folder counts as success. The method returns false only when
        /// the recursive delete throws or the folder is still there afterwards.
        /// </summary>
        static public bool DeleteFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return true;
            }
            if (!Directory.Exists(folderPath))
            {
                return true;
            }
            try
            {
                Directory.Delete(folderPath, true);

                return !Directory.Exists(folderPath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to delete folder: '{0}'. Error: '{1}'", folderPath, e.Message);
            }
            return false;
        }

        static public bool DeleteFile(string filePath)
        {
            return Utils.Remove(filePath);
        }
        
        /// <summary>
        /// Returns DateTime.MinValue for an empty path or on error. Because that is earlier than
        /// any cutoff, DeleteFoldersAfter treats such folders as expired and tries to delete them.
        /// </summary>
        static public DateTime GetFolderCreationTime(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                logger.Warn("Try to get creation time of the not defined empty string.");
            }
            else
            {
                try
                {
                    return Directory.GetCreationTime(folderPath);
                }
                catch (Exception e)
                {
                    logger.Error("Failed to get folder: '{0}' creation time. Error: '{1}'.", folderPath, e.Message);
                }
            }
            return DateTime.MinValue;
        }
        
        /// <summary>
        /// Recursively deletes old files at every level but keeps every directory, even ones left
        /// empty.
        /// </summary>
        static public void CleanFoldersAfter(string dir, DeleteFoldersOffset offset)
        {
            if (string.IsNullOrEmpty(dir))
            {
                logger.Warn("Try to get delete all old file from folders of the not defined directory empty string.");
                return;
            }
            try
            {
                CleanFoldersAfter(new DirectoryInfo(dir), offset);
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove files from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", dir, offset.LogString, e.Message);
            }
        }

        /// <summary>
        /// Looks at top-level files only. A file counts as old when its LastWriteTime is strictly
        /// earlier than offset.DeleteAfter. An exception on one file ends the loop, so the
        /// remaining files stay until a later run.
        /// </summary>
        static public void CleanFilesAfter(DirectoryInfo fileGenerationDir, DeleteFoldersOffset offset)
        {
            try
            {
                var files = fileGenerationDir.GetFiles("*", SearchOption.TopDirectoryOnly);
                var compareDate = offset.DeleteAfter;
                foreach (var file in files)
                {
                    if (file.LastWriteTime.CompareTo(compareDate) < 0)
                    {
                        logger.Info("BaseFolder.CleanFilesAfter -> <delete file details> Delete Before Date = {0}, Last Write Date -> {1}, Full Path -> {2}", compareDate.ToShortDateString(), file.LastWriteTime.ToShortDateString(), file.FullName);
                        file.Delete();
                    }
                    else
                    {
                        logger.Info("BaseFolder.CleanFilesAfter:: <File Cannot be deleted. The time has not yet come> -> Delete Before Date = {0}, Last Write Date -> {1}, Full Path -> {2}", compareDate.ToShortDateString(), file.LastWriteTime.ToShortDateString(), file.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove files from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", fileGenerationDir.FullName, offset.LogString, e.Message);
            }
        }

        /// <summary>
        /// Cleans this folder's own files before recursing. Each recursive call catches its own
        /// errors, so one unreadable child does not stop its siblings.
        /// </summary>
        static public void CleanFoldersAfter(DirectoryInfo fileGenerationDir, DeleteFoldersOffset offset)
        {
            CleanFilesAfter(fileGenerationDir, offset);
            try
            {
                var childDir = fileGenerationDir.GetDirectories();
                foreach (var folder in childDir)
                {
                    CleanFoldersAfter(folder, offset);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove folders from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", fileGenerationDir.FullName, offset.LogString, e.Message);
            }
        }

        static public void DeleteDirsAfter(string dir, DeleteFoldersOffset offset)
        {
            if (string.IsNullOrEmpty(dir))
            {
                logger.Warn("Try to get delete folders of the not defined directory empty string.");
                return;
            }
            try
            {
                DeleteDirsAfter(new DirectoryInfo(dir), offset);
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove folders from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", dir, offset.LogString, e.Message);
            }
        }

        /// <summary>
        /// Cleans this folder's own files, then deletes whole child directories, with their
        /// contents, whose LastWriteTime is before the cutoff. Newer children are kept and not
        /// descended into, so old files inside them remain.
        /// </summary>
        static public void DeleteDirsAfter(DirectoryInfo fileGenerationDir, DeleteFoldersOffset offset)
        {
            CleanFilesAfter(fileGenerationDir, offset);
            try
            {
                var childDir = fileGenerationDir.GetDirectories();
                var compareDate = offset.DeleteAfter;
                foreach (var folder in childDir)
                {
                    if (folder.LastWriteTime.CompareTo(compareDate) < 0)
                    {
                        logger.Info("Start to delete directory: {0}", folder);
                        logger.Info("BaseFolder.DeleteDirsAfter -> directory to delete details: Delete Before Date = {0},  Last Write Date -> {1}, Full Path-> {2}", offset.DeleteAfter.ToShortDateString(), folder.LastWriteTime.ToShortDateString(), folder.FullName);
                        folder.Delete(true);
                    }
                    else
                    {
                        logger.Info("BaseFolder.DeleteDirsAfter:: <Directory Cannot be deleted. The time has not yet come> -> Delete Before Date = {0}, Last Write Date-> {1}, Full Path -> {2}", offset.DeleteAfter.ToShortDateString(), folder.LastWriteTime.ToShortDateString(), folder.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove folders from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", fileGenerationDir.FullName, offset.LogString, e.Message);
            }
        }

        /// <summary>
        /// Uses creation time rather than last write time and looks only at immediate subfolders,
        /// leaving top-level files alone. A folder that fails to delete writes the alarm file.
        /// </summary>
        static public void DeleteFoldersAfter(string dir, DeleteFoldersOffset offset)
        {
            if (string.IsNullOrEmpty(dir))
            {
                logger.Warn("Try to get delete folders of the not defined directory empty string.");
                return;
            }
            try
            {                
                var folders = Directory.GetDirectories(dir);
                foreach (var folder in folders)
                {
                    if (GetFolderCreationTime(folder).CompareTo(offset.DeleteAfter) < 0)
                    {
                        if (DeleteFolder(folder))
                        {
                            logger.Info("Succeeded to remove the folder: '{0}'.", folder);
                        }
                        else
                        {
                            logger.Error("Failed to remove the folder: '{0}'.", folder);
                            AlarmBase.Global.WriteAlarm("Failed to remove the folder: " + folder);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove folders from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", dir, offset.LogString, e.Message);
            }
        }

        /// <summary>
        /// Scans files in every subdirectory and deletes those last written before the cutoff,
        /// keeping all directories and logging nothing per file. Any exception aborts the files not
        /// yet visited.
        /// </summary>
        static public void DeleteFilesAfter(string dir, DeleteFoldersOffset offset)
        {
            logger.Trace("Start to delete files from dir: '{0}' older than: '{1}'", dir, offset.Days);
            if (string.IsNullOrEmpty(dir))
            {
                logger.Warn("Try to get delete folders of the not defined directory empty string.");
                return;
            }
            try
            {
                var folders = new DirectoryInfo(dir);
                var files = folders.GetFiles("*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    if (file.LastWriteTime.CompareTo(offset.DeleteAfter) < 0)
                    {
                        file.Delete();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to remove folders from directory: '{0}' and by expired time: '{1}'. Error: '{2}'", dir, offset.LogString, e.Message);
            }
        }
        
        static public string GetDirectory(string filePath)
        {
            try
            {
                return Path.GetDirectoryName(filePath);
            }
            catch (Exception e)
            {
                logger.Error("Failed to get directory from file path: '{0}'. Error: '{1}'", filePath, e.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Joins folder and name and writes with the default UTF-8 encoding.
        /// </summary>
        static public bool WriteAllText(string folder, string name, string content)
        {
            var path = GetFilePath(folder, name);
            return WriteAllText(path, content);
        }

        static public bool WriteAllText(string path, string content)
        {
            return WriteAllText(path, content, true);
        }
        /// <summary>
        /// Creates the parent folder first so writes into new subfolders succeed. Returns whether
        /// the file exists after the attempt, so a file that already existed still gives true even
        /// if the write failed or Utils.GetFileInfo returned null. Encoding.UTF8 writes a
        /// byte-order mark, while the plain overload writes UTF-8 without one.
        /// </summary>
        static public bool WriteAllText(string path, string content, bool utf8)
        {
            if (string.IsNullOrEmpty(path))
            {
                logger.Warn("Try to write to empty file path.");
                return false;
            }
            try
            {
                var fi = Utils.GetFileInfo(path);
                if (fi != null)
                {
                    CreateDir(fi.DirectoryName);
                    if (utf8)
                    {
                        File.WriteAllText(path, content, System.Text.Encoding.UTF8);
                    }
                    else
                    {
                        File.WriteAllText(path, content);
                    }

                    if (File.Exists(path))
                    {
                        logger.Debug("Saved to file: {0} --> new content: {1}.", path, content);
                    }
                    else
                    {
                        logger.Warn("Failed to save to file: {0} --> new content: {1}.", path, content);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to write to file: {0}. Error: '{1}'.", path, e.Message);
            }
            return File.Exists(path);
        }

        static public string ReadAllText(string folder, string name)
        {
            var path = GetFilePath(folder, name);
            return ReadAllText(path);
        }

        /// <summary>
        /// Returns an empty string for an empty path, a missing file or a read error, so callers
        /// cannot tell an empty file from a failure. Reads as UTF-8.
        /// </summary>
        static public string ReadAllText(string filepath)
        {
            string result = "";
            if (string.IsNullOrEmpty(filepath))
            {
                logger.Warn("Try to read from empty file.");
                return result;
            }
            try
            {                
                if (!File.Exists(filepath))
                {
                    logger.Warn("Failed to read from file: '{0}'. Error: 'File not found'.", filepath);
                }
                else
                {
                    result = File.ReadAllText(filepath, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to read from file: {0}. Error: '{1}'.", filepath, e.Message);
            }
            return result;
        }
        #endregion

        #region GlobalSettings singleton

        /// <summary>
        /// Created lazily under a type lock. The instance has no folder paths, and IsLoaded stays
        /// false, until one of the Init overloads runs.
        /// </summary>
        public static FoldersBase Global
        {
            get
            {
                lock (typeof(FoldersBase))
                {
                    if (@global == null)
                    {
                        @global = new FoldersBase();
                    }
                }
                return (@global);
            }
            set
            {
                lock (typeof(FoldersBase))
                {
                    @global = value;
                }
            }
        }
        #endregion

        #region properties new public

        public string Root { get; protected set; }
        public string Service { get; protected set; }
        public string Logs { get; protected set; }
        public string LogsArchive { get; protected set; }

        public string Faxes { get; protected set; }
        public string Json { get; protected set; }
        public string Retry { get; protected set; }
        public string Failed { get; protected set; }
        public string Unknown { get; protected set; }
        public string Trash { get; protected set; }
        public string Archive { get; protected set; }
        public string Solvolia { get; protected set; }
        public string Ready { get; protected set; }
        public string TempFolder { get; protected set; }
        
        [DefaultValue(false)]
        public bool IsLoaded { get; protected set; }

        public string EmailFolder { get; protected set; }

        #endregion

        #region other properties

        [DefaultValue(FaxExtensions.pdf)]
        public FaxExtensions FaxConfigExtension { get; protected set; }

        [DefaultValue(FaxExtensions.tif)]
        public FaxExtensions FaxSenderExtension { get; protected set; }

        #endregion

    }
}
