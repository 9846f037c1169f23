/*
 * Gathers runtime status for one Windows service. Setting ServiceName looks up the service
 * executable through RegUtil, reads that file's version info, finds the running process by its
 * original name, and records the process start time, using WMI when Process.StartTime fails. Other
 * members then look up the process by that same name to read memory, thread and handle counts, and
 * GetAsArray collects these values into a dictionary keyed by XmlElements names. ServiceName must
 * therefore be set before the other members return useful data. Global gives lazy access to a
 * shared instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.CompilerServices;

namespace F2MHelper
{
    public class StatusBase:ABase
    {
        /// <summary>
        /// Backing field for Global; reads and writes of the property are guarded by a lock on
        /// typeof(StatusBase).
        /// </summary>
        protected static StatusBase global;
        protected string app_version;
        protected string dll_version;
        protected FileVersionInfo _INFO;
        protected string _ServiceName;
        protected string _ProcessOriginalName;
        protected string _ProcessPath;
        /// <summary>
        /// DateTime.MinValue here means the start time is unknown; UpTime reports "0" for it.
        /// </summary>
        private DateTime _START_TIME;

        public StatusBase():base()
        {
            Init();
        }
        /// <summary>
        /// Stores the version of the assembly that contains this class. If that fails, the error is
        /// logged and dll_version stays null.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            try
            {
                dll_version= System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
            catch (Exception e)
            {
                logger.Error("Failed to init. Error: '{0}'.", e.Message);
            }


        }
        /// <summary>
        /// Counts only the immediate subdirectories of root. If enumeration throws, for example
        /// because the directory is missing or access is denied, the error is logged as a warning
        /// and 0 is returned.
        /// </summary>
        protected int RootLength(string root)
        {
            try
            {
                return Directory.GetDirectories(root).Length;
            }
            catch (Exception e)
            {
                logger.Warn("Failed to get status folders count into directory {0}. Error: {1}.", root, e.Message);
            }
            return 0;
        }
        public static  StatusBase Global
        {
            get
            {
                // The lock ensures that concurrent first callers create only one instance.
                lock (typeof(StatusBase)) {
                    if (global == null)
                    {
                        
                        // An instance created here has no ServiceName, so its process-related
                        // members stay empty until one is assigned.
                        global = new StatusBase();
                    }
                }
                return global;
            }
            set
            {
                lock (typeof(StatusBase))
                {
                    global = value;
                }

            }
        }
        public string DllVersion { get { return dll_version; } }
        /// <summary>
        /// Synchronized accessors lock on the instance, so a reader never sees a half-written
        /// DateTime.
        /// </summary>
        public DateTime StartTime
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            { return _START_TIME; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { 
                _START_TIME = value; }
        }
        /// <summary>
        /// Builds "D day(s), " only when at least one whole day has passed, then adds hours,
        /// minutes and seconds, each passed through Utils.GetValidDayOrTimeFormat. For example, 1
        /// day gives the prefix "1 day, " and 3 days gives "3 days, ". Returns an empty string if
        /// formatting throws.
        /// </summary>
        public string UpTime
        {
           [MethodImpl(MethodImplOptions.Synchronized)]
           get{

                try
                {
                    // MinValue is the value ServiceName stores when no start time could be found.
                    if (StartTime.Equals(DateTime.MinValue))
                    {
                        return "0";
                    }
                    TimeSpan span = DateTime.Now.Subtract(StartTime);
                    StringBuilder builder = new StringBuilder();
                    if (span.Days > 0)
                    {
                        builder.Append(Utils.FormatString("{0} day{1}, ", new object[] { span.Days, (span.Days > 1) ? "s" : "" }));
                    }
                    builder.Append(Utils.GetValidDayOrTimeFormat(span.Hours));
                    builder.Append(":");
                    builder.Append(Utils.GetValidDayOrTimeFormat(span.Minutes));
                    builder.Append(":");
                    builder.Append(Utils.GetValidDayOrTimeFormat(span.Seconds));
                    return builder.ToString();
                }

                catch(Exception ex)
                {
                    logger.Error("Failed to calculate service up time. Error: '{0}'.", ex.Message);
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Asks Utils for the state of whatever ServiceName currently holds. No cached value is
        /// involved.
        /// </summary>
        public string State
        {
            get
            {
                return Utils.GetServiceState(this.ServiceName);
            }
        }
        public string ServiceName
        {
            get { return _ServiceName; }
            // Assigning a name runs the whole discovery chain in order: exe path, version info,
            // process name, process ID, start time. A null or empty name only clears the field and
            // leaves the earlier derived values in place.
            set {
                this._ServiceName = value;
                if (!string.IsNullOrEmpty(_ServiceName))
                {
                    // The ProcessPath setter also fills ProcessFileName and
                    // ProcessFileNameNoExtension, which ProcessOriginalName may need below.
                    this.ProcessPath = RegUtil.GetServiceExePath(_ServiceName);
                    // Starts as MinValue, so any failure below still results in the "unknown"
                    // start time.
                    DateTime startTime=DateTime.MinValue;
                    try
                    {
                        // GetVersionInfo throws if the path is null or the file does not exist.
                        // The catch below then handles it, and the process is not looked up.
                        _INFO = FileVersionInfo.GetVersionInfo(ProcessPath);
                        if (null == _INFO)
                        {
                            logger.Warn("File {0} version info NUL !!!!!!!!!!", ProcessPath);
                           
                        }
                        else
                        {
                            // VersionInfo returns the _INFO that was just assigned.
                            this.app_version = VersionInfo.ProductVersion;
                            logger.Info("Process: {0}. Product Version: '{1}'. {2}\\tVersion info: '{3}'", new object[] { ProcessPath, app_version, Environment.NewLine, _INFO.ToString() });
                        }
                         // This must come after _INFO is set, because ProcessOriginalName is
                         // derived from its OriginalFilename.
                         Process proc = Utils.GetProcess(ProcessOriginalName);
                         if (proc!=null && proc.Id >0)
                         {
                             ProcessID = proc.Id;
                             logger.Info("File {0} process ID: '{1}'. Name: {2}", ProcessPath, ProcessID, ProcessOriginalName);

                             // ProcessID is assigned first because the WMI fallback inside
                             // GetProcessTime queries by that ID.
                             startTime = GetProcessTime(proc);
                         }
                         else
                         {
                             logger.Warn("Process <{0}> is not found.", ProcessOriginalName);
                         }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Failed to get process: '{0}' properties. Error: '{1}'.", _ServiceName, e.Message);
                    }
                    // Assigned even after an exception, so a start time belonging to a previously
                    // named service does not remain.
                    this.StartTime = startTime;
                } 
            }
        }

       
        /// <summary>
        /// Process.StartTime can throw, for example when access to the process is denied or the
        /// process has exited. In that case the WMI lookup is tried.
        /// </summary>
        protected DateTime GetProcessTime(Process proc )
        {
            try
            {
                DateTime proc_time = proc.StartTime;
                logger.Info("Start time from Process class of the : {0} = {1}.",ProcessOriginalName, proc_time.ToString());
                return proc_time;
            }
            catch (Exception e)
            {

                logger.Error("Failed to get process start time : '{0}' properties. Error: '{1}'.", ProcessOriginalName, e.Message);
            }
            return GetManagementObjectTime();
        }
        /// <summary>
        /// Runs only when ProcessID is above 0. It queries the local root\CIMV2 namespace for the
        /// Win32_Process with that ID and converts its DMTF-format CreationDate. Any other result
        /// count, or an exception, returns MinValue.
        /// </summary>
        protected DateTime GetManagementObjectTime()
        {
            try
            {

                if (ProcessID>0)
                {
                    logger.Warn("Failed to get the start time from process. Try to get from Win32 Windows WMI. Serviec: {0}", ProcessOriginalName);
                    String queryString =
                        "select CreationDate from Win32_Process where ProcessId='" + ProcessID + "'";

                    SelectQuery query = new SelectQuery(queryString);

                    ManagementScope scope =
                     new ManagementScope("\\\\.\\root\\CIMV2");

                    ManagementObjectSearcher searcher =
                        new ManagementObjectSearcher(scope, query);

                    ManagementObjectCollection res_processes = searcher.Get();
                    // Exactly one match is required. Zero or several matches fall through to the
                    // warning and MinValue.
                    if (res_processes.Count == 1)
                    {
                        logger.Info("Found process {0} by process ID: '{1}'", ProcessOriginalName, ProcessID);
                        foreach (ManagementObject m in res_processes)
                        {

                            DateTime res_start = ManagementDateTimeConverter.ToDateTime(m["CreationDate"].ToString());
                            logger.Info("Start time from ManagementObject[CreationDate] of the : {0} = {1}.",ProcessOriginalName, res_start.ToString());
                            return res_start;

                        }
                    }
                    logger.Warn("Not found single process {0} by process ID: '{1}'. COUNT = {2}", ProcessOriginalName, ProcessID,res_processes.Count);
                }
             
            }
            catch (Exception e)
            {

                logger.Error("Failed to get ManagementObject[CreationDate] start time : '{0}' properties. Error: '{1}'.", ProcessOriginalName, e.Message);
            }
            logger.Warn("Failed to get Start time of the <{0}> . Use default DateTime.MinValue {1}.", ProcessOriginalName,DateTime.MinValue.ToString());
            return DateTime.MinValue;
        }
        public FileVersionInfo VersionInfo { get { return _INFO; } }
        /// <summary>
        /// Derived once and cached. If OriginalFilename is "Svc.exe", the name becomes "Svc". If
        /// OriginalFilename is empty, the file name without its extension is used.
        /// Process.GetProcessesByName and the performance counter below both expect the name
        /// without ".exe".
        /// </summary>
        public string ProcessOriginalName
        {
            get {
                try
                {
                    // Until version info has been read, this returns null. After a value is
                    // cached, it is kept even if ServiceName later changes.
                    if (string.IsNullOrEmpty(_ProcessOriginalName) && this._INFO != null)
                    {

                        string p_name = this._INFO.OriginalFilename;
                        if (string.IsNullOrEmpty(p_name))
                        {

                            logger.Warn("Not defined process original name into File info details: {0}, set as file name: '{1}'", ProcessPath, ProcessFileNameNoExtension);
                            p_name = ProcessFileNameNoExtension;
                        }
                        if (p_name.EndsWith(".exe"))
                        {
                            p_name = p_name.Replace(".exe", "");
                        }
                        if (p_name.EndsWith(".EXE"))
                        {
                            p_name = p_name.Replace(".EXE", "");
                        }

                        this._ProcessOriginalName = p_name;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to validate process original name. Error: '{0}'.", e.Message);
                }
                return _ProcessOriginalName; } }


        /// <summary>
        /// Stays 0 when no matching process was found.
        /// </summary>
        public int ProcessID { get; protected set; }
        public string Version
        {
            get
            {
                return app_version;
            }
           
        }
        public string ProcessFileName { get; protected set; }
        public string ProcessFileNameNoExtension { get; protected set; }
        /// <summary>
        /// The setter splits the path into file name and extensionless name. Path errors are
        /// logged, and the earlier names are kept.
        /// </summary>
        public string ProcessPath {

            get
            {
                return _ProcessPath;
            }
            protected set
            {
                this._ProcessPath = value;
                if (!string.IsNullOrEmpty(_ProcessPath))
                {
                    try
                    {
                        this.ProcessFileName = Path.GetFileName(_ProcessPath);
                        logger.Debug("Process file name: '{0}'", ProcessFileName);
                        this.ProcessFileNameNoExtension = Path.GetFileNameWithoutExtension(_ProcessPath);
                        logger.Debug("Process file name with no extension: '{0}'", ProcessFileNameNoExtension);
                    }
                    catch (Exception e)
                    {

                       logger.Error("Failed to get process file name and no extension name. Error:  '{0}'", e.Message);
                    }
                }

            }
        
        }
        /// <summary>
        /// Reads the "Working Set - Private" counter for the instance named ProcessOriginalName.
        /// RawValue is in bytes and is divided by 1024 to give kilobytes, so 52,428,800 bytes
        /// returns 51,200. Returns 0 when the name is empty or the counter throws.
        /// </summary>
        public long  GetWorkingSet()
        {
            if (!string.IsNullOrEmpty(this.ProcessOriginalName))
            {
                try
                {
                    PerformanceCounter memSizeCounter = new PerformanceCounter("Process", "Working Set - Private", this.ProcessOriginalName);
                    if (null != memSizeCounter)
                    {
                        return memSizeCounter.RawValue / 1024;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to calculate the process '{0}' working set value. Error: '{1}.'", ServiceName, e.Message);
                }
            }
            return 0;
        }
        /// <summary>
        /// Returns bytes, not kilobytes, taken from the first process with this name. Returns 0
        /// when no process matches or the lookup fails.
        /// </summary>
        public long GetPrivateMemory()
        {
            if (!string.IsNullOrEmpty(this.ProcessOriginalName))
            {
                try
                {
                   

                    Process[] processes = Process.GetProcessesByName(this.ProcessOriginalName);
                    if (null!=processes && processes.Length>0)
                    {
                        return processes[0].PrivateMemorySize64;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to calculate the process '{0}' working set value. Error: '{1}.'", ServiceName, e.Message);
                }
            }
            return 0;
        }
        /// <summary>
        /// Thread count of the first process with this name, or 0 when none is found or the lookup
        /// throws.
        /// </summary>
        public int GetThreads()
        {

            if (!string.IsNullOrEmpty(this.ProcessOriginalName))
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName(this.ProcessOriginalName);
                    if (null != processes && processes.Length > 0)
                    {
                        if (processes[0].Threads!=null)
                        return processes[0].Threads.Count;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to calculate the process '{0}' threads count. Error: '{1}.'", ServiceName, e.Message);
                }
            }
            return 0;
        }
        /// <summary>
        /// Handle count of the first process with this name, or 0 when none is found or the lookup
        /// throws.
        /// </summary>
        public int GetHandle()
        {
            if (!string.IsNullOrEmpty(this.ProcessOriginalName))
            {
                try
                {
                       Process[] processes = Process.GetProcessesByName(this.ProcessOriginalName);
                    if (null != processes && processes.Length > 0)
                    {
                        
                        return processes[0].HandleCount;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Failed to get the process '{0}' handle value. Error: '{1}.'", ServiceName, e.Message);
                }
            }
            return 0;
        }
        /// <summary>
        /// Each key is an XmlElements member name, and every Add uses a different key. If a step
        /// throws, the entries added so far are still returned.
        /// </summary>
        public Dictionary<string,object> GetAsArray()
        {
            Dictionary<string, object> dictionary = new Dictionary<string, object>();
            try
            {
                dictionary.Add(XmlElements.serviceName.ToString(), ServiceName);
                dictionary.Add(XmlElements.version.ToString(), Utils.GetString(Version, ""));
                string sTime = null;
                
                // '/' in a custom format is replaced by the current culture's date separator. The
                // unknown start time MinValue formats as day 1, month 01, year 0001, 00:00:00.
                sTime = this.StartTime.ToString("d/MM/yyyy, HH:mm:ss");

                dictionary.Add(XmlElements.startTime.ToString(), Utils.GetString(sTime, ""));
                dictionary.Add(XmlElements.uptime.ToString(), Utils.GetString(UpTime, ""));
                // Memory values go through Utils.GetString, while threads and handles go through
                // Utils.GetInt.
                dictionary.Add(XmlElements.privateMemory.ToString(), Utils.GetString(GetPrivateMemory(), ""));
                dictionary.Add(XmlElements.workingSet.ToString(), Utils.GetString(GetWorkingSet(), ""));
                dictionary.Add(XmlElements.threads.ToString(), Utils.GetInt(GetThreads(), 0));
                dictionary.Add(XmlElements.handles.ToString(), Utils.GetInt(GetHandle(), 0));
            }
            catch (Exception e)
            {
                logger.Error("Failed to fill dictionary. Error: '{0}'.", e.Message);
            }
            return dictionary;
        }
    }
}
