/*
 * Creates timed and on-demand zip backups of a SQLite database together with the prompt,
 * music-on-hold, Config and Scripts folders, and restores them in two phases. PerformBackup copies
 * the live database into a temporary folder with the SQLite online backup API. ZipBackupData then
 * archives that copy and the other folders under ".IvrRestore" entry names and prunes old
 * archives. PerformRestore only extracts an archive into ".IvrRestore" folders beside the live
 * ones, and RecoverAfterRestore, run from Start, later swaps them in by renaming. BackupsService
 * reaches these methods through delegates that Start registers, and two static running flags keep
 * a backup and a restore from overlapping.
 */
#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Ionic.Zip;
using Ionic.Zlib;
using Ivr.Common;
using Ivr.Common.Config;
using Ivr.Common.Logging;
using Ivr.ServiceInterface;
using Ivr.ServiceModel;
using Ivr.ServiceModel.Operations;
using NLog;
using ServiceStack.Text;
using Timer = System.Timers.Timer;

#endregion

namespace Ivr.DbServices
{
    /// <summary>
    /// Every folder name used here is relative to the process current directory, which is also
    /// where restores extract and where leftover temp and restore folders are searched, so all of
    /// it assumes the current directory is the application folder.
    /// </summary>
    public class BackupHandler
    {
        #region Members

        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Process-wide flags, 0 when idle and 1 while a backup runs (the next field does the same
        /// for a restore). They are switched with Interlocked so only one thread wins, and each
        /// operation checks the other flag before it starts.
        /// </summary>
        public static int IsBackupRunning = 0;
        public static int IsRestoreRunning = 0;

        /// <summary>
        /// Compared case-insensitively against Context._providerName; backup and restore both
        /// refuse any other provider with InvalidOperationException.
        /// </summary>
        public const string SQLITE_PROVIDER = "system.data.sqlite";

        /// <summary>
        /// Fires once per scheduled backup time. Stop sets it to null, and the elapsed handler and
        /// CleanTimer check for that.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// Lock object guarding _timer and _dirsToBackup, which the thread-pool timer callback and
        /// the service calls can touch at the same time.
        /// </summary>
        private object _sync;
        /// <summary>
        /// Maps a restore zip file name to true once its extraction completed, and to false while
        /// it runs or after it failed.
        /// </summary>
        private Dictionary<string, bool> _restoreProcessDic;
        /// <summary>
        /// Relative names of the folders that exist and go into a backup. It is null until Start or
        /// PerformBackup fills it, and PerformRestore and RecoverAfterRestore read it.
        /// </summary>
        private HashSet<string> _dirsToBackup;
        private string _serviceName;
        #endregion

        /// <summary>
        /// Returns the live dictionary itself rather than a copy, so callers see later status
        /// changes.
        /// </summary>
        public Dictionary<string, bool> RestoreProcessDic
        {
            get { return _restoreProcessDic; }
        }

        #region Implementation

        /// <summary>
        /// Only wires the elapsed handler; nothing is scheduled until Start sets an interval and
        /// starts the timer.
        /// </summary>
        public BackupHandler(
            string serviceName
            )
        {
            _serviceName = serviceName;
            _timer = new Timer();
            _sync = new object();
            _restoreProcessDic = new Dictionary<string, bool>();
            HookEvents();
        }

        /// <summary>
        /// The backup folder and the service callbacks are set up first. The folder set must be
        /// filled before RecoverAfterRestore renames those folders. If recovery throws anything
        /// other than its continue exception, the method exits and the timer is never started.
        /// </summary>
        public void Start()
        {
            log.Info("Started Backup Handler");
            CreateBackupDirIfNotExist();

            InitBackupServiceCallbacks();
            double nextInterval = 0;
            lock (_sync)
            {
                _dirsToBackup = InitDirsToBackupSet();
            }
          
            //recover from last restore if needed.
            RecoverAfterRestore();

            ///MUST HAPPEN AFTER RECOVERY(BEFORE need to restart the service on the server manually (the recovery can just fail).
            Ivr.Common.Config.AppConfig.Instance.Refresh();

            // Computed after the refresh, so the backupHours of a just-restored Config folder
            // decides the first tick. A parse error here throws and leaves the timer stopped.
            nextInterval = GetNextInterval();
            lock (_sync)
            {
                _timer.Interval = nextInterval;
                _timer.Start();
            }
        }

        /// <summary>
        /// Runs RestartTimer on a thread-pool task and mirrors its outcome into the returned task
        /// through a TaskCompletionSource, so a scheduling error surfaces as a faulted task instead
        /// of on the caller's thread. This is the delegate handed to BackupsService as
        /// RestartBackupTimerCallback.
        /// </summary>
        public System.Threading.Tasks.Task RestartTimerAsync()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            Task.Factory.StartNew(() =>
            {
                try
                {
                    this.RestartTimer();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    log.Error("Error in RestartTimerAsync", ex);
                    tcs.TrySetException(ex);
                }
            });
            return tcs.Task;
        }

        /// <summary>
        /// Recomputes the delay from the current backupHours setting, so a changed schedule takes
        /// effect without waiting for the old tick. The interval is computed outside the lock, then
        /// applied inside it with stop, set and start.
        /// </summary>
        private void RestartTimer()
        {
            try
            {
                double nextInterval = GetNextInterval();
                lock (_sync)
                {
                    _timer.Stop();
                    _timer.Interval = nextInterval;
                    _timer.Start();
                }
            }
            catch (Exception ex)
            {
                log.Error("error in RestartTimer", ex);
                throw;
            }
        }

        /// <summary>
        /// must stop the timer here, 
        /// so not to have conflict with DB actions when the appConfig module is releasing resources
        /// </summary>
        public void Stop()
        {
            log.Debug("Stopping backup process");
            CleanTimer();
        }

        public string GetServiceName()
        {
            return this._serviceName;
        }

