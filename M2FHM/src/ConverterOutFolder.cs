/*
 * Collects the converter's results from its output folder on each pass. HandleDirs treats each
 * subdirectory as one email's converted files. Directories that are invalid or have no id go to
 * ErrorStore, and ids with a failed entry are marked failed or cleaned up. Ids still converting or
 * with locked files wait for a later pass, and the rest are merged by M2FFileConverter and
 * deleted, with merge failures reported through status, alarm and email. HandleCoverpages then
 * settles loose converted files, and HandleFailedCoverpages settles failed cover pages left in the
 * error folder.
 */
using F2MHelper;
using F2MHelpers;
using System;
using System.Collections.Generic;
using System.IO;

namespace M2FHM
{
    public class ConverterOutFolder : SourceBase
    {
        /// <summary>
        /// Convert folder path set in Init. HandleDirs declares a local variable of the same name,
        /// so this field is not read there.
        /// </summary>
        protected string conv_folder;
        private ConverterOutFolder()
        {
            Init();            
        }
        public static ConverterOutFolder Instance
        {
            get { return _instance; }
        }

        private static readonly ConverterOutFolder _instance = new ConverterOutFolder();

        protected override void Init()
        {
            Folder = Converter.Instance.FolderOut;
            conv_folder = Folders.Instance.Convert;
        }

        /// <summary>
        /// The three steps run in this order on every pass. An exception that escapes one step
        /// skips the steps after it and is logged, and the pass still returns true.
        /// </summary>
        protected override bool Handle(hMailServer.Message _msg)
        {
            try
            {
                HandleDirs();

                HandleCoverpages();

                HandleFailedCoverpages();                
            }
            catch(Exception ex)
            {
                logger.Error("Failed to handle converter output directory. Error: {0}", ex.Message);
            }
            return true;
        }

