/*
 * Runs an executable or script as a hidden child process. The child's standard output and error
 * are captured, and the wait is either unlimited or limited by Timeout. Run logs the exit code and
 * both outputs, and counts only exit code 0 as success. The constructors set FileUrl either from a
 * directory plus a file name or from a full path, and each Run call starts a new Process.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using NLog;

namespace F2MHelper {

    public class RunFile {

        #region Static fields

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Fields

        protected string Dir {
            get;
            set;
        }

        protected string FileName {
            get;
            set;
        }

        /// <summary>
        /// DefaultValue does not initialise the property: Arguments stays null unless a constructor
        /// sets it, and Run skips null or empty values.
        /// </summary>
        [DefaultValue("")]
        protected string Arguments {
            get;
            set;
        }

        /// <summary>
        /// Seconds to wait. 0 (the unset value) or a negative value waits without limit. The value
        /// is multiplied by 1000 in Run, so values above about 2147483 overflow int.
        /// </summary>
        [DefaultValue(0)]
        public int Timeout {
            get;
            set;
        }

        protected string FileUrl {
            get;
            set;
        }

        #endregion

        /// <summary>
        /// Chains to the directory-plus-name constructor, then sets the timeout.
        /// </summary>
        public RunFile(string dir, string fileName, string args, int timeout) : this(dir, fileName, args) {
            Timeout = timeout;
        }

        /// <summary>
        /// FileUrl comes from FoldersBase.GetFilePath(dir, fileName), while Dir and FileName keep
        /// the raw inputs for logging.
        /// </summary>
        public RunFile(string dir, string fileName, string args) {

            FileUrl = FoldersBase.GetFilePath(dir, fileName);
            Dir = dir;
            FileName = fileName;
            Arguments = args;
        }

        public RunFile(string filePath, string args, int timeout) : this(filePath, args) {
            Timeout = timeout;
        }

        public RunFile(string filePath, string args) : this(filePath) {
            Arguments = args;
        }

        /// <summary>
        /// The full-path form; Dir and FileName are split out through FoldersBase only for use in
        /// log messages.
        /// </summary>
        public RunFile(string filePath) {
            FileUrl = filePath;
            Dir = FoldersBase.GetDirectory(filePath);
            FileName = FoldersBase.GetFileName(filePath);
        }

        public bool Run() {

            // A missing or empty path skips straight to the warning at the end and returns false
            // without starting anything.
            if (!string.IsNullOrEmpty(FileUrl) && File.Exists(FileUrl)) {

                Process process = null;
                string stdout = string.Empty;
                string sterr = string.Empty;
                // Sentinel that survives if ExitCode cannot be read, which makes Run return false.
                int exitCode = -10000;

                try {
                    
                    process = new Process();

                    logger.Info("Start to create process: '{0} - ({1})' Timeout = {2}.", FileName, FileUrl, Timeout);

                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    
                    // Must be false for the output and error redirection above to work.
                    process.StartInfo.UseShellExecute = false;
                    // Provides Exe's, scripts etc. with palette of user rights.
                    process.StartInfo.Verb = "runas";

                    // The working directory is FoldersBase.GetExecutablePath(), not Dir, so
                    // relative paths in the child resolve against that location.
                    process.StartInfo.WorkingDirectory = FoldersBase.GetExecutablePath();;
                    process.StartInfo.FileName = FileUrl;
                    
                    logger.Trace("Process FileName: '{0}'.", process.StartInfo.FileName);

                    process.StartInfo.CreateNoWindow = true;

                    if (!string.IsNullOrEmpty(Arguments)) {
                        process.StartInfo.Arguments = Arguments;
                        logger.Trace("Process Arguments: '{0}'.", process.StartInfo.Arguments);
                    }

                    logger.Info("Starting the process: '{0}.", FileName);

                    process.Start();

                    // Both pipes are drained while the child runs so it never blocks on a full buffer.
                    var stdoutTask = process.StandardOutput.ReadToEndAsync();
                    var sterrTask = process.StandardError.ReadToEndAsync();

                    logger.Info("Process STARTED. Sleep 1 second.");
                    try {
                        System.Threading.Thread.Sleep(1000);
                    } catch {}

                    logger.Info("Process STARTED. Wait to exit: '{0}.", FileName);

                    if (Timeout > 0) {
                        logger.Info("Process wait timeout: '{0} seconds'.", Timeout);
                        // For example, Timeout 30 gives 30000 ms. On expiry the process is killed
                        // and false is returned before any output is logged, though the finally
                        // block still runs.
                        bool closed = process.WaitForExit(Timeout * 1000);

                        if (!closed) {

                            logger.Warn("NOT Finished process: {0} kill him: {1}.", FileName, process.Id);
                            process.Kill();
                            process.WaitForExit();
                            process.Dispose();
                            return false;

                        }
                    } else {
                        logger.Info("Process wait Exit. No timeout.");
                        process.WaitForExit();
                    }

                    try {
                        // Blocks until the child closes the pipe. After the wait above this
                        // normally finishes at once.
                        stdout = stdoutTask.Result;
                    } catch (Exception ex) {
                        logger.Error("Failed to read standard output fo a file: {0}. Error: '{1}'.", FileName, ex.Message);
                    }

                    try {
                        sterr = sterrTask.Result;
                    } catch (Exception ex) {
                        logger.Error("Failed to read standard error fo a file: {0}. Error: '{1}'.", FileName, ex.Message);
                    }
                    
                    // Normally true after WaitForExit; otherwise the process is killed so it does
                    // not outlive the call.
                    if (process.HasExited) {
                        logger.Info("Finished process: '{0}'.", FileName);
                    }else{
                        logger.Warn("Finished process: '{0}' was not exited.", FileName);
                        process.Kill();
                    }

                } catch (Exception ex) {
                    logger.Error("Failed to create and run process: '{0}'. Error: '{1}'.", FileName, ex.Message);
                } finally {

                    try {

                        if (process != null) {
                            logger.Debug("Finally process: '{0}'. Dispose.", FileName);
                            // ExitCode must be read before Dispose. It throws if the process never
                            // started, and that leaves the -10000 sentinel in place.
                            exitCode = process.ExitCode;                       
                            process.Dispose();
                        }

                    } catch (Exception ex) {
                        logger.Error("Finally failed (SendEmail) to dispose process. Error: {0}", ex.Message);
                    }
                }

                logger.Info("Process: '{0}' Exit code : {1}", FileName, exitCode);
                
                if (!string.IsNullOrEmpty(stdout)) {
                    logger.Info("Process: '{0}' Stdout : {1}", FileName, stdout);
                }

                if (!string.IsNullOrEmpty(sterr)) {
                    logger.Info("Process: '{0}' Stderr : {1}", FileName, sterr);
                }

                // Success means exactly exit code 0; a failure to start or run also returns false.
                return (exitCode == 0);
            }

            logger.Warn("File to run: '{0}' is invalid or not found.", FileUrl);

            return false;
        }
    }
}
