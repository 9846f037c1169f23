/*
 * Cleans up image attachments of a stored mail message by running an external batch script on each
 * one and putting the script's output in place of the original file. Run(dir, id) loads the
 * message and lists the files in dir, then RanIn asks the subclass's GetFilesIn to save the
 * matching attachments to temp files, keyed by name without extension. Each directory file whose
 * own key is in that map is passed on. A temp output path is built, and the script runs under a
 * per-instance lock. The source is then deleted, the output moved into its place and both temp
 * files removed. Init must call InitData before Run can do anything, since IsRunProcess,
 * Extensions and BatPath are only set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using F2MHelper;
using Path = System.IO.Path;

namespace M2FHM
{
    /// <summary>
    /// Subclasses supply Init, which must call InitData, and GetFilesIn, which decides which
    /// attachments become temp input files.
    /// </summary>
    public abstract class AHandleImageBase
    {
        protected AHandleImageBase () { }

        /// <summary>
        /// Lowercased entries from the configured comma list, matched exactly in ContainsExtension
        /// against the lowercased result of Utils.GetExtension; null if splitting failed.
        /// </summary>
        protected string[] Extensions { get; set; }
        /// <summary>
        /// True only when the configured flag is on and at least one extension is known; every
        /// public Run call returns at once otherwise.
        /// </summary>
        protected bool IsRunProcess { get; set; }

        protected string ExeDirectory { get; set; }
        protected string BatPath { get; set; }
        /// <summary>
        /// Passed to the script as a third argument only when above zero; the short InitData
        /// overload stores -1, so no argument is added.
        /// </summary>
        protected int Offset { get; set; }

        /// <summary>
        /// Instance lock around the script call, so runs through the same instance never overlap;
        /// for a singleton subclass that means one run at a time process-wide.
        /// </summary>
        protected object _lockObject = new object();

        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected abstract void Init();

        /// <summary>
        /// Must return a map from attachment name without extension to the path of a saved temp
        /// copy; null or empty means no file is processed.
        /// </summary>
        protected abstract Dictionary<string, string> GetFilesIn(hMailServer.Message msg, FileInfo[] files);

        public void Run(DirectoryInfo dir, long id)
        {
            if (!IsRunProcess || dir == null)
                return;
            // A missing message ends the run quietly, before the directory is even listed.
            hMailServer.Message msg = HMailServer.Instance.GetMessage(id);
            if (msg == null)
                return;

            try {
                
                // Only files directly in dir are considered, not those in subdirectories.
                FileInfo[] files = dir.GetFiles();
                if (files == null || files.Length == 0)
                    return;
                RanIn(msg, files);
            }
            catch (Exception ee)
            {
                // Failures are logged and swallowed so one bad message does not stop the caller.
                logger.Error("Failed to hanlde image(s). ID = {0}. Error: {1}", id , ee.Message);
            }
        }

        protected void RanIn(hMailServer.Message msg, FileInfo[] files)
        {
            try {

                // A null map is allowed here; GetFilePath then returns null for every file and
                // nothing runs.
                Dictionary<string, string> dict = GetFilesIn(msg, files);

                string filePath = "";
                foreach (FileInfo info in files)
                {
                    // A directory file is handled only when its name without extension equals a
                    // key built the same way from an attachment name, so a file with no matching
                    // attachment is skipped.
                    filePath = GetFilePath(dict, info);
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        Run(info, filePath);
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Error("Failed to hanlde image(s). ID = {0}. Error: {1}", msg.ID, ee.Message);
            }
        }

        protected void Run(FileInfo source, string tmp_filein)
        {
            // The temp input written by GetFilesIn must still be on disk, else nothing is run for
            // this file.
            FileInfo fileInfo = Utils.GetFileInfo(tmp_filein);
            if (fileInfo == null || !fileInfo.Exists)
            {
                logger.Warn("Try to run file info that empty or not exists: {0}.", tmp_filein);
                return;
            }
            string tmp_fileout = GetFileOut(source, tmp_filein);//создаем файл в тепм_файлес
            if (string.IsNullOrEmpty(tmp_fileout))
            {
                return;
            }
            Run(tmp_filein, tmp_fileout, source);
        }


        /// <summary>
        /// Builds the script's output path in the temp folder from the temp input's name without
        /// extension and the source's extension, with a "copy_" prefix, so it never collides with
        /// the input; null when the source is missing or the input path is empty.
        /// </summary>
        protected string GetFileOut(FileInfo info, string tmp_filein)
        {
            if (info == null || !info.Exists || string.IsNullOrEmpty(tmp_filein))
            {
                return null;
            }
            string temp = Folders.Instance.TempFolder;
            string fileName = info.FullName;
            string fileExt = Utils.GetExtension(fileName);
            string file_noExt = FoldersBase.GetFileNameNoExtension(tmp_filein);
            string file_out = Utils.FormatString("copy_{0}.{1}", file_noExt, fileExt);
            return FoldersBase.GetFilePath(temp, file_out);
        }

        /// <summary>
        /// Only the last path segment of the attachment name is kept, and "." or ".." are refused,
        /// so the result has no directory part of its own. Spaces become underscores and a unique
        /// prefix is added, so "scan 1.png" gives "{guid}_scan_1.png".
        /// </summary>
        protected string GetFileIn(string fname)
        {
            if (string.IsNullOrEmpty(fname))
            {
                return null;
            }
           
            string name = Path.GetFileName(fname);
            if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            {
                return null;
            }
            string file_no_spaces = Guid.NewGuid().ToString("N") + "_" + name.Replace(" ", "_");
            string temp = Folders.Instance.TempFolder;
            return FoldersBase.GetFilePath(temp, file_no_spaces);
        }

        /// <summary>
        /// Runs the script on tmp_filein, and on success deletes source and moves tmp_fileout next
        /// to it; the temp files are removed whatever the outcome.
        /// </summary>
        protected void Run(string tmp_filein, string tmp_fileout, FileInfo source)
        {
            if (string.IsNullOrEmpty(tmp_filein) || string.IsNullOrEmpty(tmp_fileout) || !File.Exists(tmp_filein) || source == null || !source.Exists)
                return;

            try
            {
                string error = "";
                // Both paths are quoted so names with spaces reach the script as single arguments;
                // with Offset 5 the arguments become "in" "out" 5.
                string args = Utils.FormatString("\"{0}\" \"{1}\"", tmp_filein, tmp_fileout);
                if (Offset > 0)
                {
                    args = Utils.FormatString("{0} {1}", args, Offset);
                }
                RunFile rf = new RunFile(BatPath, args);
                // Runs inside the shared lock so concurrent callers wait for each other's script
                // to finish.
                lock (_lockObject)
                {
                    rf.Run();
                }
                string file = source.FullName;
                // Success is judged only by the output file existing after the script returns.
                if (File.Exists(tmp_fileout))
                {
                    //replace new fax image from source file
                    if (Utils.Remove(file))
                    {
                        // The replacement keeps the source directory and base name but takes the
                        // output's extension, so "fax.tif" with a "copy_x.png" output ends up as
                        // "fax.png".
                        logger.Info("Success to run text cleaner for the file: {0}. Replace to attachment.", file);
                        string fileDir = source.DirectoryName;
                        string noExt = FoldersBase.GetFileNameNoExtension(file);
                        string outExt = F2MHelper.Utils.GetExtension(tmp_fileout);

                        file = FoldersBase.GetFilePath(fileDir, F2MHelper.Utils.FormatString("{0}.{1}", noExt, outExt));
                        //WILL DELETE tmp_fileout
                        F2MHelper.Utils.MoveFile(tmp_fileout, file);
                    }
                }
                else
                {
                    logger.Warn("Failed to run text cleaner for the file: {0}. Process:StandardError: {1}", file, error);
                }

            }
            catch (Exception ee)
            {
                logger.Error("Failed to run text cleaner for the file: {0}. Error: {1}.", source.FullName, ee.Message);
            }
            // DELETE TEmp FILES
            F2MHelper.Utils.Remove(tmp_filein);
            // Cleanup runs after the try/catch, so temp files are removed even when the script or
            // the move failed.
            F2MHelper.Utils.Remove(tmp_fileout);
        }

        /// <summary>
        /// Same as the full overload with offset -1, so no offset argument is passed to the script.
        /// </summary>
        protected void InitData(ConfigOptionalNames checkBy, ConfigOptionalNames extensions, string batFileName)
        {
            InitData(checkBy, extensions, batFileName, -1);
        }

        /// <summary>
        /// Reads the extension list and flag from configuration and fills Extensions, IsRunProcess,
        /// BatPath and Offset; called from Init before any Run.
        /// </summary>
        protected void InitData(ConfigOptionalNames checkBy, ConfigOptionalNames extensions, string batFileName, int offset)
        {
            Extensions = null;
            string ext = Configurations.Instance.GetString(extensions);
            if (string.IsNullOrEmpty(ext))
            {
                // With no configured list, this fixed default is used, so IsRunProcess then
                // depends only on the flag.
                ext = "jpg,jpeg,bmp,tif,tiff,png";
                logger.Warn("Not defined the clean up text images. Use hard code default string: <jpg,jpeg,bmp,tif,tiff,png>");
            }
           
            string[] delimiter = new string[] { "," };
            try
            {
                ext = ext.ToLower();
                // Empty entries are dropped, so "jpg,,png" gives two entries, but entries are not
                // trimmed, so "jpg, png" gives " png", which never matches.
                Extensions = ext.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);
            }
            catch(Exception ee)
            {
                logger.Error("Failed to split the images string: {0}. Error: {1}.", ext, ee.Message);
                Extensions = null;
            }

            bool isCheckBy = Configurations.Instance.GetBool(checkBy);
            IsRunProcess = ( isCheckBy && Extensions != null && Extensions.Length > 0);

            ExeDirectory = F2MHelper.FoldersBase.GetExecutablePath();
            // The batch file is looked up next to the executable, not in the working directory.
            BatPath = FoldersBase.GetPath(ExeDirectory, batFileName);
            Offset = offset;

        }

        /// <summary>
        /// True when the name's lowercased extension is in Extensions; a null Extensions throws
        /// inside the try and ends up as false.
        /// </summary>
        protected bool ContainsExtension(string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                try
                {
                    string ext = F2MHelper.Utils.GetExtension(filename);
                    ext = ext.ToLower();
                    if (Extensions.Contains(ext))
                    {
                        logger.Info("Found image for text cleaner. FileName: {0}.", filename);
                        return true;
                    }
                }
                catch (Exception ee)
                {
                    logger.Error("Failed to check image extension. Error: {0}.", ee.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up the temp input path for a directory file by its name without extension; null on
        /// missing input, an empty map or no match.
        /// </summary>
        protected string GetFilePath(Dictionary<string, string> dict, FileInfo info)
        {
            if (info == null || dict == null || dict.Count == 0)
            {
                return null;
            }
            
            string file = F2MHelper.FoldersBase.GetFileNameNoExtension(info.FullName);
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }
            try
            {
                if (dict.ContainsKey(file))
                {
                    return dict[file];
                }
            }
            catch{}
            return null;
        }

        /// <summary>
        /// Records tmp_filein under the attachment's name without extension, only if the temp file
        /// exists; on a duplicate key the first entry is kept and later ones are not added.
        /// </summary>
        protected void AddFaxIn(ref Dictionary<string, string> dict, string tmp_filein, string source_fname)
        {
            try
            {
                FileInfo fileInfo = Utils.GetFileInfo(tmp_filein);
                if (fileInfo == null || !fileInfo.Exists)
                {
                    logger.Warn("Try to run file info that empty or not exists: {0}.", tmp_filein);
                    return;
                }

                string key = F2MHelper.FoldersBase.GetFileNameNoExtension(source_fname);
                if (!string.IsNullOrEmpty(key))
                {
                    if (!dict.ContainsKey(key))
                    {
                        dict.Add(key, tmp_filein);
                    }
                }
            }
            catch (Exception ee)
            {
                logger.Error("Failed to add fax in file: {0}. Error : {1}", tmp_filein, ee.Message);
            }
        }

    }
}
