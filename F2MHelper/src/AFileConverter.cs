/*
 * Combines converted fax page images (TIFF or PDF) into one output file named after a job id.
 * MergeEmail and MergeFiles sort the inputs into a cover page, an optional body.tif and the
 * remaining pages. They build a "+"-separated path list with the cover page first, pick a
 * destination in the converter folder or its per-id subfolder, and pass the list to Merge; when
 * one file remains, they move it instead. Merge picks PdfConverter's PDF or TIFF routine by the
 * destination extension, deletes a partial output on failure and retries with
 * TiffImageSplitter.MergeTiffPages. Everything goes through the single object returned by
 * Instance.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;

namespace F2MHelper
{
    public class AFileConverter
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once during type initialization; with the constructor private, Instance is the
        /// only way to reach an object.
        /// </summary>
        protected static readonly AFileConverter _instance = new AFileConverter();

        /// <summary>
        /// Exact lower-case file name that marks the message body page when the merge lists are
        /// sorted.
        /// </summary>
        public static readonly string BODY_TIF = "body.tif";

        #region Private Methods

        private AFileConverter()
        {
            Init();
        }
        #endregion

        #region Public Method
        public static AFileConverter Instance
        {
            get { return _instance; }
        }
        protected void Init()
        {
        }
        /// <summary>
        /// Joins paths into the "+"-separated list that both Merge overload callers build. A "+"
        /// goes in only when the builder already holds text, and null or empty paths are skipped.
        /// Example: "a.tif" into an empty builder gives "a.tif"; then "b.tif" gives "a.tif+b.tif";
        /// then an empty string leaves it unchanged.
        /// </summary>
        protected void AppendFile(ref StringBuilder str, string filepath)
        {
            if (!string.IsNullOrEmpty(filepath))
            {
                try
                {
                    if (str.Length > 0)
                    {
                        str.Append("+");
                    }
                    str.Append(filepath);
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to combine files to string. Error: '{0}'.", ex.Message);
                }
            }

        }
        /// <summary>
        /// Both overloads hand the page count straight to PdfConverter.Instance.CountPages.
        /// </summary>
        public int GetPagesNumber(FileInfo info)
        {
            return PdfConverter.Instance.CountPages(info);
        }
        public int GetPagesNumber(string filePath)
        {
            return PdfConverter.Instance.CountPages(filePath);
        }

        /// <summary>
        /// Returns true at the first file whose lower-cased name contains the template name, and
        /// false for a null or empty array. The template name is compared as given, so it can match
        /// only when it has no upper-case letters.
        /// </summary>
        protected bool HasCoverpage(FileInfo[] files, string coverpage_template_name)
        {
            if (files != null && files.Length > 0)
            {
                foreach (FileInfo info in files)
                {
                    if (info.Name.ToLower().Contains(coverpage_template_name))
                    {
                        logger.Info("Found INNER Message COVERPAGE: {0}.", info.FullName);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false at once when there is nothing to merge. Otherwise the result is true only
        /// when the final move or Merge succeeds.
        /// </summary>
        public bool MergeEmail(
            FileInfo[] files,
            long id,
            string converter_folder,
            bool coverpage_validdata,
            string coverpage_template_name,
            bool has_body)
        {
            if (files == null || files.Length == 0)
            {
                logger.Warn("No CONVERTED FILES files to merge. Wait converter result images.");
                return false;
            }

            bool result = true;

            FileInfo _firstFile = files.First();
            int countFiles = files.Length;

            // The output name is the id plus the configured fax extension, for example id 42 with
            // "tif" gives "42.tif". rootImgFile places it directly in converter_folder, and
            // cpImgFile places it in the per-id folder under it.
            string new_file_name = Utils.FormatString("{0}.{1}", id.ToString(), FoldersBase.Global.FaxSenderExtension);

            //root merge file
            string rootImgFile = FoldersBase.GetFilePath(converter_folder, new_file_name);


            string cpFolder = FoldersBase.GetPath(converter_folder, id);
            //coverpage img file
            string cpImgFile = FoldersBase.GetFilePath(cpFolder, new_file_name);

            //if coverpage is valid data, create folder to save file
            if (coverpage_validdata)
            {
                // The per-id folder is needed only on the valid-data path, so it is created here
                // before any move or merge writes into it.
                FoldersBase.CreateDir(cpFolder);
            }

            //has coverpage file to merged
            bool hascoverpage = (countFiles != 1 && HasCoverpage(files, coverpage_template_name));
            // A cover page among the inputs sends the result to the root folder. Without one,
            // valid cover-page data sends it to the per-id folder, and otherwise to the root
            // folder. A single input never counts as having a cover page here.
            string mergedFile = hascoverpage ? rootImgFile : (coverpage_validdata ? cpImgFile : rootImgFile);
            if (countFiles == 1)
            {
                // A single file needs no merging and is moved whatever its name.
                return Utils.MoveTo(_firstFile, mergedFile);
            }

            string file;
            string fileName;
            //Body File
            string body = null;
            //Cover Page file
            string cp = null;

            StringBuilder fileNames = new StringBuilder();

            // Counts the files that really go into the merge; it drops by one only when body.tif
            // is skipped because the body is empty.
            int fileCount = countFiles;

            foreach (FileInfo info in files)
            {
                //path
                file = info.FullName;
                fileName = info.Name;

                // body.tif is kept only with has_body. A name containing the template name becomes
                // the cover page, and a later match replaces an earlier one. Every other file is
                // appended in array order.
                if (fileName.ToLower().Equals(BODY_TIF))
                {
                    logger.Trace("Found body.tif file. Message IS {0} empty",(has_body?"":"NOT"));
                    if (has_body)
                    {
                        body = file;
                    }
                    else
                    {
                        fileCount--;
                    }
                }
                else
                {
                    if (fileName.ToLower().Contains(coverpage_template_name))
                    {
                        cp = file;
                    }
                    else
                    {
                        AppendFile(ref fileNames, file);
                    }
                }
            }



            //After move body_email.file and coverpage.file to head of the file, files string only include files, it not include body_email.file and coverpage.file
            StringBuilder newFiles = new StringBuilder();
            // Final order is cover page, then body, then the rest. Example: [a.tif, body.tif,
            // coverpage.tif] with has_body gives coverpage.tif+body.tif+a.tif as full paths. An
            // empty rest list is skipped by AppendFile.
            if (!string.IsNullOrEmpty(cp))
            {
                AppendFile(ref newFiles, cp);
            }

            if (!string.IsNullOrEmpty(body))
            {
                AppendFile(ref newFiles, body);
            }

            if (newFiles.Length > 0)
            {
                AppendFile(ref newFiles, fileNames.ToString());
            }
            else
            {
                // With no cover page and no body, the list of remaining files is used as built.
                newFiles = fileNames;
            }

            string cmd = newFiles.ToString();
            // Example: [body.tif, a.tif] with has_body false leaves fileCount at 1 and cmd as the
            // bare path of a.tif, which is moved rather than merged.
            if (fileCount == 1)
            {
                logger.Info("Empty Body was removed from merging. Move single file as merged: {0} to: {1}.", cmd, mergedFile);
                result = Utils.MoveTo(Utils.GetFileInfo(cmd), mergedFile);
            }
            else
            {
                result = Merge(cmd, mergedFile);
            }

            return result;
        }
        /// <summary>
        /// Same sorting and ordering as MergeEmail, except that body.tif is always kept. The
        /// cover-page check also runs for a single file, so a lone cover page file is moved into
        /// the root folder.
        /// </summary>
        public bool MergeFiles(
            FileInfo[] files,
            long id,
            string converter_folder,
            bool coverpage_validdata,
            string coverpage_template_name)
        {
            bool result = true;

            if (files == null || files.Length == 0)
            {
                logger.Warn("No files to merge.");
                return false;
            }

            string new_file_name = Utils.FormatString("{0}.{1}", id.ToString(), FoldersBase.Global.FaxSenderExtension);

            //root merge file
            string rootImgFile = FoldersBase.GetFilePath(converter_folder, new_file_name);


            string cpFolder = FoldersBase.GetPath(converter_folder, id);
            //coverpage img file
            string cpImgFile = FoldersBase.GetFilePath(cpFolder, new_file_name);

            FileInfo _firstFile = files.First();

            //if coverpage is valid data, create folder to save file
            if (coverpage_validdata)
            {
                FoldersBase.CreateDir(cpFolder);
            }

            //has coverpage file to merged
            bool hascoverpage = HasCoverpage(files, coverpage_template_name);
            string mergedFile = hascoverpage ? rootImgFile : (coverpage_validdata ? cpImgFile : rootImgFile);

            int countFiles = files.Length;



            if (countFiles == 1)
            {
                result = Utils.MoveTo(_firstFile, mergedFile);
            }
                //multiple pages
            else
            {
                string file;
                string fileName;
                //Body File
                string body = null;
                //Cover Page file
                string cp = null;

                StringBuilder fileNames = new StringBuilder();

                foreach (FileInfo info in files)
                {
                    //path
                    file = info.FullName;
                    fileName = info.Name;

                    if (fileName.ToLower().Equals(BODY_TIF))
                    {
                        body = file;
                    }
                    else if (fileName.ToLower().Contains(coverpage_template_name))
                    {
                        cp = file;
                    }
                    else
                    {
                        AppendFile(ref fileNames, file);
                    }
                }
                //After move body_email.file and coverpage.file to head of the file, files string only include files, it not include body_email.file and coverpage.file
                StringBuilder newFiles = new StringBuilder();
                // Before joining the list, the cover page is passed to TestDebug.CopyImage with a
                // label prefix.
                if (!string.IsNullOrEmpty(cp))
                {
                    //capture
                    F2MHelpers.TestDebug.CopyImage(cp, "coverpage_image_to_merge_");
                    AppendFile(ref newFiles, cp);
                }

                if (!string.IsNullOrEmpty(body))
                {
                    AppendFile(ref newFiles, body);
                }

                if (newFiles.Length > 0)
                {
                    AppendFile(ref newFiles, fileNames.ToString());
                }
                else
                {
                    newFiles = fileNames;
                }

                string cmd = newFiles.ToString();
                result = Merge(cmd, mergedFile);
            }
            return result;
        }
        /// <summary>
        /// Returns false without merging when any of the three paths is null or empty. Otherwise
        /// the cover page goes to TestDebug.CopyImage and both files to the two-file Merge.
        /// </summary>
        public bool MergeCpAndMain(string cp_file_path, string main_file_path, string dest_filepath, string coverpage_template_name)
        {
            if (!string.IsNullOrEmpty(cp_file_path) && !string.IsNullOrEmpty(main_file_path) && !string.IsNullOrEmpty(dest_filepath))
            {
                //capture
                F2MHelpers.TestDebug.CopyImage(cp_file_path, "cp_add_to_main_image_to_merge_");

                return Merge(cp_file_path, main_file_path, dest_filepath, coverpage_template_name);

            }
            return false;
        }
        /// <summary>
        /// Returns true only when the converter routine returns 0 or the fallback succeeds. An
        /// existing destination is deleted first so the routine starts from no file.
        /// </summary>
        public bool Merge(string allFiles, string dest_file)
        {
            int result = -1;
            if (!string.IsNullOrEmpty(allFiles) && !string.IsNullOrEmpty(dest_file))
            {

                try
                {
                    //To resolve QVConverter issue, must delete exists merged file.
                    if (File.Exists(dest_file))
                    {
                        logger.Warn("Before merge files found the file: {0}. Merge may to fail. Delete the file.", dest_file);
                        Utils.Remove(dest_file);
                    }


                    logger.Info("Start to merge the multiple files: {0}.", allFiles);

                    string extension = Utils.GetExtension(dest_file);
                    // Enum names give "pdf", "tif" and "tiff". "tiff" does not end with "tif",
                    // hence the separate test. Any other extension leaves result at -1, which
                    // counts as failure and leads straight to the fallback.
                    if (extension.EndsWith(FaxExtensions.pdf.ToString()))
                    {
                        result = PdfConverter.Instance.mergeMultiplePDF(allFiles, dest_file);
                    }
                    else if (extension.EndsWith(FaxExtensions.tif.ToString()) || extension.EndsWith(FaxExtensions.tiff.ToString()))
                    {
                        result = PdfConverter.Instance.mergeMultipleTIFF(allFiles, dest_file);
                    }


                    logger.Info("CONVERTER Merge MULTIPLE files result = {0}. !!!!!!!!!!  {1}", result, result == 0 ? "SUCCEEDED" : "FAILED");

                }
                catch (Exception ex)
                {
                    logger.Error("Failed to merge the files: '{0}', to file: '{1}'. Error: '{2}'.", allFiles, dest_file, ex.Message);

                }
                
            }
            else
            {
                logger.Warn("Empty to merge files: '{0}' to file: {1}.", allFiles, dest_file);
            }

            bool merge_result =  (result == 0);

            if (merge_result)
            {
                logger.Info("Succeeded to merge files: '{0}' to file: {1}.", allFiles, dest_file);
            }
            else
            {
                logger.Warn("Failed to merge files: '{0}' to file: {1}.", allFiles, dest_file);
            }

            // A failed run can still leave an output file; it is removed so that neither callers
            // nor the fallback find a broken result.
            if (!merge_result && File.Exists(dest_file))
            {
                logger.Warn("MERGE FILES ==========   MERGE FILES =================  MERGE FILES ==============");
                logger.Warn("MERGE FILES failed, but created merged file. REMOVE THE FILE: {0}.", dest_file);
                logger.Warn("MERGE FILES ==========   MERGE FILES =================  MERGE FILES ==============");
                Utils.Remove(dest_file);
            }

            //try special merge again
            if (!merge_result && !merge_result)
            {
                // The "+" list is split back into paths, dropping empty pieces, and merged page by
                // page with TiffImageSplitter, whatever the destination extension.
                string[] files = allFiles.Split(new string[] { "+" },StringSplitOptions.RemoveEmptyEntries);
                merge_result = TiffImageSplitter.MergeTiffPages(files, dest_file);
            }

            return merge_result;
        }
        /// <summary>
        /// Unlike the list version, this does not delete an existing destination first. Empty
        /// arguments return false with no fallback.
        /// </summary>
        public bool Merge(string first_file, string second_file, string dest_file, string coverpage_template_name)
        {
            int result = -1;
            bool merge_result = false;
            if (!string.IsNullOrEmpty(first_file) && !string.IsNullOrEmpty(second_file) && !string.IsNullOrEmpty(dest_file))
            {

                try
                {
                    //whether order of come files is right "Order 1: body.cp + body.tif" or "Order 2: body.tif + body.cp". If cp file is body.tif, convert it to order 1.
                    string cpFile = first_file;
                    string bodyFile = second_file;
                    // If the second path contains the template name or equals "body.tif" in lower
                    // case, the two are swapped so that file comes first. Example: ("main.tif",
                    // "x_coverpage.tif") with template "coverpage" merges the cover page, then
                    // main.tif.
                    if (second_file.ToLower().Contains(coverpage_template_name) || second_file.ToLower().Equals(AFileConverter.BODY_TIF))
                    {
                        cpFile = second_file;
                        bodyFile = first_file;
                    }
                    logger.Info("Start merging files: 1- {0}, 2 - {1}, to {2}", first_file, second_file, dest_file);
                    string extension =  Utils.GetExtension(dest_file);
                    if (extension.EndsWith(FaxExtensions.pdf.ToString()))
                    {
                        result = PdfConverter.Instance.mergePDF(cpFile, bodyFile, dest_file);
                    }
                    else if (extension.EndsWith(FaxExtensions.tif.ToString()) || extension.EndsWith(FaxExtensions.tiff.ToString()))
                    {
                        result = PdfConverter.Instance.mergeTIFF(cpFile, bodyFile, dest_file);
                    }

                    logger.Info("CONVERTER Merge 2 files result = {0}. !!!!!!!!!!  {1}", result, result == 0 ? "SUCCEEDED" : "FAILED");

                    // As in the list Merge, a return code of 0 from the converter means success.
                    merge_result = (result == 0);

                    if (merge_result)
                    {
                        logger.Info("Succeeded to merge files: '{0}' and '{1}' to file {2}.", first_file, second_file, dest_file);
                    }
                    else
                    {
                        logger.Warn("Failed to merge files: '{0}' and '{1}' to file {2}.", first_file, second_file, dest_file);
                    }
                    //to delete error file which should not exist
                    //when file converter to formate is failed, system will create empty file.
                    if (!merge_result && File.Exists(dest_file))
                    {
                        logger.Warn("MERGE 2 FILES ==========   MERGE 2 FILES =================  MERGE 2 FILES ==============");
                        logger.Warn("MERGE  2 FILES failed, but created merged file. REMOVE THE FILE: {0}.", dest_file);
                        logger.Warn("MERGE 2 FILES ==========   MERGE 2 FILES =================  MERGE 2 FILES ==============");


                        //to resolve when I use convert_to_fax failed. The output file isn't valid data.

                        Utils.Remove(dest_file);
                    }

                    // The fallback runs inside the try, so an exception from it is logged by the
                    // catch below and the method returns false.
                    if (!merge_result)
                    {
                        string[] files = new string[2] { cpFile, bodyFile };
                        merge_result = TiffImageSplitter.MergeTiffPages(files, dest_file);

                    }


                }
                catch (Exception ex)
                {
                    logger.Error("Failed to merge the files: '{0}' and '{1}' to file {2}. Error: '{3}'.", first_file, second_file, dest_file, ex.Message);
                }
            }
            else
            {
                logger.Warn("Empty to merge files: '{0}' and '{1}' to file {2}.", first_file, second_file, dest_file);
                return false;
            }

            return merge_result;
        }
        #endregion
    }
}
