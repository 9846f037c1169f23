/*
 * Converts one source image to a PDF through an external hot-folder converter. The source is
 * copied into the converter's IN folder. The class then polls every 3 seconds until no file with
 * the same base name is left there. After that it checks the ERROR folder, then the OUT folder,
 * and copies the PDF into a caller-supplied temp folder. Across all these folders, files are
 * matched only by file name without extension. Clean removes this job's files plus any other file
 * created on an earlier calendar day. Handle returns the temp PDF path, or "" on any failure.
 */
using System;
using System.IO;
using NLog;

namespace F2MHelper {
    internal class NeeviaF2M
    {
        #region Fields

        static protected Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fixed hot-folder paths shared by every instance. Two conversions of sources with the
        /// same base name would match each other's files.
        /// </summary>
        protected static readonly string _neevia_in_folder = @"C:\Neevia\DEF_FOLDERS\IN\";
        protected static readonly string _neevia_out_folder = @"C:\Neevia\DEF_FOLDERS\OUT\";
        protected static readonly string _neevia_orig_folder = @"C:\Neevia\DEF_FOLDERS\ORIG\";
        protected static readonly string _neevia_error_folder = @"C:\Neevia\DEF_FOLDERS\ERROR\";

        protected string SourceFile { get; set; }
        protected string Basename { get; set; }
        protected string TempFolder { get; set; }

        protected string InFile { get; set; }
        protected string OutFile { get; set; }
        protected string ErrFile { get; set; }
        protected string OrigFile { get; set; }
        protected string TempFile { get; set; }

        #endregion

        public NeeviaF2M(FileInfo first, string _tempFolder) : this(first.FullName, _tempFolder) { }

        // force neevia to work until ~30 minutes
        protected readonly int max_loop = 600;

        /// <summary>
        /// Derives every path from the source's base name. For example, "D:\scan\doc1.jpg" gives
        /// Basename "doc1", InFile IN\doc1.tiff, OutFile OUT\doc1.pdf, ErrFile ERROR\doc1.tiff and
        /// TempFile &lt;temp&gt;\doc1.pdf.
        /// </summary>
        public NeeviaF2M(string filepath, string _tempFolder) {

            SourceFile = filepath;
            Basename = GetBasename(filepath);
            TempFolder = _tempFolder;
            
            InFile = Utils.Combine(_neevia_in_folder, string.Format("{0}.tiff", Basename));
            OutFile = Utils.Combine(_neevia_out_folder, string.Format("{0}.pdf", Basename));
            ErrFile = Utils.Combine(_neevia_error_folder, string.Format("{0}.tiff", Basename));
            OrigFile = Utils.Combine(_neevia_orig_folder, string.Format("{0}.tiff", Basename));
            TempFile = Utils.Combine(TempFolder, string.Format("{0}.pdf", Basename));
        }

        /// <summary>
        /// Failure paths pass true so that no half-finished temp PDF is left for a later Handle
        /// call to return. Success passes false so the result survives.
        /// </summary>
        protected void Clean(bool deleteTemp) {

            RemoveNeevia(_neevia_in_folder);
            RemoveNeevia(_neevia_out_folder);
            RemoveNeevia(_neevia_error_folder);
            RemoveNeevia(_neevia_orig_folder);

            if (deleteTemp) {
                RemoveNeevia(TempFolder);
            }
        }

