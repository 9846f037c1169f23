/*
 * Exposes HTTP endpoints for backups and restores; the actual work is done through static
 * delegates that the hosting code assigns. Status queries call the matching delegate or read the
 * static recovery flags. Downloads and uploads read and write files directly in the configured
 * backup location. A backup runs on a background task and returns its zip name as a key. A restore
 * runs synchronously under a lock and then schedules a restart of the named service with net stop
 * and net start through cmd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading.Tasks;
using Ivr.ServiceModel.Operations;
using Ivr.Common.Config;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceInterface
{
    public class BackupsService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// This service's own restore guard, separate from RestoreRunningCallback. It is reset only
        /// on the two restart-failure paths and when the restore or service-name callback throws.
        /// Otherwise it stays set until the process restarts and
        /// the static is initialised again.
        /// </summary>
        private static bool RestoreRunning = false;
        /// <summary>
        /// Guards the double-checked restore start in Post(PerformRestore). The restore delegate
        /// runs while this lock is held, so a second request that reaches the lock waits for the
        /// first restore to finish.
        /// </summary>
        public static object Sync = new object();

        /// <summary>
        /// These hooks are assigned from outside the class. Only PerformBackupCallback and
        /// PerformRestoreCallback are checked for null before use; the rest are called directly.
        /// </summary>
        public static BackupRestoreDelegate PerformBackupCallback;
        public static BackupRestoreRunningDelegate BackupRunningCallback;
        public static BackupRestoreDelegate PerformRestoreCallback;
        public static BackupRestoreRunningDelegate RestoreRunningCallback;
        public static GetBAckupsDelegate GetBackupsCallback;
        public static InputStringReturnBoolDelegate IsRestoreProcessFinishedCallback;
        public static InputStringReturnBoolDelegate IsBackupProcessFinishedCallback;
        public static InputStringReturnBoolDelegate IsBackupUploadFileNameValidCallback;
        public static GetServiceNameDelegate GetServiceNameCallback;
        public static RestartBackupTimerDelegate RestartBackupTimerCallback;
        /// <summary>
        /// Suffix for manually triggered backups. Combined with ZIP_FILE_EXTENSION, it forms the
        /// "_IvrBackup_Manual.zip" ending that Post(PerformBackup) appends and that the upload
        /// error message quotes.
        /// </summary>
        public const string IVR_BACKUP_MANUAL = "_IvrBackup_Manual";
        /// <summary>
        /// Format for the timestamp prefix of manual backup names. Hyphens and an underscore
        /// replace colons and spaces, so the result can be used in a file name.
        /// </summary>
        public const string DATE_TIME_FORMAT = "yyyy-MM-dd_HH-mm-ss";
        public const string ZIP_FILE_EXTENSION = ".zip";
        public const string TEMP_NAME_DIR_EXTENSION = "TempIvrFolder";
        public const string RESTORE_EXTENSION = ".IvrRestore";
        public const string TEMP_POSTFIX_FILE_NAME = ".tempIvrFile";
        public const string IVR_BACKUP_AUTO = "_IvrBackup_Auto";
        public const string HISTORY = "History";
        public const string ConfigDirName = "Config";

        /// <summary>
        /// Get(IsRecoveryFinished) reports these flags as they are; nothing in this class changes
        /// them from false.
        /// </summary>
        public static bool IsRecoveryFinished = false;
        public static bool IsRecoverySuccess = false;

        public FinishedRecoveryAnswer Get(IsRecoveryFinished request)
        {
            try
            {
                var response = new FinishedRecoveryAnswer();
                response.IsFinished = IsRecoveryFinished;
                response.Success = IsRecoverySuccess;
                log.Debug("IsRecoveryFinished. IsFinished:'{0}', IsRecoverySuccess '{1}'", IsRecoveryFinished, IsRecoverySuccess);
                return response;
            }
            catch (Exception ex)
            {
                string str = "Error in IsRecoveryFinished";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public IsRunningAnswer Get(IsBackupRunning request)
        {
            try
            {
                // The delegate is called with no null check, so an unassigned delegate throws here
                // and the catch returns a 400.
                if (BackupRunningCallback())
                {
                    return new IsRunningAnswer { IsRunning = true };
                }
                else
                {
                    return new IsRunningAnswer { IsRunning = false };
                }
            }
            catch (Exception ex)
            {
                string str = "Error in BackupRunning";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public IsRunningAnswer Get(IsRestoreRunning request)
        {
            try
            {
                log.Debug("IsRestoreRunning");
                // Reports the restore state from the delegate, not from this class's own
                // RestoreRunning flag.
                if (RestoreRunningCallback())
                {
                    log.Debug("IsRestoreRunning: '{0}'", true);
                    return new IsRunningAnswer { IsRunning = true };
                }
                else
                {
                    log.Debug("IsRestoreRunning: '{0}'", false);
                    return new IsRunningAnswer { IsRunning = false };
                }
            }
            catch (Exception ex)
            {
                string str = "Error in RestoreRunning";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public GetAllBackupsAnswer Get(GetAllBackups request)
        {
            try
            {
                var response = new GetAllBackupsAnswer();
                // Whatever list the delegate returns is passed back unchanged.
                var backups = GetBackupsCallback();
                response.Backups = backups;
                return response;
            }
            catch (Exception ex)
            {
                string str = "Error in GetAllBackups";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public FinishedProcessAnswer Get(IsRestoreFinished request)
        {
            try
            {
                var response = new FinishedProcessAnswer();
                // The Key is passed to the delegate unchanged; how it maps to a restore is up to
                // the delegate.
                bool isFinished = IsRestoreProcessFinishedCallback(request.Key);
                response.FinishedProcess = isFinished;
                log.Debug("IsRestoreFinished '{0}'", isFinished);
                return response;
            }
            catch (Exception ex)
            {
                string str = "Error in IsRestoreFinished";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public FinishedProcessAnswer Get(IsBackupFinished request)
        {
            try
            {
                var response = new FinishedProcessAnswer();
                // The Key can be the zip name returned by Post(PerformBackup). This handler's
                // error message names IsRestoreFinished.
                bool isFinished = IsBackupProcessFinishedCallback(request.Key);
                response.FinishedProcess = isFinished;
                return response;
            }
            catch (Exception ex)
            {
                string str = "Error in IsRestoreFinished";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public object Get(BackupDownload request)
        {
            try
            {
                // Only the file-name part of the request is kept, so a value like "..\other\x.zip"
                // resolves to x.zip inside the backup location.
                var fileNameWithoutPath = Path.GetFileName(request.FileName);
                var sFilePath = Path.Combine(AppConfig.Instance.SystemRestrictedConfig.backupLocation, fileNameWithoutPath);

                var fileInfo = new FileInfo(sFilePath);

                // The file is handed to ServiceStack's HttpResult to send back. Constructing
                // FileInfo does not itself check that the file exists.
                var httpResult = new HttpResult(fileInfo, true);

                return httpResult;
            }
            catch (Exception ex)
            {
                string str = "Error in IsRestoreFinished";
                log.WarnException(str, ex);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
            }
        }

        public BackupUploadAnswer Post(BackupUpload request)
        {
            var uploadResponse = new BackupUploadAnswer();

            // Accepts exactly one non-empty file whose name the delegate approves. Anything else,
            // including zero or several files, goes to the else branch. This delegate is called
            // outside the try block.
            if (RequestContext.Files.Count() == 1 && RequestContext.Files[0].ContentLength > 0 && IsBackupUploadFileNameValidCallback(RequestContext.Files[0].FileName))
            {
                var uploadedFile = RequestContext.Files[0];
                try
                {
                    var dirPath = AppConfig.Instance.SystemRestrictedConfig.backupLocation;
                    // The backup folder is created on the first upload if it is missing.
                    if (!Directory.Exists(dirPath))
                    {
                        Directory.CreateDirectory(dirPath);
                        log.Info("Directory '{0}' had created successfully at {1}.", dirPath, Directory.GetCreationTime(dirPath));
                    }

                    var fileNameWithoutPath = Path.GetFileName(uploadedFile.FileName);
                    var filePath = Path.Combine(dirPath, fileNameWithoutPath);
                    // An existing backup is never overwritten. This HttpError is raised inside the
                    // try, so the catch rewraps it and the caller gets a 404 with the "Upload file
                    // error" message.
                    if (File.Exists(filePath))
                    {
                        var err = string.Format("Uploaded file '{0}' already exists", fileNameWithoutPath);
                        log.Warn(err);
                        throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(err));
                    }
                    using (FileStream fileStream = File.Create(filePath))
                    {
                        // Rewinds the stream to the start before copying, so the whole upload is
                        // written wherever the stream was left.
                        uploadedFile.InputStream.Position = 0;
                        uploadedFile.InputStream.CopyTo(fileStream);
                    }

                    uploadResponse.Success = true;
                    return uploadResponse;
                }
                catch (Exception ex)
                {
                    log.WarnException("Upload file error", ex);
                    throw new HttpError(HttpStatusCode.NotFound, new ArgumentException("Upload file error", ex));
                }
            }
            else
            {
                // The error text lists the two accepted name endings, built from the same
                // constants used for backup names.
                string manualExt = IVR_BACKUP_MANUAL + ZIP_FILE_EXTENSION;
                string autoExt = IVR_BACKUP_AUTO + ZIP_FILE_EXTENSION;

                var err = string.Format("Upload file error, check file name ends with '{0}' or '{1}'", manualExt, autoExt);
                log.Warn(err);
                throw new HttpError(HttpStatusCode.NotFound, new ArgumentException(err));
            }
        }

        /// <summary>
        /// Starts a restore only if the perform delegate is set, the delegate reports no restore
        /// running, and this class's own flag is clear. It then restarts the hosting service on a
        /// background task.
        /// </summary>
        public void Post(PerformRestore request)
        {
            log.Debug("PerformRestore started");
            if (PerformRestoreCallback != null)
            {
                // A restore that the delegate reports as running gives a 400. This call sits
                // outside the try block.
                if (!RestoreRunningCallback())
                {
                    try
                    {
                        // An unlocked check followed by a recheck under Sync means two requests
                        // racing past the first check still start only one restore. If
                        // RestoreRunning is already set, the method returns without error and
                        // without doing anything.
                        if (!RestoreRunning)
                        {
                            lock (Sync)
                            {
                                // double check after lock
                                if (!RestoreRunning)
                                {
                                    RestoreRunning = true;
                                    string serviceName;
                                    try
                                    {
                                        // Runs synchronously while the lock is held. An exception
                                        // here or from the name lookup clears the flag and is
                                        // rethrown, reaching the outer catch as a 400.
                                        PerformRestoreCallback(request.FileToRestore);

                                        serviceName = GetServiceNameCallback();
                                    }
                                    catch
                                    {
                                        // let you retry....
                                        RestoreRunning = false;
                                        throw;
                                    }

                                    // The name is embedded in a cmd /c line. A name containing
                                    // quotes or cmd operators such as & | < > ^ % is refused, and
                                    // the flag is cleared instead of running the restart.
                                    if (!string.IsNullOrEmpty(serviceName) &&
                                        serviceName.IndexOfAny(new[] { '"', '&', '|', '<', '>', '^', '%' }) < 0)
                                    {
                                        log.Debug("ivr trys to restart itself....");
                                        // The restart runs on a background task, so this request
                                        // returns while the task is still sleeping.
                                        Task.Factory.StartNew(() =>
                                        {
                                            var waitTimeSec = 4;
                                            log.Debug("sleep '{0}' seconds", waitTimeSec);
                                            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(waitTimeSec));
                                            System.Diagnostics.Process itemProc = new System.Diagnostics.Process();
                                            itemProc.StartInfo.FileName = "cmd";
                                            // For a service named Svc, this runs net stop "Svc" &
                                            // net start "Svc". The & makes cmd run the start after
                                            // the stop finishes, whatever the stop's result.
                                            var cmd = "/c net stop \"" + serviceName + "\" & net start \"" + serviceName + "\"";
                                            itemProc.StartInfo.Arguments = cmd;
                                            log.Debug("Run command: '{0}'", cmd);
                                            itemProc.Start();
                                        }).ContinueWith(t =>
                                        {
                                            // Only a failure up to launching cmd faults the task
                                            // and clears the flag. The exit status of net stop and
                                            // net start is not awaited, so "success" here means
                                            // only that the command was started.
                                            if (t.Exception != null)
                                            {
                                                log.ErrorException("error in ivr restart process", t.Exception);
                                                // let you retry....
                                                RestoreRunning = false;
                                            }
                                            else
                                            {
                                                log.Debug("Ivr restarted successfully");
                                            }
                                        });
                                    }
                                    else
                                    {
                                        log.Warn("service name is null or empty");
                                        // let you retry....
                                        RestoreRunning = false;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures from the restore delegate or the name lookup arrive here, after
                        // the flag has been cleared, and become a 400.
                        string str = "Error in PerformRestore";
                        log.WarnException(str, ex);
                        throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(str, ex));
                    }
                }
                else
                {
                    var mess = "Restore is running, can't run more than 1 restore concurrently";
                    log.Warn(mess);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(mess));
                }
            }
            else
            {
                var mess = "PerformRestoreCallback is null";
                log.Warn(mess);
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(mess));
            }
        }

        /// <summary>
        /// Starts a manual backup in the background and returns its target file name at once.
        /// </summary>
        public KeyAnswer Post(PerformBackup request)
        {
            if (PerformBackupCallback != null)
            {
                // This check sits outside any try block, so an exception from the delegate is not
                // turned into an HttpError here.
                if (!BackupRunningCallback())
                {
                    // Local time fixes the name: yyyy-MM-dd_HH-mm-ss followed by
                    // "_IvrBackup_Manual.zip". Two requests in the same second get the same name.
                    var runnindDateTimeStr = DateTime.Now.ToString(DATE_TIME_FORMAT);
                    string zipFileNameFinal = runnindDateTimeStr + IVR_BACKUP_MANUAL + ZIP_FILE_EXTENSION;
                    // Errors from the backup delegate are only logged on the background task and
                    // never reach this response.
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            PerformBackupCallback(zipFileNameFinal);
                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Error in PerformBackup", ex);
                        }
                    });

                    // Returned before the backup finishes. The name serves as the key for later
                    // status checks.
                    return new KeyAnswer { Key = zipFileNameFinal };
                }
                else
                {
                    var mess = "Backup is running, can't run more than 1 backup concurrently";
                    log.Warn(mess);
                    throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException(mess));
                }
            }
            else
            {
                // A null PerformBackupCallback is reported with this hint about the backup
                // configuration values.
                log.Warn("Can't do backup due to configuration values. check that 'numOfBackupsSave' is bigger than 0, and 'enableBackup' is true");
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("Can't do backup due to configuration values. check that 'numOfBackupsSave' is bigger than 0, and 'enableBackup' is true"));
            }
        }
    }
}
