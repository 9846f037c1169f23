using System;
using System.IO;
using System.Linq;
using hMailServer;
using F2MHelper;
using NLog;

namespace M2FHM
{
    /// <summary>
    /// Base of the service's folder classes: one folder (Folder), whose sub folders are named by
    /// message id and then by fax number (Folder\id\number), and whose files start with the id.
    /// HandleFolder runs the class's own Handle.
    /// </summary>
    public abstract class SourceBase
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        public string Folder { get; protected set; }

        protected abstract void Init();

        protected abstract bool Handle(Message _msg);

        public bool HandleFolder(Message _msg)
        {
            try
            {
                return Handle(_msg);
            }
            catch (Exception e) { logger.Error("Failed to handle the folder: {0}. Error: {1}.", Folder, e.Message); }
            return false;
        }

        #region paths

        public string GetFolder(long id)
        {
            return FoldersBase.GetPath(Folder, id);
        }

        public string GetFolder(long id, string number)
        {
            return FoldersBase.GetPath(Folder, id, number);
        }

        public string GetFilePath(long id, string fileName)
        {
            return FoldersBase.GetFilePath(GetFolder(id), fileName);
        }

        public string GetFilePath(long id, string number, string fileName)
        {
            return FoldersBase.GetFilePath(GetFolder(id, number), fileName);
        }

        public bool CreateDir(long id)
        {
            return FoldersBase.CreateDir(GetFolder(id));
        }

        public bool CreateDir(long id, string number)
        {
            return FoldersBase.CreateDir(GetFolder(id, number));
        }

        public bool RemoveFolder(long id)
        {
            return Utils.RemoveDirectory(GetFolder(id));
        }

        /// <summary>The id folder's name is the id: "C:\sources\42" gives 42.</summary>
        public long GetIdByDir(string dir)
        {
            return Utils.GetLong(new DirectoryInfo(dir).Name, 0);
        }

        /// <summary>The number folder's name is the number.</summary>
        public string GetNumberByDir(string dir)
        {
            return new DirectoryInfo(dir).Name;
        }

        #endregion

        #region files

        public FileInfo[] GetFiles()
        {
            return Utils.GetFilesInfo(Folder);
        }

        public FileInfo[] GetFilesFromIdFolder(long id)
        {
            return Utils.GetFilesInfo(GetFolder(id));
        }

        public bool IsFileExists(string fileName)
        {
            return File.Exists(FoldersBase.GetFilePath(Folder, fileName));
        }

        /// <summary>The names of the files in the id folder, comma separated.</summary>
        public string FilesToString(long id)
        {
            FileInfo[] files = GetFilesFromIdFolder(id);
            if (files == null || files.Length == 0) { return ""; }
            return Utils.FilesToString(files.Select(f => f.Name).ToArray());
        }

        public bool CopyAllByIdToFolder(long id, string toFolder)
        {
            return Utils.CopyAllByIdToFolder(Folder, id, toFolder);
        }

        public int GetFolderDirsCount()
        {
            string[] dirs = Utils.GetDirectories(Folder);
            return dirs == null ? 0 : dirs.Length;
        }

        public int GetFolderDirsAndFilesCount()
        {
            FileInfo[] files = GetFiles();
            return GetFolderDirsCount() + (files == null ? 0 : files.Length);
        }

        /// <summary>A hidden file that is not a TIFF image (the converter's work files).</summary>
        protected bool IsHiddenNoTiffFile(FileInfo file)
        {
            if (file == null) { return false; }
            string ext = file.Extension.TrimStart('.').ToLower();
            bool hidden = (file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden || file.Name.StartsWith(".");
            return hidden && ext != FaxExtensions.tif.ToString() && ext != FaxExtensions.tiff.ToString();
        }

        #endregion

        #region converter folders

        /// <summary>A directory or file of this folder named "id.*" (the converter names it after the .eml copy).</summary>
        public bool IsEmlConvertDirOrFileExists(long id)
        {
            string filter = MailUtils.GetConvertFindDirFilter(id);
            DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(Folder, filter);
            FileInfo[] files = Utils.GetFilesInfo(Folder, filter);
            return (dirs != null && dirs.Length > 0) || (files != null && files.Length > 0);
        }

        /// <summary>Removes this folder's empty "id.*" directories of the directory's id.</summary>
        public void TryRemoveEmptyInEmailFolder(DirectoryInfo dir)
        {
            long id = Utils.GetIdLong(dir.Name);
            DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(Folder, MailUtils.GetConvertFindDirFilter(id));
            if (dirs == null) { return; }
            foreach (DirectoryInfo empty in dirs.Where(d => !d.EnumerateFileSystemInfos().Any()))
            {
                logger.Info("Remove empty converter folder: {0}.", empty.FullName);
                Utils.RemoveDirectory(empty);
            }
        }

        public void DeleteConverterDirsAndFiles(long id)
        {
            string filter = MailUtils.GetConvertFindDirFilter(id);
            DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(Folder, filter);
            if (dirs != null) { foreach (DirectoryInfo dir in dirs) { Utils.RemoveDirectory(dir); } }
            FileInfo[] files = Utils.GetFilesInfo(Folder, filter);
            if (files != null) { Utils.Remove(files); }
        }

        /// <summary>A converter directory whose id is not a message this service recorded.</summary>
        protected bool IsUnknownFolder(DirectoryInfo dir)
        {
            return !FaxItems.Instance.IsMessageIdExist(Utils.GetIdLong(dir.Name));
        }

        /// <summary>
        /// The converter failed on the message: the sender gets the failure e-mail naming the files
        /// the converter refused, and the alarm is raised.
        /// </summary>
        protected void SetAsConvertFailed(long id)
        {
            Message msg = HMailServer.Instance.GetMessage(id);
            if (msg == null) { return; }
            ErrorItem error = Errors.Instance.GetErrorItem(ConfigOptionalNames.ConvertFailed_MessageComposeOrStirlingIssue);
            M2FRestAlarms.Instance.SendConvertFailed(msg, Folder);
            Email.Instance.SendEmailFailed(msg, error, ConverterErrFolder.Instance.GetFailedFiles(id));
        }

        #endregion
    }

    public static class FolderPathExtensions
    {
        /// <summary>The path of a file in the folder: "C:\bin".GetFilePath("a.tif").</summary>
        public static string GetFilePath(this string folder, string fileName)
        {
            return FoldersBase.GetFilePath(folder, fileName);
        }
    }
}
