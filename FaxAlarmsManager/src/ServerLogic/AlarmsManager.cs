/*
 * Tracks fax-server alarms and forwards them as JSON POST requests to a monitor agent whose base
 * URL comes from the application configuration. Init starts a periodic keep-alive timer, loads
 * per-alarm-type settings from a JSON file, restores persisted critical alarms and then checks
 * whether the fax server process restarted. Each public Handle method looks up its alarm type's
 * settings, returns early when that type is off, and passes a value to HandleAlarm. HandleAlarm
 * picks a severity from the thresholds and sends either every event or only severity changes.
 * Critical alarms are kept in ActiveAlarms and rewritten to a file after each change, so they
 * outlive a restart.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

using Newtonsoft.Json;
using NLog;
using FaxAlarmsManager.Model.Rest;
using FaxAlarmsManager.Config;

namespace FaxAlarmsManager.ServerLogic
{
    /// <summary>
    /// Init must run before any Handle method, because those methods read _adminMonitor, which Init
    /// loads. The Instance property does not call Init itself.
    /// </summary>
    public class AlarmsManager : IDisposable
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Declared volatile so the double-checked lock in Instance never hands out a reference
        /// before construction has finished.
        /// </summary>
        private static volatile AlarmsManager _instance = null;
        /// <summary>
        /// Guards instance creation in Instance and timer shutdown in Dispose.
        /// </summary>
        private static Object _syncRoot = new Object();

        /// <summary>
        /// Per-alarm-type settings keyed by FaxAlarmType. They are loaded by ReadAdminMonitorConfig
        /// and replaced by LoadAdminMonitorConfig.
        /// </summary>
        private AlarmsConfig _adminMonitor;
        /// <summary>
        /// Holds the last severity sent for each FaxAlarmType, indexed by the enum's integer value.
        /// Non-Event alarms are sent only when their new severity differs from this entry.
        /// </summary>
        private ESeverityType[] _alarmStates;

        /// <summary>
        /// Holds critical alarms currently raised and is mirrored in the persistence file. The list
        /// object also serves as the lock for updates to it.
        /// </summary>
        public List<AdminAlarm> ActiveAlarms { get; private set; }
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Time of the newest active critical alarm, or DateTime.MinValue when there is none.
        /// CheckFaxServerStatus compares it with the fax process start time.
        /// </summary>
        private DateTime _lastAlarmTime;
        /// <summary>
        /// Set at construction and on every KeepAlive call. The timer reports the server down once
        /// this value is older than KeepAliveTimeoutSec.
        /// </summary>
        private DateTime _lastKeepAliveTime;
        private System.Timers.Timer _timer;


        public AlarmsManager()
        {
            // One slot for each name in FaxAlarmType, all starting as Cleared, so the first
            // non-Cleared severity reported for a type counts as a change and is sent.
            _alarmStates = new ESeverityType[Enum.GetNames(typeof(FaxAlarmType)).Length];
            for (int i = 0; i < _alarmStates.Length; i++)
            {
                _alarmStates[i] = ESeverityType.Cleared;
            }
            ActiveAlarms = new List<AdminAlarm>();
            _lastAlarmTime = DateTime.MinValue;
            // Starting the clock at construction gives the fax server a full timeout period to
            // send its first keep-alive before the timer reports it down.
            _lastKeepAliveTime = DateTime.Now;
        }

        public static AlarmsManager Instance
        {
            get 
            {
                    // The outer test skips the lock once the instance exists. The inner test stops
                    // a thread that waited on the lock from building a second instance.
                    if (_instance == null)
                    {
                        lock (_syncRoot)
                        {
                            if (_instance == null)
                            {
                                try
                                {
                                    log.Info("AlarmsManager: Starting...");
                                    _instance = new AlarmsManager();
                                }
                                catch (Exception e)
                                {
                                    // Construction errors are logged as fatal and rethrown, which
                                    // leaves _instance null so a later call tries again.
                                    log.Fatal(e, "AlarmsManager: Error");
                                    throw;
                                }
                            }
                        }
                    }

                    return _instance;
            }

        }


        public void Dispose()
        {
            lock (_syncRoot)
            {
                // Only the keep-alive timer is stopped. The timer is created in Init, so Dispose
                // expects Init to have run first.
                _timer.Stop();
                log.Info("AlarmsManager: Stopped timer for fax server keep alive checks");
            }
        }

        /// <summary>
        /// ///////////////////////Public Methods//////////////////////////////////
        /// </summary>
        public void Init()
        {
            log.Info("AlarmsManager: Init starts");

            // Start a timer to check fax serevr keep alive timing
            _timer = new System.Timers.Timer(ServerLogicDefs.KeepAliveCheckInterval);
            _timer.Enabled = true;
            _timer.Elapsed += TimerElapsed;
            _timer.Start();

            // Read admin monitor configuration from file
            if (!ReadAdminMonitorConfig())
            {
                // A missing or unreadable file, bad JSON or a FaxAlarmType without settings aborts
                // Init here. The order of the next steps matters: the restored alarms set
                // _lastAlarmTime, and the process check then compares that time.
                throw new Exception("AlarmsManager: Read admin monitor config failed!");
            }

            // Read active alarms from file - in case of restart. 
            ReadActiveAlarmsFromFile();
            // Check if a reset occured. 
            CheckFaxServerStatus();
            log.Info("AlarmsManager: Init ends");
        }

        /// <summary>
        /// Send a POST request to restart command and clear all the alarms
        /// </summary>
        /// <returns></returns>
        public bool HandleFaxServerRestart()
        {
            // Clears local alarms and severity states first, then fires the restart POST on a
            // background task without waiting for it. The returned true therefore says nothing
            // about whether the request succeeded.
            log.Info("AlarmsManager: HandleFaxServerRestart starts");

            // Generate all the alarm message to be cleared
            ClearAllAlarms();

            // The agent base URL is substituted into the restart URL format. Because the request
            // carries no body, SendRestRequest sends Content-Length 0.
            string Url = string.Format(ServerLogicDefs.UrlRequestForHandleRestart, AppConfig.Instance.SystemConfig.monitorAgentUrl);
            string method = ServerLogicDefs.MethodPost;

            // The task is not awaited and its result is dropped; SendRestRequest catches and logs
            // its own errors.
            Task<string> serverTask = Task.Run(() =>
            {
                string content = SendRestRequest(Url, method, null);
                return content;
            });

            log.Info("AlarmsManager: HandleFaxServerRestart ends");
            return true;
        }

        /// <summary>
        /// Handle fax server keep alive messages
        /// </summary>
        /// <param name="serialNumber"></param>
        /// <returns></returns>
        public bool KeepAlive(string serialNumber)
        {
            // Records the sender's serial number, refreshes the keep-alive time and reports the
            // server as up. Passing false lets HandleAlarm send a new severity if a down alarm had
            // been raised, because state alarms go out only on change.
            SerialNumber = serialNumber;
            _lastKeepAliveTime = DateTime.Now;

            HandleFaxServerDown(false);

            return true;
        }
        public string GetVersion()
        {
            // Reads the primary version file and falls back to the second path when the first is
            // missing or empty. Any exception, such as a missing second file, is logged, and the
            // text read so far is returned, which may be empty.
            string content = "";
            string strPath = "";
            try
            {

                strPath = ServerLogicDefs.FaxServerVersionPath;
                if (File.Exists(strPath))
                {
                    using (StreamReader reader = new StreamReader(strPath))
                    {
                        content = reader.ReadToEnd();
                    }
                }
                else
                {
                    log.Error("AlarmsManager: GetVersion failed to read admin monitor file {0}", strPath);
                }

                if (content.Length == 0)
                {
                    log.Info("AlarmsManager: GetVersion not found in {0}", strPath);
                    strPath = ServerLogicDefs.FaxServerVersionPath2;

                    using (StreamReader reader = new StreamReader(strPath))
                    {
                        content = reader.ReadToEnd();
                    }
                }
                log.Info("AlarmsManager: GetVersion is {0}", content);
            }
            catch (Exception e)
            {
                log.Error("AlarmsManager: GetVersion failed to read admin monitor file {0}, {1}", strPath, e.Message);
            }


            return content;
        }



        /// <summary>
        /// Load new fax server alarm configurations. readt from file, add missing elemnts and save to file. 
        /// </summary>
        /// <param name="alarmsConfig"></param>
        /// <returns></returns>
        public bool LoadAdminMonitorConfig(AlarmsConfig adminAlarms)
        {
            log.Info("AlarmsManager: LoadAdminMonitorConfig");
            // All FaxAlarmType values must have an entry. The first missing one throws, so the
            // method either replaces _adminMonitor and returns true or throws and leaves the
            // current settings in place.
            bool bRet = true;

            foreach (FaxAlarmType alrm in Enum.GetValues(typeof(FaxAlarmType)))
            {
                AlarmConfig alarmConfig = null;
                if (!adminAlarms.AdminAlarms.TryGetValue(alrm, out alarmConfig))
                {
                    log.Error("AlarmsManager: LoadAdminMonitorConfig failed to find configuration for alarm {0}", alrm.ToString());
                    bRet = false;
                    throw new Exception("Failed to find configuration for alarm: " + alrm.ToString());
                }
            }

            if (bRet)
            {
                _adminMonitor = adminAlarms;
                log.Info("AlarmsManager: LoadAdminMonitorConfig settings replaced successfuly.");
            }

            return bRet;
        }


        public void HandleLicenseExpiration(String strExpirationDate)
        {
            DateTime expirationDate;
            // An unparseable date is logged and ignored before the alarm settings are even looked
            // up.
            if (! DateTime.TryParse(strExpirationDate, out expirationDate))
            {
                log.Error("AlarmsManager: HandleLicenseExpiration, failed to convert date value {0}", strExpirationDate);
                return;
            }

            AlarmConfig alarmConfig = _adminMonitor.AdminAlarms[FaxAlarmType.LicenseExpiration];
            if (!alarmConfig.IsOn)
            {
                return;
            }

            // TimeSpan.Days truncates toward zero. A date 10 days and 5 hours ahead gives 10, and
            // a date 1.5 days in the past gives -1. That boxed int is the value the Above and
            // Below thresholds compare.
            TimeSpan ts = expirationDate - DateTime.Now;
            log.Info("AlarmsManager: HandleLicenseExpiration license will expired in {0} days.", ts.Days);

            HandleAlarm(ts.Days, alarmConfig, FaxAlarmType.LicenseExpiration);
        }

        public void HandleLicenseViolation()
        {
            AlarmConfig alarmConfig = _adminMonitor.AdminAlarms[FaxAlarmType.LicenseViolation];
            if (! alarmConfig.IsOn)
            {
                return;
            }

            log.Info("AlarmsManager: HandleLicenseViolation license violation.");
            bool violation = true;
            // The value sent is the text "True", so settings for this type must compare against
            // that text with an Equal or Diff condition.
            HandleAlarm(violation.ToString(), alarmConfig, FaxAlarmType.LicenseViolation);
        }
        public void HandleFaxResult(bool bSuccess)
        {
            AlarmConfig alarmConfig = _adminMonitor.AdminAlarms[FaxAlarmType.FaxResult];
            if (!alarmConfig.IsOn)
            {
                return;
            }

            log.Info("AlarmsManager: HandleFaxResult {0}.", bSuccess ? "Succeed" : "Failed");
            // The value becomes "True" or "False", so an Equal or Diff threshold set to one of
            // these texts selects the severity.
            HandleAlarm(bSuccess.ToString(), alarmConfig, FaxAlarmType.FaxResult);
        }

        public void HandleFaxServerDown(bool bFailed)
        {
            AlarmConfig alarmConfig = _adminMonitor.AdminAlarms[FaxAlarmType.FaxServerDown];
            if (!alarmConfig.IsOn)
            {
                return;
            }

            log.Info("AlarmsManager: HandleFaxServerDown for status '{0}'.", bFailed ? "Failed" : "OK");
            // The keep-alive timer calls this with true and every KeepAlive call passes false.
            // Unless this type is configured as Event, repeated reports of the same status send
            // nothing after the first.
            HandleAlarm(bFailed.ToString(), alarmConfig, FaxAlarmType.FaxServerDown);
        }

        public void HandleFaxChannelTimeout()
        {
            AlarmConfig alarmConfig = _adminMonitor.AdminAlarms[FaxAlarmType.FaxChannelTimeout];
            if (!alarmConfig.IsOn)
            {
                return;
            }
            log.Info("AlarmsManager: HandleFaxChannelTimeout fax channel timeout.");
            bool timeoutOccured = true;
            HandleAlarm(timeoutOccured.ToString(), alarmConfig, FaxAlarmType.FaxChannelTimeout);
        }
        /// <summary>
        /// ////////////////Private Methods/////////////////////
        /// </summary>
        /// <param name="value"></param>
        /// <param name="alarmConfig"></param>
        /// <param name="eAlarmType"></param>
        private void HandleAlarm(object value, AlarmConfig alarmConfig, FaxAlarmType eAlarmType)
        {
            // Picks a severity for the value and sends the alarm text with the value placed into
            // its format string. Event alarms are sent on every call; other types are sent only
            // when the severity changes.
            log.Debug("AlarmsManager: HandleAlarm {0}", eAlarmType.ToString());

            // Severity starts as Cleared and becomes DefaultSeverity when that text names an
            // ESeverityType member. An invalid name is logged and leaves the severity at Cleared.
            ESeverityType eSeverity = ESeverityType.Cleared;
            String strAlarmText = alarmConfig.Text;
            bool bStopRetrive = false;

            // Init to default severuty
            if (alarmConfig.DefaultSeverity != null)
            {
                try
                {
                    eSeverity = (ESeverityType)Enum.Parse(typeof(ESeverityType), alarmConfig.DefaultSeverity);
                }
                catch (ArgumentException)
                {
                    log.Error("AlarmsManager: HandleAlarm {0}, '{1}' is not valid alarm severity", eAlarmType.ToString(), alarmConfig.DefaultSeverity);
                }
            }


            // Find Severity for the current alarm
            foreach (AdminThresholdAndSeverity thresSev in alarmConfig.ThresholdAndSeverityList)
            {
                // Above and Below test every entry and keep the highest matching severity, which
                // relies on the declared order of ESeverityType. For example, with Below, entries
                // 30 to Minor and 7 to Critical, and Critical declared after Minor, 5 days matches
                // both and yields Critical, 20 yields Minor, and 40 keeps the default. Diff, Equal
                // and HasError decide on the first entry alone and end the loop.
                switch (alarmConfig.AlertWhen)
                {
                    case AlarmAlertCond.Above: // if value is above threshold - alert
                        int threshold = Int32.Parse(thresSev.Threshold);
                        // These two cases need value to be a boxed int, as HandleLicenseExpiration
                        // passes; a string value makes the cast throw InvalidCastException.
                        if ((int)value > threshold)
                        {
                            if (eSeverity < thresSev.Severity)
                            {
                                eSeverity = thresSev.Severity;
                            }
                        }
                        break;
                    case AlarmAlertCond.Below: // if value is below threshold - alert
                        int dBthreshold = Int32.Parse(thresSev.Threshold);
                        if ((int)value < dBthreshold)
                        {
                            if (eSeverity < thresSev.Severity)
                            {
                                eSeverity = thresSev.Severity;
                            }
                        }
                        break;
                    case AlarmAlertCond.Diff: // if value is different
                        // For Diff, the first entry's threshold is the expected value. Any other
                        // value takes that entry's severity, and a match keeps the default.
                        if (value.ToString() != thresSev.Threshold)
                        {
                            eSeverity = thresSev.Severity;
                        }
                        bStopRetrive = true;
                        break;
                    case AlarmAlertCond.Equal:
                        // Equal is the reverse case: only an exact, case-sensitive text match
                        // takes the entry's severity.
                        if (value.ToString().Equals(thresSev.Threshold))
                        {
                            eSeverity = thresSev.Severity;
                        }
                        bStopRetrive = true;
                        break;
                    case AlarmAlertCond.HasError:
                        // Any non-null value counts as an error. The value is formatted into the
                        // alarm text's {0} placeholder.
                        if (value != null)
                        {
                            eSeverity = thresSev.Severity;
                            strAlarmText = String.Format(alarmConfig.Text, value.ToString());
                        }
                        bStopRetrive = true;
                        break;
                }
                if (bStopRetrive)
                    break;
            }

            // if alarm has to be continuesly resend - send it
            if (alarmConfig.Type == AlarmType.Event)
            {
                // Event alarms are sent on every call whatever their severity, and they never
                // update _alarmStates. The text is formatted with the value again here, so a
                // HasError text is formatted twice.
                String sentText = String.Format(strAlarmText, value.ToString());
                SendAlarm(alarmConfig.MibName, alarmConfig.Type, eSeverity, sentText, alarmConfig.Source);
                log.Info("AlarmsManager:HandleAlarm send event {0} with severity {1}", eAlarmType.ToString(), eSeverity);
            }
            else
            {
                // send alarms only in changes. 
                if (eSeverity != _alarmStates[(int)eAlarmType])
                {
                    // The new severity is stored before sending. For example, with an Equal
                    // threshold of "True" mapped to Critical, a first timer report of true sends
                    // Critical, the next true sends nothing, and a KeepAlive false sends the
                    // default severity.
                    _alarmStates[(int)eAlarmType] = eSeverity;
                    String sentText = String.Format(strAlarmText, value.ToString());
                    SendAlarm(alarmConfig.MibName, alarmConfig.Type, eSeverity, sentText, alarmConfig.Source);
                    log.Info("AlarmsManager:HandleAlarm send alarm {0} with severity {1}", eAlarmType.ToString(), eSeverity);
                }
            }
        }
       
        private bool SendAlarm(String mibName, AlarmType type, ESeverityType eSeverity, String text, String source)
        {

            // Wraps one alarm in an AdminAlarms batch marked with Component "Admin" and posts it
            // without waiting, so the method returns true whatever the outcome.
            AdminAlarm newAlarm = new AdminAlarm( );
            // AlarmTime is local time written as culture-formatted text. UpdateActiveAlarmsList
            // and ReadActiveAlarmsFromFile parse it back with the current culture.
            newAlarm.AlarmTime = DateTime.Now.ToString();
            newAlarm.IsBoardAlarm = false;
            newAlarm.Name = mibName;
            newAlarm.Severity = eSeverity;
            newAlarm.Source = source;
            newAlarm.Text = text;
            newAlarm.Type = type.ToString();
            newAlarm.Component = "Admin";

            AdminAlarms alarms = new AdminAlarms();
            alarms.Alarms.Add(newAlarm);

            String url = String.Format(ServerLogicDefs.UrlRequestForSendAlarm, AppConfig.Instance.SystemConfig.monitorAgentUrl);
            string method = ServerLogicDefs.MethodPost;
            String body = JsonConvert.SerializeObject(alarms);
            Task<string> serverTask = Task.Run(() =>
            {
                string content = SendRestRequest(url, method, body);
                return content;
            });


            // Save Critical Alarms
            if (type == AlarmType.Critical)
            {
                // Only alarms whose AlarmType is Critical are tracked. A Critical-type alarm with
                // severity Cleared removes the earlier entry that has the same name and source.
                UpdateActiveAlarmsList(newAlarm);
            }

            return true;
        }

        private bool SendAllAlarms()
        {
            // Re-posts every stored active alarm in one request to the same send-alarm URL that
            // single alarms use.
            AdminAlarms alarms = new AdminAlarms();

            alarms.Alarms = ActiveAlarms;

            String url = String.Format(ServerLogicDefs.UrlRequestForSendAlarm, AppConfig.Instance.SystemConfig.monitorAgentUrl);
            string method = ServerLogicDefs.MethodPost;
            String body = JsonConvert.SerializeObject(alarms);
            Task<string> serverTask = Task.Run(() =>
            {
                string content = SendRestRequest(url, method, body);
                return content;
            });

            return true;
        }


        private bool ClearAllAlarms()
        {
            // While holding the list lock, empties the list, resets _lastAlarmTime to MinValue and
            // deletes the persistence file. The file is deleted only when the list was non-empty.
            lock (ActiveAlarms)
            {
                if (ActiveAlarms.Count > 0)
                {
                    int count = ActiveAlarms.Count;
                    ActiveAlarms.Clear();
                    _lastAlarmTime = DateTime.MinValue;


                    // Clear alarms file
                    try
                    {
                        File.Delete(ServerLogicDefs.AlarmsPersistantFileName);
                        log.Info("AlarmsManager: ClearAllAlarms {0} alarms deleted from cache and file.", count);
                    }
                    catch (Exception e)
                    {
                        log.Error("AlarmsManager: ClearAllAlarms failed to read delete alarms file {0}, {1}", ServerLogicDefs.AlarmsPersistantFileName, e.Message);
                    }
                }

                // initialize alarm state array
                for (int i = 0; i < _alarmStates.Length; i++)
                {
                    // Resetting every state to Cleared means the next non-Cleared report of any
                    // type counts as a change and is sent.
                    _alarmStates[i] = ESeverityType.Cleared;
                }
            }

            return true;
        }

        /// <summary>
        /// Matches alarms by Name and Source. A Cleared alarm removes its match, a non-Cleared
        /// alarm with a match is logged as a duplicate and the first entry is kept, and a new
        /// non-Cleared alarm is appended. A Cleared alarm with no match is only logged. The file is
        /// rewritten on every call, even when nothing changed.
        /// </summary>
        private void UpdateActiveAlarmsList(AdminAlarm newAlarm)
        {
            bool bFound = false;

            lock (ActiveAlarms)
            {
                foreach (AdminAlarm oldAlarm in ActiveAlarms)
                {
                    if (oldAlarm.Name.Equals(newAlarm.Name) && oldAlarm.Source.Equals(newAlarm.Source))
                    {
                        bFound = true;
                        if (newAlarm.Severity == ESeverityType.Cleared)
                        {
                            // Removing an item inside foreach works here only because the loop
                            // breaks at once, before the enumerator advances again.
                            ActiveAlarms.Remove(oldAlarm);

                            break;
                        }
                        else
                        {
                            log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} is duplication", oldAlarm.Name, oldAlarm.Source);
                            break;
                        }
                    }
                }

                // A clear alarm was sent for un existing alarm. log .
                if (!bFound)
                {
                    if (newAlarm.Severity == ESeverityType.Cleared)
                    {
                        // Log an error
                        log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} cleared arrived for missing alarm.", newAlarm.Name, newAlarm.Source);

                    }
                    else
                    {
                        ActiveAlarms.Add(newAlarm);
                        // TryParse writes directly into _lastAlarmTime, and a failed parse sets it
                        // to DateTime.MinValue.
                        DateTime.TryParse(newAlarm.AlarmTime, out _lastAlarmTime);
                    }
                }

                // write to file for persistance 
                SaveActiveAlarmsInFile();
            }
        }
        /// <summary>
        /// Check if event log indicates that fax server is running
        /// </summary>
        /// <returns></returns>
        private bool CheckFaxServerStatus()
        {

            // Check if fax server running - by the process
            try
            {
                // Exactly one process with FaxProcessName counts as running; zero processes or
                // several take the restart path.
                Process[] faxServerProc = Process.GetProcessesByName(ServerLogicDefs.FaxProcessName);

                if (faxServerProc.Length == 1)
                {
                    Process p = faxServerProc[0];
                    // A process start before the newest stored alarm means only this manager
                    // restarted, so the stored alarms are re-sent. For example, a start at 09:00
                    // and a last alarm at 10:30 re-sends them. A later start, or no alarms with
                    // _lastAlarmTime at MinValue, clears them.
                    log.Info("AlarmsManager: CheckFaxServerStatus  fax server started at {0}, last alarm at {1}", p.StartTime.ToString(), _lastAlarmTime.ToString());
                    // Fax Server started after last alarm - send saved alarms
                    if (p.StartTime < _lastAlarmTime)
                    {
                        log.Info("AlarmsManager: CheckFaxServerStatus  only FaxAlarmsManager send all alarms to App Monitor Agent");
                        SendAllAlarms();
                    }
                    else // fax server component started or no alarms  - clear saved alarms
                    {
                        log.Info("AlarmsManager: CheckFaxServerStatus  all component started/no alarms found, don't send alarms to App Monitor Agent");
                        ClearAllAlarms();
                    }
                }
                else
                {
                    log.Info("AlarmsManager: CheckFaxServerStatus process {0} not found - clear the alarms", ServerLogicDefs.FaxProcessName);

                    // HandleFaxServerRestart clears the alarms and posts the restart notice, and
                    // the method then returns false.
                    HandleFaxServerRestart();
                    //Clean Active Alarms
                    return false;
                }

            }
            catch (Exception e)
            {
                // Errors reading the process list or its StartTime are logged at Info level, and
                // the method still returns true.
                log.Info(string.Format("AlarmsManager: CheckFaxServerStatus  Failed to get fax server info {0}", e));
            }

            return true;
        }
        /// <summary>
        /// Load alarms and settings from files
        /// </summary>
        /// <returns></returns>
        private bool ReadAdminMonitorConfig()
        {
            log.Info("AlarmsManager: ReadAdminMonitorConfig");
            bool bRet = true;
            string path = "";

            // read configuration settings
            try
            {
                // The configuration path is resolved against Environment.CurrentDirectory, not
                // against the executable's location.
                path = Path.Combine(Environment.CurrentDirectory, ServerLogicDefs.AlarmsConfigPath);

                using (StreamReader reader = new StreamReader(path))
                {
                    string content = reader.ReadToEnd();
                    _adminMonitor = JsonConvert.DeserializeObject<AlarmsConfig>(content);
                }
                log.Info("AlarmsManager: ReadAdminMonitorConfig succeed.");
            }
            catch (Exception e)
            {
                log.Error("AlarmsManager: ReadAdminMonitorConfig failed to read admin monitor file {0}, {1}", path, e.Message);
                // Read or JSON errors return false at once, before any alarm type is checked.
                return false;
            }

            // Check if all the alarms are existed
            foreach (FaxAlarmType alrm in Enum.GetValues(typeof(FaxAlarmType)))
            {
                AlarmConfig alarmConfig = null;
                // Every missing alarm type is logged, not just the first, and the result is false.
                // The deserialized settings remain in _adminMonitor either way.
                if (!_adminMonitor.AdminAlarms.TryGetValue(alrm, out alarmConfig))
                {
                    log.Error("AlarmsManager: ReadAdminMonitorConfig failed to find configuration for alarm {0}", alrm.ToString());
                    bRet = false;
                }
                else
                {
                    log.Info("AlarmsManager: ReadAdminMonitorConfig alarm {0} is {1}.", alrm.ToString(), alarmConfig.IsOn ? "Enabled" : "Disabled"); 
                }
            }

            return bRet;
        }

        /// <summary>
        /// write active alarms list to file - 
        /// </summary>
        /// <returns></returns>
        private bool SaveActiveAlarmsInFile()
        {
            // Save configuration settings
            try
            {
                // Serializes the whole list and overwrites the file, because append is false.
                // Failures are only logged, and the method returns true in every case.
                String jsonString = JsonConvert.SerializeObject(ActiveAlarms);
                using (StreamWriter sw = new StreamWriter(ServerLogicDefs.AlarmsPersistantFileName, false))
                {
                    sw.Write(jsonString);
                }

            }
            catch (Exception e)
            {
                log.Error("AlarmsManager: SaveActiveAlarmsInFile failed to save active alarms in file {0}, {1}", ServerLogicDefs.AlarmsPersistantFileName, e.Message);
            }

            log.Info("AlarmsManager: SaveActiveAlarmsInFile succeed.");
            return true;
        }

        /// <summary>
        /// Read saved critical alarms in case of app monitor restart
        /// </summary>
        /// <returns></returns>
        private bool ReadActiveAlarmsFromFile()
        {
            try
            {
                // After ClearAllAlarms has deleted the file, opening it throws. The error is
                // logged and ActiveAlarms keeps its current list.
                using (StreamReader reader = new StreamReader(ServerLogicDefs.AlarmsPersistantFileName))
                {
                    string content = reader.ReadToEnd();
                    // The deserialized list replaces the existing object, so later locks on
                    // ActiveAlarms use the new list.
                    ActiveAlarms = JsonConvert.DeserializeObject<List<AdminAlarm>>(content);


                    foreach (AdminAlarm alrm in ActiveAlarms)
                    {
                        // _lastAlarmTime becomes the newest AlarmTime among the restored alarms,
                        // parsed with the current culture.
                        DateTime alarmTime = DateTime.Parse(alrm.AlarmTime);
                        if (alarmTime > _lastAlarmTime)
                        {
                            _lastAlarmTime = alarmTime;
                        }
                    }

                }
            }
            catch (Exception e)
            {
                log.Error("AlarmsManager: ReadActiveAlarmsFromFile failed to read active alarms from file {0}, {1}", ServerLogicDefs.AlarmsPersistantFileName, e.Message);
            }

            log.Info("AlarmsManager: ReadActiveAlarmsFromFile succeed. Found {0} alarms.", ActiveAlarms.Count);
            return true;
        }



        private string SendRestRequest(string url, string method, String body, String cred = null)
        {
            // Returns the response body text, or null if anything throws. Error statuses throw
            // WebException from GetResponse, so only a non-200 success code such as 204 reaches
            // the warning branch, and its body is still returned.
            int error = 0;
            HttpStatusCode httpCode = HttpStatusCode.OK;
            string strContent = null;
            try
            {
                WebRequest request = WebRequest.Create(url);

                // Accept certificates whose only problem is the host name, as we are only working with IP addresses.
                HttpWebRequest httpRequest = request as HttpWebRequest;
                if (httpRequest != null)
                    httpRequest.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                request.Method = method;
                // When cred is given, it goes into the Authorization header unchanged.
                if (cred != null)
                    request.Headers.Add(HttpRequestHeader.Authorization, cred);

                log.Info("AlarmsManager:SendRestRequest Sending HTTP {0} Request: {1}", method, url);

                if (body != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);

                    request.ContentType = "application/json";
                    // ContentLength is the UTF-8 byte count, not the string length; the two differ
                    // for non-ASCII text.
                    request.ContentLength = bytes.Length;

                    var stream = request.GetRequestStream();
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Close();

                    log.Debug("AlarmsManager:SendRestRequest: The content of the request: {0}", body);
                }
                else
                {
                    // A POST without a body still declares a length of 0.
                    request.ContentLength = 0;
                }

                var response = request.GetResponse();

                if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK)
                {
                    log.Info("AlarmsManager:SendRestRequest Response Status Code is OK and StatusDescription is: {0}", ((HttpWebResponse)response).StatusDescription);

                }
                else
                {
                    log.Warn("AlarmsManager:SendRestRequest Request failed: {0}", ((HttpWebResponse)response).StatusDescription);

                    error = 1;
                    httpCode = ((HttpWebResponse)response).StatusCode;
                }

                var responseStream = response.GetResponseStream();

                var reader = new StreamReader(responseStream);
                strContent = reader.ReadToEnd();
                if (strContent != "")
                {
                    log.Debug("AlarmsManager:SendRestRequest The content of the response: {0}", strContent);
                }

                reader.Close();
                responseStream.Close();
                response.Close();

            }
            catch (WebException we)
            {
                error = 1;
                log.Warn("AlarmsManager:SendRestRequest A problem occured while accessing {0}: {1}", url, we.Message);

                var webResponse = we.Response as HttpWebResponse;
                if (webResponse != null)
                    log.Error("AlarmsManager:SendRestRequest Server responded with status code: {0} ", webResponse.StatusCode);
            }
            catch (Exception e)
            {
                error = 1;
                log.Warn("AlarmsManager:SendRestRequest The following Exception was raised: {0}", e.Message);
            }

            return strContent;

        }

        public static bool AcceptAllCertifications(object sender, X509Certificate certification, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Passes when there are no errors or when a host-name mismatch is the only error.
            // Because the flags must equal one of these two values exactly, chain errors or a
            // missing certificate fail, even when combined with a mismatch.
            return sslPolicyErrors == SslPolicyErrors.None || sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch;
        }
        private void TimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            log.Debug("AlarmsManager: Timer has elapsed. check fax server keep alive time");
            // For example, with a timeout of 60 seconds, a last keep-alive 75 seconds ago gives 75
            // > 60 and reports the server down. Unless that alarm type is configured as Event,
            // later ticks during the same outage send nothing more.
            TimeSpan tsec = DateTime.Now - _lastKeepAliveTime;
            // if no keep alive messges for a while - send fax server stop alarm
            if (tsec.TotalSeconds > ServerLogicDefs.KeepAliveTimeoutSec)
            {
                log.Error("AlarmsManager: Timer,  keep alive didn't recived for {0} seconds", tsec.TotalSeconds);
                HandleFaxServerDown(true);
            }
        }
    }
}