        protected void HandleDirs()
        {
            // The id and the two flags are declared outside the loop, so each directory overwrites
            // the previous values.
            long id = 0;
            bool found_failed = false;
            bool found_in_process = false;
            try
            {
                DirectoryInfo[] dirs = Utils.GetDirectoriesInfo(Folder, null);

                int Count = dirs == null ? 0 : dirs.Length;
                if (Count > 0)
                {
                    foreach (DirectoryInfo dir in dirs)
                    {
                        // Invalid or unknown directories are moved to ErrorStore, so they are not
                        // seen again on the next pass.
                        if (!FoldersManager.Instance.IsValidDirectory(dir) || IsUnknownFolder(dir))
                        {
                            logger.Warn("Found invalid or unknown directory: {0}. Move to ErrorsStoreFolder", dir.FullName);
                            ErrorStore.Instance.Move(dir);
                            continue;
                        }

                        id = MailUtils.GetId(dir);
                        if (id == 0)
                        {
                            logger.Warn("Found invalid  id == 0 of the directory: {0}. Move to ErrorsStoreFolder", dir.FullName);
                            ErrorStore.Instance.Move(dir);
                            continue;
                        }

                        // A failed entry in the error folder takes priority, and this directory's
                        // converted files are not merged.
                        found_failed = ConverterErrFolder.Instance.IsEmlConvertDirOrFileExists(id);
                        if (found_failed)
                        {
                            logger.Warn("Found failed to convert file or directory in: {0}", dir.FullName);
                            // If the email still exists in hMailServer it is marked failed;
                            // otherwise its leftover converter files and directories are deleted.
                            if (HMailServer.Instance.Exists(id))
                            {                                
                                SetAsConvertFailed(id);
                            }
                            else
                            {
                                logger.Warn("Found failed to convert file or directory in: {0}, but email was removed. Delete folder/files.", dir.FullName);
                                //We have to remove files because the email was removed
                                ConverterErrFolder.Instance.DeleteConverterDirsAndFiles(id);
                            }
                            continue;
                        }

                        string conv_folder = ConverterTempInFolder.Instance.Folder;

                        // When no temporary input folder is configured, ConverterInFolder is asked
                        // instead. In either case a hit means the email is still being converted.
                        if (string.IsNullOrEmpty(conv_folder))
                        {
                            conv_folder = ConverterInFolder.Instance.Folder;
                            found_in_process = ConverterInFolder.Instance.IsEmlConvertDirOrFileExists(id);

                            //WARN: Sometimes this folder does not remove!!!
                            if (found_in_process)
                            {
                                ConverterInFolder.Instance.TryRemoveEmptyInEmailFolder(dir);
                            }
                        }
                        else
                        {
                            found_in_process = ConverterTempInFolder.Instance.IsEmlConvertDirOrFileExists(id);

                            //WARN: Sometimes this folder does not remove!!!
                            if (found_in_process)
                            {
                                ConverterTempInFolder.Instance.TryRemoveEmptyInEmailFolder(dir);
                            }

                        }

                        // An email still in the input stage is skipped and its directory stays, so
                        // it is checked again on the next pass.
                        if (found_in_process)
                        {
                            logger.Info("Found converting files of the EMAIL. ID = {0}. IN FOLDER : {1}. Do nothing wait to finish.", id, conv_folder);
                            continue;
                        }

                        // A directory whose files are locked is skipped until a later pass.
                        if (Utils.IsFilesLocked(dir.FullName))
                        {
                            logger.Info("Email file is locked. dir = {0}.", dir.FullName);
                            continue;
                        }

                        FileInfo[] files = Utils.GetFilesInfo(dir.FullName);
                        if (files == null || files.Length == 0)
                        {
                            logger.Warn("Email files were not found into dir = {0}.", dir.FullName);
                            continue;
                        }

                        logger.Info("Succeeded to convert EMAIL. dir name = {0}. Merge and move.", dir.FullName);
                        ErrorItem convert_end = Errors.Instance.GetErrorItem(ConfigOptionalNames.ConvertFinish);
                        // The ConvertFinish status is written before the merge is tried; if the
                        // merge fails, the MergeFaild error replaces it.
                        UpdateData.Instance.Update(id, null, convert_end);

                        bool merged = M2FFileConverter.Instance.MergeEmail(files, id);
                        if (merged)
                        {                            
                            // On success, SourceFolder's CdrDeleteParentAddAllNumbers runs for the
                            // id before the directory and its converted files are deleted.
                            SourceFolder.Instance.CdrDeleteParentAddAllNumbers(id);
                            logger.Info("Files merged and moved to source folder. ID = {0}", id);
                            dir.Delete(true);
                        }
                        else
                        {
                            // The directory is not deleted on failure, so a later pass reaches it
                            // again.
                            string FileNames = "";
                            foreach (FileInfo file in files)
                            {
                                if (FileNames.Length > 0)
                                {
                                    // File names are joined with ", " for the failure email, for
                                    // example "p1.tif, p2.tif".
                                    FileNames += ", ";
                                }
                                FileNames += file.Name;
                            }

                            ErrorItem error = Errors.Instance.GetErrorItem(ConfigOptionalNames.MergeFaild);
                            UpdateData.Instance.Update(id, null, error);

                            hMailServer.Message msg = HMailServer.Instance.GetMessage(id);
                            M2FRestAlarms.Instance.SendMergeFailed(msg);
                            Email.Instance.SendEmailFailed(msg, error, FileNames);
                        }
                    }
                }
                else
                {
                    //Note: found_failed we try find all  failed.

                    List<FileInfo> failed_list = ConverterErrFolder.Instance.GeAlltFailed();
                    // The error folder is scanned as a whole only when the output folder has no
                    // subdirectories at all. Each entry with a positive id is then marked failed
                    // or, if its email is gone, deleted.
                    if (failed_list.Count > 0)
                    {
                        foreach (FileInfo info in failed_list)
                        {
                            id = MailUtils.GetId(info);
                            // Entries whose name yields no positive id are ignored.
                            if (id <= 0) continue;

                            logger.Warn("Found failed to convert file or directory in: {0}", info.Name);
                            if (HMailServer.Instance.Exists(id))
                            {
                                SetAsConvertFailed(id);
                            }
                            else
                            {
                                logger.Warn("Found failed to convert file or directory in: {0}, but email was removed. Delete folder/files.", info.Name);
                                //We have to remove files because the email was removed
                                ConverterErrFolder.Instance.DeleteConverterDirsAndFiles(id);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the scan of the remaining directories for this pass and is
                // logged together with its inner exception.
                logger.Error("Failed to scan converter OUT Folder: {0}. Error: {1}. {2}Inner error message: {3}", this.Folder,
                    ex.Message, Environment.NewLine, ex.InnerException);
            }
        }


        protected void HandleCoverpages()
        {
            FileInfo[] files = Utils.GetFilesInfo(Folder);

            if (files != null && files.Length > 0)
            {
                string dest;
                foreach (FileInfo info in files)
                {
                    // Only valid files that IsHiddenNoTiffFile does not select are handled; the
                    // others stay where they are.
                    if (FoldersManager.Instance.IsValidFile(info) && !IsHiddenNoTiffFile(info))
                    {
                        logger.Info("Succeeded to convert FILE. name = {0}", info.Name);
                        if (CoverPage.IsCoverPageFile(info.Name))
                        {
                            TestDebug.CopyImage(info.FullName, "OUT_folder");
                            // A cover page is handed to SourceFolder as ready for merging and is
                            // not removed here.
                            SourceFolder.Instance.SetMergedCpReady(info);
                        }
                        else
                        {
                            logger.Warn("==============> Found unknown file: {0}. Move to recycle  bin folder.", info.FullName);
                            dest = Folders.Instance.RecycleBinFolder.GetFilePath(info.Name);
                            // Any file of the same name already in the recycle bin is removed
                            // first so that the move can take its place.
                            Utils.Remove(dest);
                            if(!Utils.MoveFile(info, dest))
                            {
                                logger.Warn("==============> Found unknown file: {0}. Failed to Move to recycle  bin folder. Delete.", info.FullName);
                                // If the move fails, the file is deleted instead.
                                Utils.Remove(info);
                            }
                        }
                    }
                }
            }
        }

        protected void HandleFailedCoverpages()
        {
            FileInfo[] failed_files = ConverterErrFolder.Instance.GetFiles();
            if (failed_files != null)
            {
                string name;
                long id;
                string faxnum;
                BaseXml src;

                foreach (FileInfo info in failed_files)
                {
                    if (FoldersManager.Instance.IsValidFile(info) && !IsHiddenNoTiffFile(info))
                    {
                        name = info.Name;
                        // Locked files are skipped until a later pass.
                        if (Utils.IsFileLocked(info.FullName)) continue;

                        // Files that are not cover pages are ignored here; ConverterErrFolder
                        // handles those.
                        if (CoverPage.IsCoverPageFile(name))
                        {
                            id = CoverPage.GetIdFromCoverPageFileName(name);
                            faxnum = CoverPage.GetNumberFromCoverPageFileName(name);
                            // The id and fax number parsed from the cover page file name locate
                            // that number's source XML.
                            src = new BaseXml(id, faxnum);

                            // If the XML exists, the number is marked failed in the database; if
                            // it does not, only the cover page file is deleted.
                            if (src.FileExist)
                            {

                                logger.Warn("Found converting coverpage file failed: {0}. Update DB and remove", name);
                                SourceFolder.Instance.SetNumberAsConvertFailed(info);
                            }
                            else
                            {
                                logger.Warn("Remove failed converted coverpage file: {0}. Reason : not found source xml file (removed ID = {1}).", name, id);
                                Utils.Remove(info);
                            }
                        }                        
                    }
                }
            }
        }

    }
}