        /// <summary>
        /// If the temp PDF already exists, conversion is skipped entirely and that file is returned
        /// after the hot folders are tidied.
        /// </summary>
        public string Handle() {

            if (File.Exists(TempFile)) {
                Clean(false);
                return TempFile;
            }

            // The source is always copied under a ".tiff" name, whatever its real extension is.
            Utils.Copy(SourceFile, InFile);

            string needFile = GetNeeviaIn();

            int counter = 0;
            bool found = false;

            // Each pass sleeps 3 seconds and then looks again. The loop ends when the converter
            // has taken the file out of IN (no match left) or when counter passes max_loop, so it
            // runs at most 601 passes.
            while (!found) {

                try {
                    System.Threading.Thread.Sleep(3 * 1000);
                } catch (Exception ex) {
                    logger.Error("Failed to convert by Neevia. Sleep failed: " + ex.Message);
                }

                needFile = GetNeeviaIn();
                counter++;
                logger.Info(string.Format("NeeviaF2M->Handle(). After sleep 3 seconds: Neevia IN file = {0}, and counter = {1}", needFile, counter));

                if (string.IsNullOrEmpty(needFile) || counter > max_loop) {
                    found = true;
                }
            }

            // A count of 600 or more is treated as a timeout: 600 passes × 3 s is about 30
            // minutes.
            if (counter > (max_loop - 1)) {
                Clean(true);
                logger.Error("Failed to convert by Neevia. Counter exceded max value 30 minutes.");
                return "";
            }

            // Check error folder
            if (File.Exists(ErrFile)) {
                // A matching file in ERROR means the converter rejected the input, so the OUT
                // folder is not checked.
                Clean(true);
                logger.Error("Failed to convert by Neevia. File into Neevia: ERROR folder");
                return "";
            }

            // find converted file
            if (!File.Exists(OutFile)) {
                Clean(true);
                logger.Error("Failed to convert by Neevia. File NOT FOUND into Neevia: OUT folder");
                return "";
            }

            logger.Info("Found in Neevia OUT folder the file: " + OutFile);

            // copy result to tmp and remove at all neevia files
            Utils.Copy(OutFile, TempFile);

            // Confirms that the copy really produced the temp PDF before it is reported as the
            // result.
            if (!File.Exists(TempFile)) {
                Clean(true);
                logger.Error("Failed to convert by Neevia. Failed copy from Neevia: IN folder to Temp file: " + TempFile);
                return "";
            }

            // Hot-folder files are cleared but TempFile is kept, so a repeat call takes the early
            // return at the top of Handle.
            Clean(false);
            logger.Info("Remove all files in Neevia folders after copied to Temp folder the file: " + TempFile);

            return TempFile;
        }

        public string GetNeeviaIn() {
            return GetNeevia(_neevia_in_folder);
        }

        public string GetNeeviaOut() {
            return GetNeevia(_neevia_out_folder);
        }

        public string GetNeeviaErr() {
            return GetNeevia(_neevia_error_folder);
        }

        public string GetNeeviaOrig() {
            return GetNeevia(_neevia_orig_folder);
        }

        public string GetNeeviaTemp() {
            return GetNeevia(TempFolder);
        }

        /// <summary>
        /// Returns the first file whose name without extension equals Basename exactly,
        /// case-sensitively. The extension is ignored, so doc1.tiff and doc1.pdf both match.
        /// Returns "" if the listing is null or empty or nothing matches.
        /// </summary>
        protected string GetNeevia(string folder) {

            string[] files = Utils.GetFiles(folder, "*.*");

            if (files != null && files.Length > 0) {

                string curr = "";
                foreach (string s in files) {
                    curr = GetBasename(s);

                    if (curr.Equals(Basename)) {
                        return s;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Deletes files with this job's base name at once. Other files are deleted when created on
        /// an earlier calendar day, by local date. For example, a file created yesterday at 23:59
        /// counts as one day old at 00:01 today.
        /// </summary>
        protected void RemoveNeevia(string folder) {

            string[] files = Utils.GetFiles(folder, "*.*");

            if (files != null && files.Length > 0) {

                logger.Trace("Found {0} files in folder: {1}", files.Length, folder);
                string curr = "";
                DateTime dtn = DateTime.Now;
                DateTime dtfile;
                int diffValue;

                foreach (string s in files) {

                    curr = GetBasename(s);

                    if (curr.Equals(Basename)) {
                        logger.Debug("Remove Neevia file: " + s);
                        Utils.Remove(s);
                    } else {
                        // Remove all files of Neevia converter, 
                        // that were not converted before (Basename equal), 
                        // but exists more then a day

                        try {

                            // A file whose creation time cannot be read is logged and left in
                            // place; the remaining files are still processed.
                            dtfile = File.GetCreationTime(s);

                            diffValue = (dtn.Date - dtfile.Date).Days;

                            if (diffValue > 0) {
                                logger.Warn("The files {0} in Neevia exeeded more then {1} day(s). Remove the file.", s, diffValue);
                                Utils.Remove(s);
                            }

                        } catch (Exception ex) {
                            logger.Error("Failed to get creation time of the file : {0}, Error: {1}", s, ex.Message);
                        }
                    }
                }
                return;
            }
            logger.Trace("NOT Found files in folder: {0}", folder);
        }

        /// <summary>
        /// Returns "" instead of throwing for null or invalid paths, so callers can always compare
        /// the result with Equals.
        /// </summary>
        protected string GetBasename(string _filename) {

            try {

                string result = Path.GetFileNameWithoutExtension(_filename);
                return string.IsNullOrEmpty(result) ? "" : result;

            } catch (Exception e) {
                logger.Error(e);
            }

            return "";
        }

    }
}