        /// <summary>
        /// Swaps in folders extracted by an earlier PerformRestore, provided the database folder's
        /// ".IvrRestore" copy exists and was written within the last 60 minutes. The current
        /// folders are first zipped into History. Then every ".IvrRestore" folder gets
        /// "TempIvrFolder" appended, the live folders get that suffix too, and finally the restored
        /// folders drop their whole suffix and take the live names. For example, Data.IvrRestore
        /// becomes Data.IvrRestoreTempIvrFolder, live Data becomes DataTempIvrFolder, and the first
        /// is then renamed to Data.
        /// </summary>
        public void RecoverAfterRestore()
        {
            try
            {
                log.Debug("start RecoverAfterRestore");
                string dataDir = null;
                // The presence of "<database folder>.IvrRestore" is the only signal that a restore
                // is pending. Other ".IvrRestore" folders without it are not swapped, only deleted
                // by the finally block.
                if (IsDataRestoreDirExists(out dataDir))
                {
                    //first we need to clean temp dirs if such exist
                    try
                    {
                        // Leftover "TempIvrFolder" folders would block the later renames to that
                        // suffix, because Directory.Move fails on an existing target, so they are
                        // removed first.
                        CleanTempOrRestoreDirs(isTemp: true);
                    }
                    catch (Exception ex)
                    {
                        string strEx = "error in CleanTempDirs";
                        log.WarnException(strEx, ex);
                        throw new RecoveryFailedButContinueException(strEx, ex);
                    }

                    // Older than 60 minutes by last write time counts as expired. In that case no
                    // rename happens, and the finally block discards the restore data.
                    if (!IsRestoreExpired(dataDir))
                    {
                        log.Info("Starting recovery restore process");

                        HashSet<string> dirsToRecover = new HashSet<string>();
                        //first lets save the current data and other dirs to H history directory in case we need to roll back to these folders
                        const string History = "History";
                        try
                        {

                            // The relative History folder keeps a timestamp-named zip of the data
                            // about to be replaced. After the swap this archive is the only copy
                            // of the old folders, since the finally block deletes them.
                            if (!Directory.Exists(History))
                            {
                                Directory.CreateDirectory(History);
                            }
                            // The database folder joins the recovered set, so it is archived and
                            // swapped along with the backup folders.
                            dirsToRecover.Add(dataDir);
                            foreach (string orig in this._dirsToBackup)
                            {
                                dirsToRecover.Add(orig);
                            }
                            // The name is the local time in pattern yyyy-MM-dd_HH-mm-ss followed
                            // directly by "History.zip", with no separator.
                            string rollbackFileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "History.zip";
                            this.ZipFilesAndDirs(null, dirsToRecover, rollbackFileName, destBackupDir: History);
                        }
                        catch (Exception ex)
                        {
                            // A failed history zip is only logged, and the swap goes ahead without
                            // a rollback archive.
                            log.WarnException("error in ZipFilesAndDirs", ex);
                            log.Debug("try to continue recover process...");
                        }

                        //continue with restore..
                        try
                        {
                            // Only direct subfolders of the current directory whose full path ends
                            // with ".IvrRestore" are renamed.
                            string[] dirsTobeDeleted = Directory.GetDirectories(Environment.CurrentDirectory).Where(x => x.EndsWith(".IvrRestore")).ToArray();
                            //rename .IvrRestore dirs to .IvrRestoreTempIvrFolder
                            foreach (string dirToDelete in dirsTobeDeleted)
                            {
                                if (Directory.Exists(dirToDelete))
                                {
                                    Directory.Move(dirToDelete, dirToDelete + "TempIvrFolder");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            string strEx = string.Format("error in rename restore dir");
                            log.Warn(strEx, ex);
                            throw new RecoveryFailedButContinueException(strEx, ex);
                        }

                        //rename orig folders (for example Prompts, Config, Scripts, .sdb, Mohs) to the same name + TempIvrFolder 
                        // so new folders can be renamed
                        List<RollbackData> rollbackDataList = new List<RollbackData>();
                        try
                        {
                            string newName = "";
                            foreach (string dirName in dirsToRecover)
                            {
                                newName = dirName + "TempIvrFolder";
                                // Directory.Move throws if the target already exists, which is why
                                // old TempIvrFolder folders were cleaned above.
                                Directory.Move(dirName, newName);
                                RollbackData rollbackData = new RollbackData()
                                {
                                    OrigName = dirName,
                                    NewName = newName
                                };
                                rollbackDataList.Add(rollbackData);
                            }
                        }
                        catch (Exception ex)
                        {
                            string strEx = "Error while trying to rename original folders";
                            log.WarnException(strEx, ex);

                            //so the current running process will be also working after it has been restarted.
                            Roollbak(rollbackDataList);

                            // Reached only when Roollbak succeeded. If Roollbak throws, its plain
                            // exception replaces this one, reaches the general catch below and
                            // propagates out of Start.
                            throw new RecoveryFailedButContinueException(strEx, ex);
                        }

                        //rename folders => remove TempIvrFolder postfix from name.
                        List<string> foldersToDelete = new List<string>();
                        try
                        {
                            // Matches the two-stage suffix given in the first rename step. Replace
                            // strips it, so "Data.IvrRestoreTempIvrFolder" becomes "Data", the
                            // name the live folder left a moment earlier.
                            string[] dirsToRename = Directory.GetDirectories(Environment.CurrentDirectory).Where(x => x.EndsWith(".IvrRestoreTempIvrFolder")).ToArray();
                            foreach (string dirToRename in dirsToRename)
                            {
                                string newName = dirToRename.Replace(".IvrRestoreTempIvrFolder", string.Empty);
                                if (Directory.Exists(dirToRename))
                                {
                                    Directory.Move(dirToRename, newName);
                                    // Tracks the folders that now hold restored data, so a failure
                                    // can delete them before the live folders are moved back.
                                    foldersToDelete.Add(newName);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Restored folders occupying the live names must be deleted before
                            // Roollbak can move the originals back onto those names.
                            DeleteFolders(foldersToDelete);
                            Roollbak(rollbackDataList);

                            string strEx = "error in rename restore folders to orig name";
                            log.WarnException(strEx, ex);

                            throw new RecoveryFailedButContinueException(strEx, ex);
                        }
                      
                        // These static flags on BackupsService report the outcome. PerformRestore
                        // resets IsRecoveryFinished to false when a new restore starts.
                        BackupsService.IsRecoveryFinished = true;
                        BackupsService.IsRecoverySuccess = true;
                        log.Info("Recovery after restore process ended successfully");
                    }
                    else
                    {
                        log.Info("recovery has expired, so all restore data will be deleted and no recovery performed");
                    }
                }
                else
                {
                    log.Debug("restore dir doesn't exist so no need to retore.");
                }
            }
            catch (RecoveryFailedButContinueException recoveryEx)
            {
                // Any step that threw this exception type ends recovery as finished but failed.
                // Start then continues with the old or partly rolled-back folders.
                BackupsService.IsRecoveryFinished = true;
                BackupsService.IsRecoverySuccess = false;
                log.WarnException("Recovry finished with errors", recoveryEx);
            }
            catch (Exception ex)
            {
                // Other errors, such as failures parsing the connection string or reading the
                // restore folder time, are logged as fatal and rethrown, so Start stops before the
                // timer is started.
                string strEx = string.Format("error in RecoverAfterRestore");
                log.FatalException(strEx, ex);
                throw ex;
            }
            finally
            {
                //always clean temp and restore dirs even if  there was an error.
                try
                {
                    log.Debug("Start cleaning temp and restore dirs");
                    // The temp pass deletes the replaced live folders and any
                    // ".IvrRestoreTempIvrFolder" leftovers, since both end with "TempIvrFolder".
                    // The second pass deletes unused ".IvrRestore" folders. Errors on single
                    // folders are only logged.
                    CleanTempOrRestoreDirs(true);
                    CleanTempOrRestoreDirs(false);
                    log.Debug("Successfully cleaned temp and restore dirs");
                }
                catch (Exception ex)
                {
                    string errorMsg = string.Format("error in CleanDirs", ex);
                    log.WarnException(errorMsg, ex);
                }
            }
        }

        /// <summary>
        /// Returns false for an unknown name as well as for a running or failed restore, because
        /// TryGetValue leaves the default false in place.
        /// </summary>
        public bool IsRestoreProcessFinished(string key)
        {
            bool isFinished = false;
            this._restoreProcessDic.TryGetValue(key, out isFinished);
            return isFinished;
        }

        /// <summary>
        /// A backup counts as finished once a file with exactly this name, ignoring case, exists in
        /// the backup folder. ZipBackupData writes under a ".tempIvrFile" name and renames only at
        /// the end, so a partly written archive never matches. A failed backup never produces the
        /// file, so the answer stays false.
        /// </summary>
        public bool IsBackupProcessFinished(string key)
        {
            try
            {
                string[] Files = Directory.GetFiles(AppConfig.Instance.SystemRestrictedConfig.backupLocation);
                List<string> list = new List<string>(Files.Length);

                foreach (var filepath in Files)
                {
                    if (Path.GetFileName(filepath).Equals(key, StringComparison.OrdinalIgnoreCase))
                        return true;

                }
                return false;
            }
            catch (Exception ex)
            {
                log.WarnException("Error in IsBackupProcessFinished", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reads the static flag without locking, so it reports a backup started by any instance.
        /// </summary>
        public bool IsBackupInProgress()
        {
            if (IsBackupRunning == 0)
                return false;

            return true;
        }

        public bool IsRestoreInProgress()
        {
            if (IsRestoreRunning == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Extracts an archive from the backup folder into the current directory, where its entries
        /// land as "&lt;folder&gt;.IvrRestore" folders beside the live ones. The live data is
        /// replaced only by RecoverAfterRestore on the next Start within 60 minutes. Throws
        /// InvalidOperationException if a backup or another restore is running or the provider is
        /// not SQLite, and rethrows extraction errors after marking the name as failed.
        /// </summary>
        public void PerformRestore(string zipFileName)
        {
            // Cleared up front, so callers polling BackupsService see recovery as pending even
            // when this restore is rejected below.
            BackupsService.IsRecoveryFinished = false;
            //first check if backup is not running now as you cant have both restore & backup in the same time.
            if (IsBackupRunning == 0)
            {
                //Ensure 1 thread gets here at a time.
                if (Interlocked.CompareExchange(ref BackupHandler.IsRestoreRunning, 1, 0) == 0)
                {
                    try
                    {
                        if (Context._providerName.Equals(SQLITE_PROVIDER, StringComparison.OrdinalIgnoreCase))
                        {
                            string zipFilePath = System.IO.Path.Combine(AppConfig.Instance.SystemRestrictedConfig.backupLocation, zipFileName);

                            log.Info("starting restore process");
                            // Marks the name as in progress; IsRestoreProcessFinished reports
                            // false until extraction completes.
                            if (this._restoreProcessDic.ContainsKey(zipFileName))
                            {
                                this._restoreProcessDic[zipFileName] = false;
                            }
                            else
                            {
                                _restoreProcessDic.Add(zipFileName, false);
                            }

                            //if there are .IvrRestore ,or .IvrRestoreTempIvrFolder dir delete it if exist - in this time no backup is running so
                            //there cant be conflict with backup
                            List<string> previousRestoreDirs = new List<string>();
                            // Folders left by an earlier unfinished restore are removed first, so
                            // extraction starts without stale files mixed in. A missing folder
                            // only logs at debug level.
                            foreach (string orig in this._dirsToBackup)
                            {
                                previousRestoreDirs.Add(orig + ".IvrRestore");
                            }
                            // The database folder comes from the connection string. For example,
                            // "Data Source=./Data/ivr.sdb" gives "Data", and so "Data.IvrRestore".
                            string dataDir = this.GetDbDirAndFileName().DbDirName + ".IvrRestore";
                            previousRestoreDirs.Add(dataDir);
                            DeletePreviousRestoreDirs(previousRestoreDirs);

                            using (ZipFile zip = ZipFile.Read(zipFilePath))
                            {
                                string extractDir = Environment.CurrentDirectory;
                                // Every entry is checked before anything is extracted. An archive
                                // with even one entry that resolves outside the current directory
                                // is therefore rejected without writing any file.
                                foreach (ZipEntry ze in zip)
                                {
                                    if (!IsEntryInsideDir(extractDir, ze.FileName))
                                    {
                                        string errorString = string.Format("Restore failed, entry '{0}' points outside of '{1}'", ze.FileName, extractDir);
                                        log.Warn(errorString);
                                        throw new InvalidDataException(errorString);
                                    }
                                }
                                foreach (ZipEntry ze in zip)
                                {
                                    ze.Extract(extractDir);
                                }
                            }
                            this._restoreProcessDic[zipFileName] = true;
                            log.Info("restore process ended successfully");
                        }
                        else
                        {
                            string errorString = string.Format("Restore supported only with Sqlite Db, current '{0}' not supported", Context._providerName);
                            log.Warn(errorString);
                            throw new InvalidOperationException(errorString);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorException("restore process failed", ex);
                        // The dictionary entry is forced to false whether the failure came before
                        // or after the entry was added.
                        if (!this._restoreProcessDic.ContainsKey(zipFileName))
                        {
                            this._restoreProcessDic.Add(zipFileName, false);
                        }
                        else
                        {
                            this._restoreProcessDic[zipFileName] = false;
                        }
                        throw ex;
                    }
                    finally
                    {
                        // Released in finally, so a failed restore does not block later backups or
                        // restores.
                        Interlocked.Exchange(ref BackupHandler.IsRestoreRunning, 0);
                    }
                }
                else
                {
                    string errorString = "Restore is running, can't run more than 1 restore concurrently";
                    log.Warn(errorString);
                    throw new InvalidOperationException(errorString);
                }
            }
            else
            {
                //backup is running so we cant run restore
                string errorString = "Backup is running, can't run restore and backup concurrently";
                log.Warn(errorString);
                throw new InvalidOperationException(errorString);
            }
        }

        /// <summary>
        /// Snapshots the SQLite database with the online backup API into "&lt;db
        /// folder&gt;TempIvrFolder", then zips that snapshot and the other backup folders into
        /// zipFileName in the configured backup folder. Rejections (restore running, backup
        /// running, non-SQLite provider) throw InvalidOperationException. Failures during the
        /// backup itself are only logged, so callers learn of them only because the archive never
        /// appears.
        /// </summary>
        public void PerformBackup(string zipFileName)
        {
            //first check if restore is not running as you cant have both restore & backup in the same time.
            if (IsRestoreRunning == 0)
            {
                //Ensure 1 thread gets here at a time.
                if (Interlocked.CompareExchange(ref BackupHandler.IsBackupRunning, 1, 0) == 0)
                {
                    if (Context._providerName.Equals(SQLITE_PROVIDER, StringComparison.OrdinalIgnoreCase))
                    {
                        //NOTE!!!!!! the order of the code is important !!!!!NOTE
                        SQLiteConnection sqliteDbConnection = null;
                        SQLiteConnection destinationSqliteConnection = null;
                        string dbTempMainDir = null;
                        HashSet<string> hashOfDirToBackup = new HashSet<string>();
                        try
                        {
                            //need to cteate backupDir to be sure it exist
                            CreateBackupDirIfNotExist();
                            // The folder set is rebuilt on every backup, so folders created since
                            // Start are included.
                            lock (_sync)
                            {
                                _dirsToBackup = InitDirsToBackupSet();
                            }
                            DbDirAndFileName dirAndFile = GetDbDirAndFileName();
                            //same in for the temp db main dir
                            dbTempMainDir = Path.Combine(".", dirAndFile.DbDirName + "TempIvrFolder");
                            string dstDestinationDb = System.IO.Path.Combine(dbTempMainDir, dirAndFile.DbFileName);

                            foreach (string dirToBckup in this._dirsToBackup)
                            {
                                hashOfDirToBackup.Add(Path.Combine(".", dirToBckup));
                            }
                            // The copy and its folder get this constant timestamp, so the database
                            // entries in the archive carry the same times on every run. An
                            // unchanged database can then zip to identical bytes for the duplicate
                            // check in ZipBackupData.
                            var fixedDateTime = new DateTime(2000, 1, 1);
                            //firstly copy the original db to a temp db(so while we zip it no one changes it).
                            log.Info("Starting backup process");

                            try
                            {
                                // Removes a folder left by an interrupted earlier backup. The
                                // usual missing-folder error is only logged at debug level.
                                ForceDeleteDirectory(dbTempMainDir);
                            }
                            catch (Exception ex)
                            {
                                log.Debug(ex.Message);
                            }
                            // Created fresh, so that opening the destination connection creates
                            // the database file inside an empty folder.
                            Directory.CreateDirectory(dbTempMainDir);
                            sqliteDbConnection = new SQLiteConnection(Context._connectionString);
                            destinationSqliteConnection =
                                new SQLiteConnection("Data Source=" + dstDestinationDb);
                            sqliteDbConnection.Open();
                            destinationSqliteConnection.Open();
                            // Copies every page of the "main" database in a single step (-1 pages,
                            // no progress callback, no retry delay) into the new file. This gives
                            // a consistent snapshot while the live database stays in use.
                            sqliteDbConnection.BackupDatabase(destinationSqliteConnection, "main", "main", -1,
                                null, 0);

                            File.SetLastAccessTime(dstDestinationDb, fixedDateTime);
                            File.SetLastWriteTime(dstDestinationDb, fixedDateTime);
                            File.SetCreationTime(dstDestinationDb, fixedDateTime);
                            Directory.SetCreationTime(dbTempMainDir, fixedDateTime);
                            Directory.SetLastAccessTime(dbTempMainDir, fixedDateTime);
                            Directory.SetLastWriteTime(dbTempMainDir, fixedDateTime);

                            // No loose files are passed. Only the backup folders and the snapshot
                            // folder go into the archive.
                            ZipBackupData(null, hashOfDirToBackup, dbTempMainDir, zipFileName, AppConfig.Instance.SystemRestrictedConfig.backupLocation);

                            log.Info("Backup process ended successfully");
                        }
                        catch (Exception ex)
                        {
                            // Logged and not rethrown, so the elapsed handler and service callers
                            // see a normal return.
                            log.ErrorException("Backup process failed", ex);
                        }
                        finally
                        {
                            // The running flag is cleared first, then both connections are closed,
                            // then the snapshot folder is deleted whether or not the zip was
                            // written.
                            Interlocked.Exchange(ref BackupHandler.IsBackupRunning, 0);
                            if (sqliteDbConnection != null)
                            {
                                sqliteDbConnection.Close();
                                sqliteDbConnection.Dispose();
                            }
                            if (destinationSqliteConnection != null)
                            {
                                destinationSqliteConnection.Close();
                                destinationSqliteConnection.Dispose();
                            }
                            try
                            {
                                ForceDeleteDirectory(dbTempMainDir);
                            }
                            catch (Exception ex)
                            {
                                log.Debug(ex.Message);
                            }
                        }
                    }
                    else
                    {
                        string errorString = string.Format("Backup supported only with Sqlite Db, current '{0}' not supported", Context._providerName);
                        log.Warn(errorString);
                        throw new InvalidOperationException(errorString);
                    }
                }
                else
                {
                    string errorString = "Backup is running, can't run more than 1 backup concurrently";
                    log.Warn(errorString);
                    throw new InvalidOperationException(errorString);
                }
            }
            else
            {
                //restore is running so we cant run backup
                string errorString = "Restore is running, can't run backup and restore concurrently";
                log.Warn(errorString);
                throw new InvalidOperationException(errorString);
            }

        }

        /// <summary>
        /// Zips files under their own paths and existing directories under their own names into
        /// destBackupDir. Missing directories are skipped, but a missing file fails the call. Any
        /// error is wrapped in ArgumentException. RecoverAfterRestore uses this for the History
        /// archive.
        /// </summary>
        public void ZipFilesAndDirs(IEnumerable<string> files, IEnumerable<string> directories, string zipFileName, string destBackupDir)
        {
            try
            {
                string newFile = System.IO.Path.Combine(destBackupDir, zipFileName);
                using (ZipFile zip = new ZipFile())
                {
                    //NOTE!!!!! this causes a problem on Linux when unziping wit 7zip
                    zip.CompressionLevel = CompressionLevel.Level1;// much faster and we want speed.
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (File.Exists(file))
                            {
                                zip.AddFile(file);
                            }
                            else
                            {
                                string strEx = string.Format("ZipFilesAndDirs failed, file '{0}' doesn't exist", file);
                                log.Warn(strEx);
                                throw new ArgumentException(strEx);
                            }
                        }
                    }
                    if (directories != null)
                    {
                        foreach (string directory in directories)
                        {
                            if (Directory.Exists(directory))
                            {
                                // Entries keep the directory's relative name, so extracting the
                                // archive in the application folder would recreate the directory
                                // in place.
                                zip.AddDirectory(directory, directory);
                            }
                        }
                    }
                    log.Debug("started zip");
                    zip.Save(newFile);
                    log.Debug("finished zip");
                }
            }
            catch (Exception ex)
            {
                string strEx = "ZipFilesAndDirs failed";
                log.ErrorException(strEx, ex);
                throw new ArgumentException(strEx, ex);
            }
        }

        /// <summary>
        /// zips the given files and folders together with the temp db folder into one backup file
        /// </summary>
        /// <param name="files"></param>
        /// <param name="directories"></param>
        /// <param name="dbDirectory"></param>
        /// <param name="zipFileName"></param>
        /// <param name="destBackupDir"></param>
        public void ZipBackupData(IEnumerable<string> files, IEnumerable<string> directories, string dbDirectory, string zipFileName, string destBackupDir)
        {
            try
            {
                // The newest file must be recorded before saving, because afterwards the new
                // archive is the newest. The count only decides whether a previous file exists to
                // compare against.
                int numOfFilesInDir = GetNumFilesInDir(destBackupDir);
                // numOfBackupsSave caps how many files remain in the backup folder, and every file
                // there is counted, not only backup zips.
                int maxBackups = AppConfig.Instance.SystemConfig.numOfBackupsSave;
                // Writing under "<name>.tempIvrFile" and renaming after Save means the final name
                // appears only for a complete archive, which IsBackupProcessFinished relies on.
                string tempZipBackupFileName = zipFileName + ".tempIvrFile";
                string tempZipBackupFilePath = System.IO.Path.Combine(destBackupDir, tempZipBackupFileName);
                string duplicatedFilename = null;

                if (numOfFilesInDir > 0)
                {
                    //if there are any files in this dir check if equals to latest backup
                    //WARNING!!! this must be called before the backup is performed.
                    duplicatedFilename = GetNewestBackupFile(destBackupDir);
                }
                using (ZipFile zip = new ZipFile())
                {
                    //NOTE!!!!! this causes a problem on Linux when unziping wit 7zip
                    zip.CompressionLevel = CompressionLevel.Level1;// much faster and we want speed.
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            if (File.Exists(file))
                            {
                                // Each source is stored under "<name>.IvrRestore", so a restore
                                // extracts beside the live data instead of over it.
                                zip.AddFile(file, file + ".IvrRestore");
                            }
                            else
                            {
                                string strEx = string.Format("backup failed, file '{0}' doesn't exist", file);
                                log.Warn(strEx);
                                throw new ArgumentException(strEx);
                            }
                        }
                    }
                    if (directories != null)
                    {
                        foreach (string directory in directories)
                        {
                            if (Directory.Exists(directory))
                            {
                                // Unlike ZipFilesAndDirs, a missing directory fails the backup
                                // here.
                                zip.AddDirectory(directory, directory + ".IvrRestore");
                            }
                            else
                            {
                                log.Warn(string.Format("backup failed, directory '{0}' doesn't exist", directory));
                                throw new ArgumentException(string.Format("backup failed, directory '{0}' doesn't exist", directory));
                            }
                        }
                    }
                    if (dbDirectory != null)
                    {
                        string dbMainDir = null;
                        if (Directory.Exists(dbDirectory))
                        {
                            // Strips the 13-character "TempIvrFolder" suffix:
                            // "./DataTempIvrFolder" is stored as "./Data.IvrRestore", the folder
                            // name RecoverAfterRestore looks for. The caller must therefore pass a
                            // name ending in that suffix.
                            int staticLength = "TempIvrFolder".Length;
                            int origDirLength = dbDirectory.Length - staticLength;
                            dbMainDir = dbDirectory.Substring(0, origDirLength);
                            zip.AddDirectory(dbDirectory, dbMainDir + ".IvrRestore");
                        }
                        else
                        {
                            log.Warn(string.Format("backup failed, directory '{0}' doesn't exist", dbDirectory));
                            throw new ArgumentException(string.Format("backup failed, directory '{0}' doesn't exist", dbDirectory));
                        }
                    }
                    log.Debug("started zip backup data");
                    zip.Save(tempZipBackupFilePath);
                    //remove .tempIvrFile 
                    string newFilePath = tempZipBackupFilePath.Substring(0, tempZipBackupFilePath.Length - ".tempIvrFile".Length);
                    File.Move(tempZipBackupFilePath, newFilePath);
                    log.Debug("finished zip backup data");
                }
                // Comparison and pruning run only when the folder held at least one file before
                // this backup.
                if (duplicatedFilename != null)
                {
                    //it means that previous data had been archived.
                    //a new zip file was created (but now we verify if its the same as the required one..if so delete again this is better for 
                    // clients than recieving error that restore failed before shuting down the server for the restore
                    //which the kids could activate at any moment.).
                    string backUpNewFile = GetNewestBackupFile(destBackupDir);
                    FilesHelper filesHelper = new FilesHelper();
                    FileInfo newBackupFile = filesHelper.GetFileInfo(backUpNewFile);
                    FileInfo oldBackUpFile = filesHelper.GetFileInfo(duplicatedFilename);
                    // When the new archive matches the previous one byte for byte, the older
                    // duplicate is deleted and the new one kept. The requested file name therefore
                    // exists for IsBackupProcessFinished.
                    if (FilesAreEqual(newBackupFile, oldBackUpFile))
                    {
                        log.Debug("Current backup file '{0}' is equal to previuos backup file '{1}' deleting the previuos", duplicatedFilename, backUpNewFile);
                        filesHelper.DeleteFile(duplicatedFilename);
                    }
                    numOfFilesInDir = GetNumFilesInDir(destBackupDir);
                    // Deletes the lexically smallest file until the count reaches the limit. For
                    // example, 12 files with numOfBackupsSave set to 10 deletes the two oldest.
                    for (int i = numOfFilesInDir; i > maxBackups; i--)
                    {
                        filesHelper.DeleteFile(GetOldestBackupFile(destBackupDir));
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException("Error in ArchiveToZip", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Case-sensitive suffix check on names supplied for upload; null or empty names are
        /// invalid.
        /// </summary>
        public bool IsValidBackupFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) == false)
            {
                if (fileName.EndsWith("_IvrBackup_Auto.zip") || fileName.EndsWith("_IvrBackup_Manual.zip"))
                    return true;

            }
            return false;
        }

        /// <summary>
        /// Returns the bare file names in the backup folder that end with either backup suffix,
        /// ignoring case, plus the folder's absolute path. Partial ".tempIvrFile" archives are
        /// excluded by their suffix.
        /// </summary>
        public GetBackupsAnswer GetAllBackups()
        {
            GetBackupsAnswer answer = new GetBackupsAnswer();
            try
            {
                string backupFolderPath = AppConfig.Instance.SystemRestrictedConfig.backupLocation;
                string[] fileEntries = Directory.GetFiles(backupFolderPath);
                List<string> list = new List<string>(fileEntries.Length);
                foreach (var filepath in fileEntries)
                {
                    if (filepath.EndsWith("_IvrBackup_Auto.zip", StringComparison.OrdinalIgnoreCase) || filepath.EndsWith("_IvrBackup_Manual.zip", StringComparison.OrdinalIgnoreCase))
                    {
                        string fileName = Path.GetFileName(filepath);
                        list.Add(fileName);
                    }
                }
                answer.Backups = list;
                answer.BackupFolderPath = Path.GetFullPath(backupFolderPath);
                return answer;
            }
            catch (Exception ex)
            {
                log.WarnException("Error in GetAllBackups", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Parses the database location from the first ";"-separated part of the SQLite connection
        /// string. That part is split on backslash and slash. The first piece, which holds the
        /// "Data Source=" key, is dropped, the last piece is the file name, and the middle pieces
        /// form the folder. Example: "Data Source=./Data/ivr.sdb" splits into "Data Source=.",
        /// "Data" and "ivr.sdb", giving folder "Data" and file "ivr.sdb". Fewer than three pieces
        /// throws, and an empty first part returns both names as null.
        /// </summary>
        public DbDirAndFileName GetDbDirAndFileName()
        {

            string[] connectionStrings = Context._connectionString.Split(';');
            string dbPath = null;
            string dirName = null;
            string fileName = null;
            DbDirAndFileName dbDirAndFileName = new DbDirAndFileName();
            if (connectionStrings.Length > 0)
            {
                //the db path is ALWAYS the first one(for SQlite).
                dbPath = connectionStrings[0];
            }
            else
            {
                throw new Exception("error in GetDbDirAndFileName");
            }
            if (string.IsNullOrEmpty(dbPath) == false)
            {
                //then we split by \ or / in order to get the dir and db name files
                string[] splittedBySlash = dbPath.Split('\\', '/');
                if (splittedBySlash.Length > 2)
                {
                    //skip index 0 since its data source
                    for (int i = 1; i < splittedBySlash.Length - 1; i++)
                    {
                        // Middle pieces are joined with Path.Combine, so "./db/sub/ivr.sdb" yields
                        // the folder db and sub joined with the platform separator.
                        if (string.IsNullOrEmpty(dirName))
                        {
                            dirName += splittedBySlash[i];
                        }
                        else
                        {
                            dirName = Path.Combine(dirName, splittedBySlash[i]);
                        }
                    }
                    fileName = splittedBySlash[splittedBySlash.Length - 1];
                }
                else
                {
                    throw new Exception("error in GetDbDirAndFileName");
                }
                dbDirAndFileName.DbDirName = dirName;
                dbDirAndFileName.DbFileName = fileName;
            }
            return dbDirAndFileName;
        }

        private void HookEvents()
        {
            this._timer.Elapsed += _timer_Elapsed;
        }

        /// <summary>
        /// Returns the milliseconds until the nearest of the comma-separated backupHours times.
        /// Each time is parsed as today, and one already past moves to tomorrow. Example at 10:00
        /// with "02:00, 14:30": 02:00 becomes tomorrow, 16 hours away, while 14:30 is 4.5 hours
        /// away, so 16,200,000 is returned. Any unparsable entry, including the single empty entry
        /// of an empty setting, is logged and rethrown.
        /// </summary>
        private double GetNextInterval()
        {
            DateTime now = DateTime.Now;
            string[] autoBackupHours = AppConfig.Instance.SystemConfig.backupHours.Split(',');
            double smallestInterval = -1;
            string scheduledBackupTime = string.Empty;
            foreach (string hour in autoBackupHours)
            {
                DateTime parsedDate;
                try
                {
                    parsedDate = DateTime.Parse(hour.Trim());
                    if (parsedDate < now)
                    {
                        //it means tomorrow
                        parsedDate += TimeSpan.FromHours(24);
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorException("error in parse time", ex);
                    throw ex;
                }

                TimeSpan tomorrow = parsedDate.Subtract(now);
                if (smallestInterval == -1 || tomorrow.TotalMilliseconds < smallestInterval)
                {
                    smallestInterval = tomorrow.TotalMilliseconds;
                    scheduledBackupTime = hour.Trim();
                }
            }
            log.Info("Next backup will be performed automatically at '{0}' o'clock", scheduledBackupTime);
            return smallestInterval;
        }

        /// <summary>
        /// Runs on a thread-pool thread. The timer is stopped first so no second tick fires during
        /// a long backup. The finally block reschedules from the current config whether the backup
        /// succeeded, was skipped because enableBackup is off, or threw. The null checks cover Stop
        /// having disposed the timer in the meantime.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            log.Debug("backup timer elapsed event raised");
            lock (_sync)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                }
            }
            try
            {
                if (AppConfig.Instance.SystemConfig.enableBackup)
                {
                    // Auto backups are named by local time in pattern yyyy-MM-dd_HH-mm-ss followed
                    // by "_IvrBackup_Auto.zip". These names sort chronologically for the newest
                    // and oldest lookups.
                    string backUpFileName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_IvrBackup_Auto.zip";
                    PerformBackup(backUpFileName);
                }
            }
            finally
            {
                lock (_sync)
                {
                    if (_timer != null)
                    {
                        _timer.Interval = GetNextInterval();
                        _timer.Start();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the handler and disposes the timer under the lock, then nulls the field so an
        /// elapsed handler already running will not restart it.
        /// </summary>
        private void CleanTimer()
        {
            log.Debug("Starting backup CleanTimer");
            lock (_sync)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Elapsed -= _timer_Elapsed;
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        /// <summary>
        /// Only folders present on disk are included. The Prompts and Mohs names come from config,
        /// Config and Scripts are fixed names, and all are relative to the current directory. The
        /// HashSet drops a name that config repeats.
        /// </summary>
        private HashSet<string> InitDirsToBackupSet()
        {
            HashSet<string> directories = new HashSet<string>();
            if (Directory.Exists(AppConfig.Instance.SystemRestrictedConfig.PromptsDirName))
            {
                directories.Add(AppConfig.Instance.SystemRestrictedConfig.PromptsDirName);
            }
            if (Directory.Exists(AppConfig.Instance.SystemRestrictedConfig.MohsDirName))
            {
                directories.Add(AppConfig.Instance.SystemRestrictedConfig.MohsDirName);
            }
            if (Directory.Exists("Config"))
            {
                directories.Add("Config");
            }
            if (Directory.Exists("Scripts"))
            {
                directories.Add("Scripts");
            }
            return directories;
        }

        /// <summary>
        /// Sorts full paths by name in descending order. The first is treated as newest, and in the
        /// next method the last as oldest, which matches age only for timestamp-prefixed names.
        /// Returns null for an empty folder.
        /// </summary>
        private string GetNewestBackupFile(string folder)
        {
            return (from filename in Directory.GetFiles(folder) orderby filename descending select filename).FirstOrDefault();
        }
        private string GetOldestBackupFile(string folder)
        {
            return (from filename in Directory.GetFiles(folder) orderby filename descending select filename).LastOrDefault();
        }

        /// <summary>
        /// Counts every file in the folder, including files that are not backups.
        /// </summary>
        private int GetNumFilesInDir(string folder)
        {
            return (from filename in Directory.GetFiles(folder) select filename).Count();
        }

        /// <summary>
        /// Files of different length differ at once. Otherwise both are read in 4096-byte blocks
        /// and compared eight bytes at a time, 512 comparisons per block. A 10,000-byte file takes
        /// ceil(10000 / 4096) = 3 blocks.
        /// </summary>
        private bool FilesAreEqual(FileInfo first, FileInfo second)
        {
            const int BYTES_TO_READ = 4096;

            if (first.Length != second.Length)
                return false;
            
            var iterations = (int)Math.Ceiling((double)first.Length / BYTES_TO_READ);

            using (FileStream fs1 = first.OpenRead())
            using (FileStream fs2 = second.OpenRead())
            {
                byte[] one = new byte[BYTES_TO_READ];
                byte[] two = new byte[BYTES_TO_READ];

                for (int i = 0; i < iterations; i++)
                {
                    fs1.Read(one, 0, BYTES_TO_READ);
                    fs2.Read(two, 0, BYTES_TO_READ);

                    for (int offset = 0; offset < one.Length; offset += sizeof(Int64))
                    {
                        if (BitConverter.ToInt64(one, offset) != BitConverter.ToInt64(two, offset))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Appends "TempIvrFolder" to the first path segment when there are several segments, then
        /// rejoins them with Path.Combine: "Data/ivr.sdb" becomes "DataTempIvrFolder" joined with
        /// "ivr.sdb". A single-segment path comes back unchanged.
        /// </summary>
        private string AddPostFixToDbMainDir(string dbPath)
        {
            var dirs = dbPath.Split('\\', '/');
            if (dirs.Length > 1)
            {
                dirs[0] += "TempIvrFolder";
            }
            dbPath = null;
            foreach (string dir in dirs)
            {
                if (string.IsNullOrEmpty(dbPath))
                {
                    dbPath = dir;
                }
                else
                {
                    dbPath = Path.Combine(dbPath, dir);
                }
            }
            return dbPath;
        }

        /// <summary>
        /// BackupsService holds these as static delegates, so the most recent Start decides which
        /// instance serves service requests.
        /// </summary>
        private void InitBackupServiceCallbacks()
        {
            BackupsService.PerformBackupCallback = new BackupRestoreDelegate(this.PerformBackup);
            BackupsService.BackupRunningCallback = new BackupRestoreRunningDelegate(this.IsBackupInProgress);
            BackupsService.PerformRestoreCallback = new BackupRestoreDelegate(this.PerformRestore);
            BackupsService.RestoreRunningCallback = new BackupRestoreRunningDelegate(this.IsRestoreInProgress);
            BackupsService.GetBackupsCallback = new GetBAckupsDelegate(this.GetAllBackups);
            BackupsService.IsBackupProcessFinishedCallback = new InputStringReturnBoolDelegate(this.IsBackupProcessFinished);
            BackupsService.IsRestoreProcessFinishedCallback = new InputStringReturnBoolDelegate(this.IsRestoreProcessFinished);
            BackupsService.IsBackupUploadFileNameValidCallback = new InputStringReturnBoolDelegate(this.IsValidBackupFileName);
            BackupsService.GetServiceNameCallback = new GetServiceNameDelegate(this.GetServiceName);
            BackupsService.RestartBackupTimerCallback = new RestartBackupTimerDelegate(this.RestartTimerAsync);
        }

        /// <summary>
        /// Failures are only logged. A missing backup folder then surfaces later, when it is listed
        /// or written to.
        /// </summary>
        private void CreateBackupDirIfNotExist()
        {
            try
            {
                string backUpFolder = AppConfig.Instance.SystemRestrictedConfig.backupLocation;

                if (Directory.Exists(backUpFolder) == false)
                {
                    Directory.CreateDirectory(backUpFolder);
                    log.Debug("backup dir '{0}' created", backUpFolder);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in CreateBackupDir", ex);
            }
        }

        /// <summary>
        /// Check cuurent time and compare it to modify data of temp restore folder.
        /// </summary>
        /// <returns>True if expired, False if not.</returns>
        private bool IsRestoreExpired(string dataDir)
        {
            try
            {
                DateTime cratedTime = Directory.GetLastWriteTime(dataDir + ".IvrRestore");
                TimeSpan diffTime = DateTime.Now - cratedTime;
                if (diffTime.TotalMinutes > 60)
                {
                    log.Debug("Restore is expired, it had been created before '{0}' minutes. Restore life cycle is 60 minutes", diffTime);
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                string errorMsg = "error in IsRestoreExpired";
                log.ErrorException(errorMsg, ex);
                throw ex;
            }

        }

        /// <summary>
        /// remains from last restore, nned to delete if last more than one hour.
        /// </summary>
        private bool IsDataRestoreDirExists(out string dataDir)
        {
            try
            {
                dataDir = GetDbDirAndFileName().DbDirName;
                if (Directory.Exists(dataDir + ".IvrRestore"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                string errorMsg = "error in CheckIfDataRestoreDirExists";
                log.ErrorException(errorMsg, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Scans the direct subfolders of the current directory and deletes those whose path ends
        /// with "TempIvrFolder" when isTemp is set, or ".IvrRestore" otherwise. Each deletion
        /// failure is logged and skipped, and an error while listing folders is logged too, so this
        /// method does not throw.
        /// </summary>
        private void CleanTempOrRestoreDirs(bool isTemp)
        {
            try
            {
                string[] currentAppFolders = System.IO.Directory.GetDirectories(Environment.CurrentDirectory);
                string postFix = null;
                if (isTemp)
                {
                    postFix = "TempIvrFolder";
                }
                else
                {
                    postFix = ".IvrRestore";
                }
                foreach (string dir in currentAppFolders)
                {
                    if (dir.EndsWith(postFix))
                    {
                        try
                        {
                            log.Debug("Deleting folder '{0}'", dir);
                            ForceDeleteDirectory(dir);
                            log.Debug("Folder '{0}' deleted successfully", dir);
                        }
                        catch (Exception ex)
                        {
                            string errorMsg = string.Format("error delete dir '{0}'", dir);
                            log.WarnException(errorMsg, ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "error in CleanTempOrRestoreDirs";
                log.WarnException(errorMsg, ex);
            }
        }

        /// <summary>
        /// Resolves the entry against the base folder with a trailing separator added, and requires
        /// the result to start with that base, ignoring case. Example: base C:\app and entry
        /// ../x.txt resolve to C:\x.txt, which fails. The added separator also stops C:\app2\x from
        /// passing as inside C:\app.
        /// </summary>
        private static bool IsEntryInsideDir(string baseDir, string entryName)
        {
            string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(fullBase, entryName));
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets the attributes of the folder and everything beneath it to Normal, so read-only
        /// files do not stop the recursive delete. A missing folder throws, and callers either
        /// catch that or pass it on.
        /// </summary>
        private static void ForceDeleteDirectory(string path)
        {
            var directory = new DirectoryInfo(path) { Attributes = FileAttributes.Normal };

            foreach (var info in directory.GetFileSystemInfos("*", SearchOption.AllDirectories))
            {
                info.Attributes = FileAttributes.Normal;
            }

            directory.Delete(true);
        }

        /// <summary>
        /// Stops at the first folder that cannot be deleted and rethrows, leaving the later folders
        /// in place.
        /// </summary>
        private void DeleteFolders(IEnumerable<string> foldersToDelete)
        {
            try
            {
                foreach (string dir in foldersToDelete)
                {
                    log.Debug("Deleting folder '{0}'", dir);
                    ForceDeleteDirectory(dir);
                    log.Debug("Folder '{0}' deleted successfully", dir);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = "error in DeleteFolders";
                log.ErrorException(errorMsg, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Errors on single folders, usually because the folder does not exist, are logged at debug
        /// level and ignored.
        /// </summary>
        private void DeletePreviousRestoreDirs(IEnumerable<string> dirs)
        {
            foreach (string dir in dirs)
            {
                try
                {
                    ForceDeleteDirectory(dir);
                }
                catch (Exception ex)
                {
                    log.Debug(ex.Message);
                }
            }
        }

        /// <summary>
        /// Moves each renamed folder back in list order and stops at the first failure, rethrowing.
        /// A successful run restores the live names the service started with.
        /// </summary>
        private void Roollbak(IEnumerable<RollbackData> rollbackList)
        {
            try
            {
                log.Debug("starting rollabck...");
                foreach (RollbackData rollBackData in rollbackList)
                {
                    log.Debug("Trying to rename dir '{0}' ====> '{1}'", rollBackData.NewName, rollBackData.OrigName);
                    Directory.Move(rollBackData.NewName, rollBackData.OrigName);
                    log.Debug("Succeeded to rename dir '{0}' ====> '{1}'", rollBackData.NewName, rollBackData.OrigName);
                }
                log.Debug("rollback finished successfully");
            }
            catch (Exception ex)
            {
                string errorMsg = "error in Roollbak";
                log.ErrorException(errorMsg, ex);
                throw ex;
            }
        }
        #endregion
    }


}
