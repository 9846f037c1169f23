/*
 * Singleton view of the converter's error folder, where files and directories that failed
 * conversion end up. HandleFolder passes every file and then every subdirectory found there to
 * HandleFileInfo. That method copies each valid item to ErrorStore. A cover page then has its fax
 * number marked as failed, and any other item is moved into the convert folder with the failure
 * marker. GeAlltFailed collects the same entries without acting on them, and GetFailedFiles lists
 * the file names for one id.
 */
using F2MHelper;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace M2FHM
{
    public class ConverterErrFolder : SourceBase
    {
        private ConverterErrFolder()
        {
            Init();            
        }
        public static ConverterErrFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterErrFolder _instance = new ConverterErrFolder();

        protected override void Init()
        {
            // The path comes from the converter settings, so this class and Converter always point
            // at the same error folder.
            Folder = Converter.Instance.FolderError;
        }

        protected override bool Handle(hMailServer.Message _msg)
        {
            return HandleFolder();
        }


        public bool HandleFolder()
        {
            // Files are handled before directories; a null or empty listing just skips that half.
            FileInfo[] files = GetFiles();
            if (files != null && files.Length > 0)
            {
                logger.Warn("Error Folder. File failed: {0}.", files.Length);
                foreach (FileInfo info in files)
                {
                    HandleFileInfo(info);
                }
            }

            string[] dirs = Utils.GetDirectories(this.Folder);
            if (dirs != null && dirs.Length > 0)
            {
                logger.Warn("Error Folder. Directory failed: {0}.", dirs.Length);
                foreach (string dir in dirs)
                {
                    // Each directory path is wrapped in a FileInfo so that HandleFileInfo can
                    // treat directories and files by name and path alike.
                    FileInfo info = new System.IO.FileInfo(dir);
                    HandleFileInfo(info);
                }
            }
            return true;
        }

        public List<FileInfo> GeAlltFailed()
        {
            List<FileInfo> lst = new List<FileInfo>();
            // The file listing and the directory listing each have their own try. A failure in one
            // still lets the other add its entries, so the returned list may be partial or empty
            // but is never null.
            try
            {
                FileInfo[] files = GetFiles();
                if (files != null && files.Length > 0)
                {
                    logger.Warn("Error Folder. File failed: {0}.", files.Length);
                    foreach (FileInfo info in files)
                    {
                        lst.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            try
            {
                string[] dirs = Utils.GetDirectories(this.Folder);
                if (dirs != null && dirs.Length > 0)
                {
                    logger.Warn("Error Folder. Directory failed: {0}.", dirs.Length);
                    foreach (string dir in dirs)
                    {
                        FileInfo info = new System.IO.FileInfo(dir);
                        lst.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            return lst;
        }


        protected void HandleFileInfo(FileInfo info)
        {
            if (info == null) return;

            logger.Warn("Found converting file failed: {0}.", info.Name);
            // Entries that FoldersManager rejects are logged, but they are neither copied nor
            // moved.
            if (!FoldersManager.Instance.IsValidFile(info)) return;

            // The copy into ErrorStore happens before either branch, so every valid failed item
            // keeps a copy there even after it is moved on.
            ErrorStore.Instance.Copy(info);

            if (CoverPage.IsCoverPageFile(info.Name))
            {
                logger.Warn("Found converting coverpage file failed: {0}. Update DB and remove", info.Name);
                SourceFolder.Instance.SetNumberAsConvertFailed(info);
                // Cover pages return here, so the trailing warning is logged only for items sent
                // to the convert folder.
                return;
            }
            else
            {
                ConvertFolder.Instance.HandlFailedConvert(info);
            }
            logger.Warn("Found converting file failed: {0}.", info.Name);

        }


        public string GetFailedFiles(long id)
        {
            string filter = MailUtils.GetConvertFindDirFilter(id);
            // Only the first directory that matches the id filter is read; loose files at the top
            // of the error folder are not included.
            DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(this.Folder, filter);

            string ret = "";
            if (dirs != null && dirs.Length > 0)
            {
                try
                {
                    DirectoryInfo dir = dirs.First();
                    FileInfo[] files = dir.GetFiles();
                    if (files != null && files.Length > 0)
                    {
                        foreach (FileInfo info in files)
                        {
                            // Names are joined with ", ", for example "a.pdf, b.tif". An empty
                            // string means no directory matched or reading it failed.
                            if (ret.Length > 0)
                            {
                                ret += ", ";
                            }
                            ret += info.Name;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to get failed to convert files from folder: {0} and ID : {1}. Error: {2}.",
                        Folder, id, ex.Message);
                }
            }
            return ret;
        }
    }
}
