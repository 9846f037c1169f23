/*
 * Singleton handler for the convert folder, which it walks on each pass. For each subdirectory it
 * takes the first file and hands it to SourceFolder to copy the main image and create the cover
 * page, and it removes the directory only when that call succeeds. Each valid loose file has its
 * main image copied to all numbers. Other handlers call HandlFailedConvert to move a failed
 * conversion into this folder under a marked name, and IsHasFailed recognises that name.
 */
using F2MHelper;
using HtmlAgilityPack;
using System;
using System.Linq;

namespace M2FHM
{
    public class ConvertFolder : SourceBase
    {
        /// <summary>
        /// Marker that HandlFailedConvert puts in front of a file's extension to flag a failed
        /// conversion; IsHasFailed looks for it anywhere in the name.
        /// </summary>
        private const string ERROR_FILE_END = "_erorr_failed_convert";

        /// <summary>
        /// The constructor is private, so Instance is the only object, and Init binds Folder when
        /// it is built.
        /// </summary>
        private ConvertFolder()
        {
            Init();            
        }
        public static ConvertFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConvertFolder _instance = new ConvertFolder();

        protected override void Init()
        {
            Folder = Folders.Instance.Convert;
        }

        protected override bool Handle(hMailServer.Message _msg)
        {
            System.IO.DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(Folder, null);
            if (dirs != null)
            {
                foreach (System.IO.DirectoryInfo dir in dirs)
                {
                    Handle(dir);
                }
            }

            System.IO.FileInfo[] files = Utils.GetFilesInfo(Folder);
            if (files != null)
            {
                foreach (System.IO.FileInfo file in files)
                {
                    // Files that FoldersManager rejects are skipped without logging.
                    if(FoldersManager.Instance.IsValidFile(file))
                    {
                        SourceFolder.Instance.CopyMainImageToAll(file);
                    }
                }
            }

            return true;
        }

        protected void Handle(System.IO.DirectoryInfo dir)
        {
            try
            {                
                // Directories that FoldersManager rejects are left in place untouched.
                if (!FoldersManager.Instance.IsValidDirectory(dir)) return;

                string Name = dir.Name;
                int id = Utils.GetInt(Name, 0);

                System.IO.FileInfo[] files = Utils.GetFilesInfo(dir.FullName);
                if (files == null || files.Length == 0) return;

                System.IO.FileInfo file = files.First();
                // When the copy or cover page step fails, the directory is kept, so a later pass
                // reaches it again.
                if (!SourceFolder.Instance.CopyMainImageAndCreateCP(file))
                {
                    return;
                }

                dir.Delete(true);
                Utils.RemoveDirectory(dir.FullName);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, so one bad directory does not stop the loop in
                // Handle.
                logger.Error("Failed to merge coverpage and converted main image. Directory: {0}. Error: {1}.", dir, ex.Message); 
            }
        }

        public void HandlFailedConvert(System.IO.FileInfo info)
        {
            long id = MailUtils.GetId(info);
            // An id of 0 means none could be read from the file, and the file then stays where it
            // is.
            if (id == 0) return;

            ConvertFolder.Instance.CreateDir(id);

            string ext = info.Extension;
            string name = info.Name;
            string ftmp = Utils.FormatString("{0}{1}", ERROR_FILE_END, ext);            
            // Example: "5.pdf" with extension ".pdf" becomes "5_erorr_failed_convert.pdf" before
            // it is moved into Folder.
            ftmp = name.Replace(ext, ftmp);

            string dest = Folder.GetFilePath(ftmp);
            Utils.MoveTo(info, dest);
        }

        protected bool IsHasFailed(System.IO.FileInfo[] files)
        {
            foreach (System.IO.FileInfo file in files)
            {
                if(file.Name.Contains(ERROR_FILE_END))
                {
                    return true;
                }
            }
            return false;
        }


    }
}
