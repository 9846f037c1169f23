/*
 * Wraps one Neevia docConverter object, built once with the eagerly created singleton. It turns
 * fax images into files of the configured fax extension, counts pages, merges PDF and TIFF files,
 * and copies, moves or deletes folders. Convert returns an output that already exists; otherwise
 * it tries DocConvert with the Neevia library and then falls back to TiffImageSplitter.Tiff2PDF.
 * Each output path is the target folder joined with the attachment name and the text of
 * FoldersBase.Global.FaxConfigExtension. Library failures are logged and turned into null, false,
 * 0 or -1 rather than thrown, and several calls fall back to Utils or TiffImageSplitter helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Neevia;
using NLog;
using F2MHelper;

namespace F2MHelper
{
    public class PdfConverter
    {
        /// <summary>
        /// Created during type initialization, so the converter object exists before Instance is
        /// first returned. The private constructor makes this the only instance.
        /// </summary>
        protected static readonly PdfConverter _instance = new PdfConverter();
        protected static Logger logger   = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Used by every method; DocConvert sets its output parameters before each conversion.
        /// </summary>
        Neevia.docConverter dc ;
        private PdfConverter()
        {
            Init();
        }
        public static PdfConverter Instance
        {
            get
            {
                return _instance;
            }
        }
        /// <summary>
        /// Creates the converter object; called once from the private constructor.
        /// </summary>
        protected void Init()
        {
            dc = new Neevia.docConverterClass(); 
        }
        /// <summary>
        /// Returns the library's result; an exception is logged and yields false.
        /// </summary>
        public bool Copy(string source,string dest)
        {
            try
            {
                return dc.fileCopy(source, dest);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to copy by Neevia DLL. Error: {0}", ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Names the output after the source file without its extension and follows the full path:
        /// reuse of an existing output, the library attempt, then the inner fallback.
        /// </summary>
        public string Convert(string tiffFilePath, string copy2folder)
        {
             
            return Convert(tiffFilePath, copy2folder, FoldersBase.GetFileNameNoExtension(tiffFilePath));
        }
        /// <summary>
        /// True behaves like the two-argument overload. False skips the existing-file check and the
        /// Neevia library and converts with TiffImageSplitter only, returning null on failure.
        /// </summary>
        public string Convert(string tiffFilePath, string copy2folder, bool docConverter)
        {
            if (docConverter)
                return Convert(tiffFilePath, copy2folder, FoldersBase.GetFileNameNoExtension(tiffFilePath));
            return TifConvert(tiffFilePath, copy2folder, FoldersBase.GetFileNameNoExtension(tiffFilePath));
        }
        /// <summary>
        /// Convert TIFF to PDF
        /// </summary>
        /// <param name="tiffFilePath"></param>
        /// <param name="copy2folder"></param>
        /// <returns></returns>
        public string Convert(string tiffFilePath, string copy2folder,string attachNameNoExt)
        {
            // Any empty argument makes conversion impossible, so null is returned before any file
            // is touched.
            if(string.IsNullOrEmpty(tiffFilePath) || string.IsNullOrEmpty(copy2folder) || string.IsNullOrEmpty(attachNameNoExt))
            {
                logger.Warn("IMPOSIBLE TO START CONVERT with invalid parameters. File: {0}, to folder: {1}, a and file name:  {2}", tiffFilePath, copy2folder,attachNameNoExt);
                return null; 
            }
            logger.Info("START CONVERT file: {0}, to folder: {1}, a and file name:  {2}", tiffFilePath, copy2folder, attachNameNoExt);
            string newFile = GetPdfPath(copy2folder,attachNameNoExt);
            // An output already on disk is returned as is, without converting again.
            if (!String.IsNullOrEmpty(newFile) && File.Exists(newFile))
            {
                logger.Warn("++++++++++++++   +++++++++++++++  +++++++++++++++");
                logger.Warn("Converted file exist: {0}. Ignore.", newFile);
                logger.Warn("++++++++++++++   +++++++++++++++  +++++++++++++++");
                return newFile;
            }              
             
            // DocConvert builds its target path with the same formula as GetPdfPath, so a success
            // here is the file at newFile.
            string convertedFile = DocConvert(tiffFilePath, copy2folder, attachNameNoExt);

            if (!string.IsNullOrEmpty(convertedFile) && File.Exists(convertedFile))
            {
                logger.Info("CONVERTER succeeded to convert new file: {0}", convertedFile);
                return convertedFile;
            }
            logger.Warn("Failed to convert, from fax sender image to email image, by DOCUMENT CONVERTER APP. Convert by INNER converter.");
            // The fallback writes directly to newFile. convertedFile stays null unless Tiff2PDF
            // reports success, and the existence check below only chooses the log message.
            convertedFile = (TiffImageSplitter.Tiff2PDF(tiffFilePath, newFile)) ? newFile : null;
            if (!String.IsNullOrEmpty(convertedFile) && File.Exists(convertedFile))
            {
                logger.Info("----- INNER CONVERTER succeeded to convert new file: {0}", convertedFile);
            }
            else
            {
                logger.Warn("################    ########################   ##################");
                logger.Warn("----- INNER CONVERTER FAILED to convert new file: {0}", convertedFile);
                logger.Warn("################    ########################   ##################");
            }
            return convertedFile;
        }
        /// <summary>
        /// Inner-converter-only path, with no argument checks and no reuse of an existing output.
        /// </summary>
        protected string TifConvert(string tiffFilePath, string copy2folder, string attachNameNoExt)
        {
            string newFile = GetPdfPath(copy2folder, attachNameNoExt);
            if (!TiffImageSplitter.Tiff2PDF(tiffFilePath, newFile))
                return null;
            return newFile;
        }
        /// <summary>
        /// Get the path of the pdf file by fax file path.
        /// </summary>
        /// <param name="copy2folder"></param>
        /// <param name="attachNameNoExt"></param>
        /// <returns></returns>
        protected string GetPdfPath(string copy2folder, string attachNameNoExt)
        {
            string faxConfigExt = FoldersBase.Global.FaxConfigExtension.ToString();
            string newFileName = Utils.FormatString("{0}.{1}", attachNameNoExt, faxConfigExt);
            return F2MHelper.FoldersBase.GetFilePath(copy2folder, newFileName);
        }
        /// <summary>
        /// The output name is the source file name without its extension.
        /// </summary>
        public string DocConvert(string fileToConvert, string copy2folder)
        {
            return DocConvert(fileToConvert, copy2folder, FoldersBase.GetFileNameNoExtension(fileToConvert));
        }
        /// <summary>
        /// Any existing destination is removed before the library copy, and a failed copy removes
        /// the partial destination. The source is deleted through DeleteFolder only after a
        /// successful copy and only when deleteFrom is true.
        /// </summary>
        public bool CopyFolder(string from, string to, bool deleteFrom)
        {
            if (Utils.IsDirectoryExists(to))
            {
                Utils.RemoveDirectory(to);//the folder must not exists.
            }
            bool isCopied = dc.copyFolder(from, to);
            if (isCopied)
            {
                if (deleteFrom)
                    DeleteFolder(from);
            }
            else
            {
                Utils.RemoveDirectory(to);
            }
            return isCopied;
        }
        /// <summary>
        /// Moves from into a folder under to, built from to's full path and from's name. Returns
        /// whether that destination exists at the end, not whether the library copy succeeded. A
        /// null or missing source, or a null target, gives false at once.
        /// </summary>
        public bool MoveDirectory(DirectoryInfo from, DirectoryInfo to)
        {
            if (from == null || !from.Exists || to == null)
            {
                return false;
            }
            string newDestFull = FoldersBase.GetPath(to.FullName, from.Name);
            DirectoryInfo destNew = new DirectoryInfo(newDestFull);
            try
            {
                if (Utils.IsDirectoryExists(destNew.FullName))
                {
                    Utils.RemoveDirectory(destNew);
                }
                // GetFiles without a search option counts only top-level files, so the comparison
                // below covers only the top level.
                int startFileCount = from.GetFiles().Length;
                int destFileCount = 0;
                FoldersBase.CreateDir(destNew.FullName);
                bool isCopied = dc.copyFolder(from.FullName, destNew.FullName);
                if (isCopied)
                {
                    destNew = new DirectoryInfo(destNew.FullName);
                    destFileCount = destNew.GetFiles().Length;
                    // A copy the library reports as successful still counts as failed when the
                    // counts differ, e.g. 3 source files but 2 copied.
                    isCopied = startFileCount == destFileCount;
                }
                if (isCopied)
                {
                    Utils.RemoveDirectory(from);
                }
                else
                {
                    // On failure the partial copy is discarded, and Utils.MoveDirectoryFolder
                    // moves the source into a freshly created destination instead.
                    Utils.RemoveDirectory(destNew);
                    FoldersBase.CreateDir(destNew.FullName);
                    Utils.MoveDirectoryFolder(from, destNew.FullName);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to move directory: {0} to new destination: {1}. error : {2}.", from.FullName, newDestFull, ex.Message);
                return false;
            }
            return Utils.IsDirectoryExists(destNew.FullName);
        }
        /// <summary>
        /// If the library cannot delete the folder, Utils.RemoveDirectory tries next, but the
        /// returned value still reflects only the library's result.
        /// </summary>
        public bool DeleteFolder(string folder)
        {
            bool isDeleted = dc.deleteFolder(folder);
            if (!isDeleted)
            {
                Utils.RemoveDirectory(folder);//If it fail by libreary.
            }
            return isDeleted;
        }
        /// <summary>
        /// Converts with the Neevia library into copy2folder and returns the output path. It
        /// returns null when the source is missing, the conversion fails, or the expected output
        /// does not appear. An output already on disk is returned without converting.
        /// </summary>
        public string DocConvert(string fileToConvert, string copy2folder, string attachNameNoExt)
        {
            string newFile = null;
            try
            {
                // A null or missing source returns null before any path is built.
                FileInfo fi = Utils.GetFileInfo(fileToConvert);
                if (fi == null || !fi.Exists)
                {
                    return newFile;
                }
                bool isFileMustBecopied2TempFolder = true;
                string faxConfigExt = FoldersBase.Global.FaxConfigExtension.ToString();
                string faxSenderExt = FoldersBase.Global.FaxSenderExtension.ToString();
                string newFileName = Utils.FormatString("{0}.{1}", attachNameNoExt, faxConfigExt);
                string pdfFile = F2MHelper.FoldersBase.GetFilePath(copy2folder, newFileName);
                if (File.Exists(pdfFile))
                {
                    return pdfFile;
                }
                if (!File.Exists(fileToConvert))
                {
                    return null;
                }
                // When source and target extensions match, nothing is converted. The source is
                // copied to the target name, or used as is when it already is that path.
                if (faxConfigExt.Equals(faxSenderExt))
                {
                    if (fileToConvert.Equals(pdfFile) || Utils.Copy(fileToConvert, pdfFile))
                        newFile = pdfFile;
                }
                else
                {
                    // The library converts a copy placed in the configured temp folder under the
                    // source's own file name.
                    string tempPath = FoldersBase.GetFilePath(FoldersBase.Global.TempFolder, fi.Name);
                    if (!Utils.Copy(fileToConvert, tempPath))
                    {//converter can not read files from different disk
                        // Without a temp copy, the original is converted where it is, and the flag
                        // keeps it from being deleted afterward.
                        tempPath = fileToConvert;
                        isFileMustBecopied2TempFolder = false;
                    }                    
                    try
                    {
                        logger.Info("Start to convert the file: {0} to folder: {1} and extension: {2}", fileToConvert, copy2folder, faxConfigExt);
                        // The output format is the extension text in upper case, e.g. "pdf"
                        // becomes "PDF".
                        dc.setParameter("DocumentOutputFormat", faxConfigExt.ToUpper());
                        dc.setParameter("DocumentOutputFolder", copy2folder);
                        dc.setParameter("PDFAutoRotatePage", "All");
                        logger.Info("Start to convert file {0} with new extension {1}, to folder {2}.", fileToConvert, faxConfigExt,copy2folder);
                        // Only a zero result counts as success, and even then the path is returned
                        // only if the expected output file exists.
                        int resultsDocConvert = dc.convertFile(tempPath, copy2folder, 60);
                        if (resultsDocConvert == 0)
                        {
                            if (File.Exists(pdfFile))
                            {
                                newFile = pdfFile;
                            }
                            if (File.Exists(pdfFile))
                            {
                                logger.Info("==================   ==================  ==================  ==================  ==================");
                                logger.Info("Succeeded to convert file {0} to folder {1}. New File path: {2}", fileToConvert, copy2folder, pdfFile);
                                logger.Info("==================   ==================  ==================  ==================  ==================");
                            }
                            else
                            {
                                logger.Warn("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
                                logger.Warn("CONVERTER RETURN SUCCESS RESULT. BUT FILE NOT FOUND:{0} .", pdfFile);
                                logger.Warn("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
                        logger.Error("Failed to convert the file: {0}, to folder: {1}. Error: {2}", tempPath, copy2folder, ex.Message);
                        logger.Error("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
                    }
                    // Removes the temp copy whether the conversion succeeded or not.
                    if(isFileMustBecopied2TempFolder)
                        Utils.Remove(tempPath);
                }
            }
            catch (Exception ex)
            {
                logger.Error("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
                logger.Error("Failed to DocConvert to PDF action of the file: {0}. Error: {1}.", fileToConvert, ex.Message);
                logger.Error("!!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! !!!!!!!!!!!!!!!! ");
            }
            logger.Info("Convert file result: {0}", newFile);
            return newFile;
        }
        
        /// <summary>
        /// A null FileInfo counts as zero pages.
        /// </summary>
        public int CountPages(FileInfo info)
        {
            if (info != null)
                return CountPages(info.FullName);
            return 0;
        }
        /// <summary>
        /// An empty path or missing file gives 0. When the library throws, TiffImageSplitter counts
        /// the pages instead, with 0 passed as its second argument.
        /// </summary>
        public int CountPages(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                logger.Warn("try to get count of the pages from the empty path or file not exists: {0}.", Utils.GetString(filePath, ""));
                return 0;
            }
            try
            {
                return dc.getNumPages(filePath);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get count of the pages from image: {0} by DOC Converter. Error: {1}.", filePath, ex.Message);
            }
            return TiffImageSplitter.GetCountPages(filePath, 0);
        }
        /// <summary>
        /// Merging Multiple PDF Files
        /// </summary>
        /// <param name="allFiles"></param>
        /// <param name="dest_file"></param>
        /// <returns></returns>
        public int mergeMultiplePDF(string allFiles, string dest_file)
        {
            if (string.IsNullOrEmpty(allFiles) || string.IsNullOrEmpty(dest_file))
            {
                logger.Warn("Failed to mergeMultiplePDF: invalid method parameters: all files or destination file.");
                return 0;
            }
            try
            {
                return dc.mergeMultiplePDF(allFiles, dest_file);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to mergeMultiplePDF to: {0}. Error: {1}.", dest_file, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Merging Multiple TIFF Files
        /// </summary>
        /// <param name="allFiles">files separed by|</param>
        /// <param name="dest_file"></param>
        /// <returns></returns>
        public int mergeMultipleTIFF(string allFiles, string dest_file)
        {
            if (string.IsNullOrEmpty(allFiles) || string.IsNullOrEmpty(dest_file))
            {
                logger.Warn("Failed to mergeMultipleTIFF: invalid method parameters: all files or destination file.");
                return 0;
            }
            try
            {
                return dc.mergeMultipleTIFF(allFiles, dest_file);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to mergeMultipleTIFF to: {0}. Error: {1}.", dest_file, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Merging two PDF files
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="dest_file"></param>
        /// <returns></returns>
        public int mergePDF(string first, string second, string dest_file)
        {
            if (string.IsNullOrEmpty(first) || !File.Exists(first) ||
                string.IsNullOrEmpty(second) || !File.Exists(second)||
                string.IsNullOrEmpty(dest_file))
            {
                logger.Warn("Failed to mergePDF: invalid method parameters: 2 files or destination file.");
                return 0;
            }
            try
            {
                return dc.mergePDF(first, second, dest_file);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to mergeMultipleTIFF to: {0}. Error: {1}.", dest_file, ex.Message);
            }
            return -1;
        }
        /// <summary>
        /// Merging two tiff files.
        /// </summary>
        /// <param name="first"></param>
        /// <param name="second"></param>
        /// <param name="dest_file"></param>
        /// <returns></returns>
        public int mergeTIFF(string first, string second, string dest_file)
        {
            if (string.IsNullOrEmpty(first) || !File.Exists(first) ||
                string.IsNullOrEmpty(second) || !File.Exists(second) ||
                string.IsNullOrEmpty(dest_file))
            {
                logger.Warn("Failed to mergeTIFF: invalid method parameters: 2 files or destination file.");
                return 0;
            }
            try
            {
                return dc.mergeTIFF(first, second, dest_file);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to mergeMultipleTIFF to: {0}. Error: {1}.", dest_file, ex.Message);
            }
            return -1;
        }
    }
}
