/*
 * Loads the alarm configuration for the configured server type from an XML file into a static
 * field. It then builds a dictionary of five alarm objects keyed by alarm type, and starts, stops
 * and disposes them. The constructor must run first: it fills AlarmsConfig, which StartAlarms
 * reads, and the dictionary that every other method indexes. SendInfoToMainAgent gathers machine
 * details once through SystemInfoHandler and posts them to the manager's REST endpoint, retrying
 * until a post succeeds. Disposing the controller disposes each alarm in the dictionary, logging
 * failures rather than propagating them.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using AlarmsAgent.Common.Config;
using RestModel.Model;
using AlarmsAgent.Core.Alarms.EventViewer;
using AlarmsAgent.Core.Alarms.Monitor;
using AlarmsAgent.Core.Alarms.PerformanceCounters;
using AlarmsAgent.Core.Alarms.Services;
using AlarmsAgent.Core.RestClient;
using AlarmsAgent.Core.SystemInfo;

namespace AlarmsAgent.Core
{
    public class Controller : IDisposable
    {
        #region member
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        
        private const string c_ConfigFolder = "Config";
        /// <summary>
        /// Static, so every Controller instance shares one configuration, and each construction
        /// reloads and replaces it; it stays null until a constructor has run.
        /// </summary>
        public static AlarmsConfig AlarmsConfig;
        /// <summary>
        /// Filled once in the constructor; StartAlarms indexes it directly, so removing an entry
        /// makes that call throw KeyNotFoundException.
        /// </summary>
        private ConcurrentDictionary<EAlarams, IAlarm> _systemAlarms;
        private SystemInfoHandler _sysInfoHandler;

        public ConcurrentDictionary<EAlarams, IAlarm> SystemAlarms
        {
            get { return _systemAlarms; }
        }

        public SystemInfoHandler SysInfoHandler
        {
            get { return _sysInfoHandler; }
        }

        #endregion

        #region constructor
        /// <summary>
        /// The configuration is loaded before anything else; if the file is missing or unreadable,
        /// InitAlarmsConfig rethrows, the constructor fails and no alarms are created.
        /// </summary>
        public Controller()
        {
            InitAlarmsConfig();
            _sysInfoHandler=new SystemInfoHandler();
            CreateAndAddAlarmsToDic();
        }
        #endregion

        #region init 

        private void CreateAndAddAlarmsToDic()
        {
            _systemAlarms = new ConcurrentDictionary<EAlarams, IAlarm>();
            _systemAlarms.TryAdd(EAlarams.EventViewer, new EventViewerManager());
            _systemAlarms.TryAdd(EAlarams.EventViewerPastHours, new EventViewerPastHoursManager());
            _systemAlarms.TryAdd(EAlarams.PerformanceCounter, new PerformanceCountersMgr());
            _systemAlarms.TryAdd(EAlarams.Service, new ServicesManager());
            _systemAlarms.TryAdd(EAlarams.GeneralAlarmManager, new GeneralAlarmManager());
        }

        /// <summary>
        /// System information is collected once and reused for every attempt; only the HTTP post is
        /// retried. The loop has no attempt limit, so the returned task completes only after a post
        /// succeeds.
        /// </summary>
        public async Task SendInfoToMainAgent()
        {
            var sysInfo = await _sysInfoHandler.GetSystemInformation();
            var restClientConfig = new RestConfig
            {
                BaseUrl = AppConfig.Instance.SystemConfig.ManagerRestBaseUrl,
                RestClientTimeoutMiliseconds = AppConfig.Instance.SystemConfig.RestClientTimeoutMiliseconds
            };

            bool isFinished;
            do
            {
                try
                {
                    var c = new ManagerRestClient(restClientConfig);
                    await c.PostSystemInfo(sysInfo);
                    isFinished = true;
                }
                catch (Exception ex)
                {
                    log.Warn(ex, "failed sending system info to main agent. will try again...");
                    isFinished = false;
                }
                // The wait happens only after a failure, so success on the first try returns
                // immediately.
                if (!isFinished)
                {
                    await Task.Delay(AppConfig.Instance.SystemConfig.WaitBetweenSysInfoRequestsMiliseconds);
                }
            } 
            while (!isFinished);
        }

        #endregion

        #region Public functions

        /// <summary>
        /// Init runs only when IsOn reports the alarm off, so a second start is logged and ignored
        /// instead of initialising twice. The flag is set after Init, so an Init that throws leaves
        /// the alarm marked off.
        /// </summary>
        public void StartAlarmRemote(EAlarams alarmType, IAlarm alarm)
        {
            if (!alarm.IsOn())
            {
                alarm.Init();
                alarm.SetOnOff(true);
            }
            else
            {
                log.Warn("alarm '{0}' is already ON", alarmType);
            }
        }

        /// <summary>
        /// Mirrors StartAlarmRemote: Dispose runs only when the alarm reports on, and the flag is
        /// cleared after Dispose, so a Dispose that throws leaves it marked on.
        /// </summary>
        public void StopAlarmRemote(EAlarams alarmType,IAlarm alarm)
        {
            if (alarm.IsOn())
            {
                alarm.Dispose();
                alarm.SetOnOff(false);
            }
            else
            {
                log.Warn("Alarm '{0}' is already OFF", alarmType);
            }
        }

        /// <summary>
        /// Each alarm is initialised according to its isOn flag in the loaded configuration, except
        /// GeneralAlarmManager, which is always started. StartAlarm rethrows, so a failing Init
        /// stops every alarm later in this sequence from being started.
        /// </summary>
        public void StartAlarms()
        {
            StartAlarm(_systemAlarms[EAlarams.EventViewer], AlarmsConfig.eventViewer.isOn);
            StartAlarm(_systemAlarms[EAlarams.EventViewerPastHours], AlarmsConfig.eventViewerPastHours.isOn);
            StartAlarm(_systemAlarms[EAlarams.PerformanceCounter], AlarmsConfig.performanceCounters.isOn);
            StartAlarm(_systemAlarms[EAlarams.Service], AlarmsConfig.services.isOn);
            StartAlarm(_systemAlarms[EAlarams.GeneralAlarmManager], true);
        }

        /// <summary>
        /// Any exception from disposal is logged and swallowed, so Dispose never throws to its
        /// caller.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);  
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in Dispose");
            }            
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Dispose all alarms
                    foreach (var alarm in _systemAlarms.Values)
                    {
                        // DisposeAlarm catches errors per alarm, so one alarm that fails to
                        // dispose does not stop the rest from being disposed.
                        DisposeAlarm(alarm);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex, "error in Dispose");
                }
            }
        }
        #endregion
        #region private functions
        /// <summary>
        /// Only calls Init, and only when the configuration flag is true and the alarm is not null;
        /// errors are logged and rethrown.
        /// </summary>
        private void StartAlarm(IAlarm alarm, bool isOn)
        {
            try
            {
                if (isOn && alarm != null)
                {                   
                    alarm.Init();
                }
            }
            catch (Exception ex)
            {                
                log.Error(ex, "error in StartAlarm");                
                throw;
            }
        }

        private void DisposeAlarm(IAlarm alarm)
        {
            try
            {
                if (alarm != null)
                {                    
                    alarm.Dispose();
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in DisposeAlarm");
            }
        }                
   
        private void InitAlarmsConfig()
        {
            try
            {
                var xmlSerializer = new XmlSerializer(typeof(AlarmsConfig));
                string server = AppConfig.Instance.SystemConfig.ServerType;
                // The file name comes from the server type; for example, a ServerType of "Sample"
                // gives Config\Sample.xml on Windows, resolved against the process's current
                // directory.
                string filePath = Path.Combine(c_ConfigFolder, server + ".xml");                
                
                // If the server-specific file is absent, Virtual.xml is used instead; if that is
                // missing too, opening the FileStream throws and the error is logged and rethrown.
                if (!File.Exists(filePath))
                {
                    log.Warn("Controller: InitAlarmsConfig {0} not found!!. Using Virtual.xml instead.", filePath);
                    filePath = Path.Combine(c_ConfigFolder, "Virtual.xml");     
                }
                
                using (var fs = new FileStream(filePath, FileMode.Open))
                {
                    AlarmsConfig = (AlarmsConfig)xmlSerializer.Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in InitAlarmsConfig");
                throw;
            }
        }

        private void WriteConfigToFile()
        {
            try
            {   
                var xmlSerializer = new XmlSerializer(typeof(AlarmsConfig));    
                using (var sww = new StringWriter())
                {
                    using (var writer = XmlWriter.Create(sww))
                    {
                        xmlSerializer.Serialize(writer, AlarmsConfig);
                        var xml = sww.ToString();                        
                        File.WriteAllText(Path.Combine(c_ConfigFolder, AppConfig.Instance.SystemConfig.ServerType + ".xml"), xml, System.Text.Encoding.UTF8);
                    }
                }
            }
            catch (Exception ex)
            {                
                log.Error(ex, "error in InitAlarmsConfig");
                throw;
            }
        }
        #endregion

    }
}
