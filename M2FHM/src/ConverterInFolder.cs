/*
 * Moves work from the converter's temporary output folder toward its temporary input folder.
 * Handle first walks the directories there. Each one gets an id from its name, and it is reported
 * as failed or skipped when the error folder or the input folder already holds that id. Otherwise
 * its images are processed by HandleImage and the directory is moved into the temporary input
 * folder. Handle then walks the loose files: a name found in the error folder marks the email
 * failed, a name already in the input folder is left alone, a cover page is moved to the temporary
 * input folder, and any other file is deleted.
 */
using F2MHelper;
using F2MHelpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace M2FHM
{
    public class ConverterInFolder : SourceBase
    {
        protected string mail_folder;
        protected string out_temp_folder;
        protected string in_temp_folder;
        protected string exe_dir;
        protected string convert_exe_path;
        protected string converttextcleaner_bat_path;
        /// <summary>
        /// Image extensions, stored without dots, built once in Init.
        /// </summary>
        string[] images;
        /// <summary>
        /// Built once in Init and used as the move target for every directory.
        /// </summary>
        protected DirectoryInfo in_temp_folder_dir_info;

        private ConverterInFolder()
        {
            Init();            
        }
        public static ConverterInFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterInFolder _instance = new ConverterInFolder();

        protected override void Init()
        {
            Folder = Converter.Instance.FolderIn;
            mail_folder = Folders.Instance.MailsFolder;
            out_temp_folder = Converter.Instance.FolderOutTemp;
            in_temp_folder = Converter.Instance.FolderInTemp;
            exe_dir = FoldersBase.GetExecutablePath();
            convert_exe_path = FoldersBase.GetPath(exe_dir, "convert.exe");
            converttextcleaner_bat_path = FoldersBase.GetPath(exe_dir, "converttextcleaner.bat");

            // Splitting on commas with empty entries dropped gives six entries: jpg, jpeg, pdf,
            // tif, tiff and png.
            string ids = "jpg,jpeg,pdf,tif,tiff,png";
            string[] splits = new string[] { "," };
            images = ids.Split(splits, StringSplitOptions.RemoveEmptyEntries);

            in_temp_folder_dir_info = new DirectoryInfo(in_temp_folder);
        }

        /// <summary>
        /// Returns the number of directories plus the number of files directly in Folder, counting
        /// a null listing as zero; for example, 2 directories and 3 files return 5.
        /// </summary>
        public int GetEmailsCount_OLD()
        {
            string[] dirs = Utils.GetDirectories(this.Folder);
            int dirc = dirs == null ? 0 : dirs.Length;

            logger.Info("GetEmailsCount from folder: {0}, count dirs: {1}", Folder, dirc); 
            string[] files = Utils.GetFiles(this.Folder, "*.*");
            int filec = files == null ? 0 : files.Length;

            int count = dirc + filec;
            if (count > 0)
            {
                logger.Info("GetEmailsCount from Nevia folder: {0}, count folders: {1}, count files: {2}", Folder, dirc, filec); 
            }

            return count;
        }
        //--------------------------------------------------
        protected override bool Handle(hMailServer.Message _msg)
        {
            // With no temporary output folder configured, nothing is scanned and the pass returns
            // false; every other path returns true.
            if(string.IsNullOrEmpty(out_temp_folder))
            {
                return false;
            }

            long id;
            string Name, FName, FNameNoExt, FNameNew;

            DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(out_temp_folder, null);
            int count = dirs == null ? 0 : dirs.Length;
            if (count > 0)
            {
                logger.Info("Start handling neevia I folder (ConverterInFolder). Count emails into Neevia = {0} into folder: {1}", count, out_temp_folder);
                GetFiles();
                foreach (DirectoryInfo dir in dirs)
                {
                    if (!FoldersManager.Instance.IsValidDirectory(dir) || IsUnknownFolder(dir))
                    {
                        logger.Warn("Invalid neevia I folder (ConverterInFolder) directory: {0}. Continue.", dir.FullName);
                        continue;
                    }
                    try
                    {
                        Name = dir.Name;
                        FNameNoExt = FoldersBase.GetFileNameNoExtension(Name);
                        // The id is the directory name without its extension, read as an integer
                        // with 0 passed to GetInt as the fallback; "1042" and "1042.eml" both give
                        // 1042.
                        id = Utils.GetInt(FNameNoExt, 0);

                        // A matching entry in the error folder takes priority over the other
                        // checks: the email is marked failed and the directory is left where it
                        // is.
                        if (ConverterErrFolder.Instance.IsEmlConvertDirOrFileExists(id))
                        {
                            logger.Warn("Found converting failed directory: {0}. Send failed." , dir.FullName);
                            SetAsConvertFailed(id);
                            continue;
                        }

                        // When the input folder already holds this id, TryRemoveEmptyInEmailFolder
                        // is tried on the directory and it is not moved again.
                        if (Instance.IsEmlConvertDirOrFileExists(id))
                        {
                            //WARN: Sometimes this folder does not remove!!!
                            logger.Warn("Found in ConverterInFolder< Neevia handling email folder, (IsEmlConvertDirOrFileExists by id: {0}), into {1}, continue", id, dir.FullName);
                            Instance.TryRemoveEmptyInEmailFolder(dir);
                            continue;
                        }

                        logger.Info("Start handle image to clean and/or rotate of the directory: {0}", dir.FullName);
                        HandleImage handler = new HandleImage(dir, id);
                        // Image processing runs to completion before the move, so the directory
                        // that is moved holds the processed images.
                        handler.Run();

                        try
                        {
                            // Blocks the scan thread for three seconds per directory, so five
                            // directories add fifteen seconds to a pass.
                            System.Threading.Thread.Sleep(3000);
                            PdfConverter.Instance.MoveDirectory(dir, in_temp_folder_dir_info);
                        }
                        catch
                        {
                            // If PdfConverter's move throws, Utils.MoveDirectoryFolder is tried
                            // instead; an exception there reaches the outer catch and is logged.
                            Utils.MoveDirectoryFolder(dir, in_temp_folder);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to handle directory: {0}. Error : {1}.", dir.FullName, ex.Message);
                    }
                }//--------------------------
            }//dirs count

            //--------------------------------------

            System.IO.FileInfo[] files = Utils.GetFilesInfo(out_temp_folder);
            if (files == null || files.Length == 0) return true;

            foreach (System.IO.FileInfo file in files)
            {
                if (FoldersManager.Instance.IsValidFile(file))
                {
                    id = MailUtils.GetId(file);
                    // Files without a readable id are left in place.
                    if (id == 0)
                    {
                        continue;
                    }
                    Name = file.Name;
                    FName = file.FullName;

                    string ext = Utils.GetExtension(Name);

                    // Files that IsHiddenNoTiffFile selects are skipped and kept.
                    if (IsHiddenNoTiffFile(file))
                    {
                        continue;
                    }

                    // The checks run in order (error folder, then input folder, then cover page)
                    // and only the first one that matches acts.
                    if (ConverterErrFolder.Instance.IsFileExists(Name))
                    {
                        logger.Warn("Found failed to convert file: {0}", FName);
                        SetAsConvertFailed(id);
                    }
                    else if (Instance.IsFileExists(Name))
                    {
                        logger.Info("File in converting state: {0}", FoldersBase.GetFilePath(Folder, Name));
                    }
                    else if (CoverPage.IsCoverPageFile(Name))
                    {                        
                        //coverPage file transfered from out folder, to  IN folder for duplex or simplex running
                        string dest = FoldersBase.GetFilePath(in_temp_folder, Name);
                        TestDebug.CopyImage(FName, "IN_folder");
                        // The cover page is moved, not copied, so it leaves the temporary output
                        // folder.
                        Utils.MoveFile(FName, dest);
                    }
                    else
                    {
                        logger.Info("Found unknown file: {0}. DELETE the file.", FName);
                        // Any other valid file that has an id is deleted outright rather than
                        // moved.
                        Utils.Remove(file);
                        continue;
                    }
                }                
            }

            //------------------------------------------------
            return true;
        }
    }
}
