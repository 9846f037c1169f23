/*
 * Names a batch file for RunFile, resolved against the run_folder setting. A name whose full path
 * lands outside that folder is rejected before the base constructor receives it.
 */
namespace F2MWatchDog
{
    using System;
    using System.IO;
    using F2MHelper;

    public class RunBatch : RunFile
    {
        // The run folder comes from the run_folder setting, C:\F2MAdmin\run\ by default.
        protected static readonly string BATCH_FOLDER = Utils.GetString(System.Configuration.ConfigurationManager.AppSettings["run_folder"], "C:\\F2MAdmin\\run\\");
        /// <summary>
        /// The name check runs inside the base-constructor argument, so an invalid name throws
        /// before RunFile is built.
        /// </summary>
        public RunBatch(string fileName)
            : base(BATCH_FOLDER, GetBatchFileName(fileName), string.Empty)
        {
            logger.Trace("Start to init run batch file: '{0}'.", fileName);
        }

        /// <summary>
        /// Path.Combine returns an absolute name unchanged, and GetFullPath resolves "..": with the
        /// default folder, "..\x.bat" becomes C:\F2MAdmin\x.bat, fails the prefix test and throws.
        /// Null or empty passes through, and a name that passes is returned in its original
        /// relative form.
        /// </summary>
        private static string GetBatchFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return fileName;
            string folder = Path.GetFullPath(BATCH_FOLDER);
            string fullPath = Path.GetFullPath(Path.Combine(BATCH_FOLDER, fileName));
            if (!fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Batch file is not inside the batch folder.", "fileName");
            return fileName;
        }
    }
}
