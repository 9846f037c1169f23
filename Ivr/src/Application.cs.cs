/*
 * Runs the IVR process lifecycle. Start hooks process-wide exception handlers and claims a
 * machine-wide mutex so only one instance runs. It then builds and starts each subsystem in a
 * fixed order. Many subsystems are constructed with this instance, so when one is built only the
 * components created before it are reachable through the properties. Most startup failures are
 * logged as fatal and rethrown, which aborts Start; the SIP, Lync and fax priority steps only log.
 * AllowIncomingCalls becomes true only at the end of Start. Stop clears it, marks IsTerminating
 * and stops the components in a set order, ending with the SQL context.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Ivr.Acd;
using Ivr.Common.Config;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.DbServices;
using Ivr.IvrTree;
using Ivr.License;
using Ivr.MongoDbServices;
using Ivr.Platform;
using Ivr.Platform.Lync;
using Ivr.Platform.Sip;
using Ivr.RestStatusApi;
using Ivr.Scripting;
using Ivr.ServiceInterface;
using Ivr.TestCall;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Microsoft.Win32;
using System.Threading.Tasks;
using NLog;
using ServiceStack.WebHost.Endpoints.Support;

namespace Ivr
{
    /// <summary>
    /// Holds one instance of each subsystem. Program creates it for console and metadata runs, and
    /// IvrService creates it when running as a Windows service.
    /// </summary>
    class Application
    {
        /// <summary>
        /// Assigned in VerifyOneInstanceRunning. Nothing here releases it, so ownership lasts until
        /// the owning thread or the process ends.
        /// </summary>
        private static Mutex s_singleInstance;
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Uninstall subkey probed under both SOFTWARE and SOFTWARE\Wow6432Node by
        /// IsDrariviaFaxInstalled.
        /// </summary>
        private const string s_drariviaFaxUninstallKeySuffix = @"Microsoft\Windows\CurrentVersion\Uninstall\{D0E58E6B-53C7-4DF1-9E7F-A392AFF4D4DB}_is1";
        private const string s_ivrUninstallKeySuffix = @"Microsoft\Windows\CurrentVersion\Uninstall\{AFB5AA14-9D6B-44D8-8AE1-AD284166C744}_is1";
        /// <summary>
        /// Key that DontIgnoreOurUnhandledUcmaException puts into Exception.Data. When the key is
        /// present, UcmaUnhandledExceptionHandler rethrows the exception instead of reporting it as
        /// ignored.
        /// </summary>
        private const string s_customExceptionDontIgnoreKey = "DontIgnoreMe";
        
        private TimerWheel _timerWheel;
        private LanguageAndVoice _languageAndVoice;
        private LyncPlatform _lyncPlatform;
        private SipPlatformManager _sipPlatformManager;
        private RestServices _restServices;
        private DbServices.Context _dbContext;
        private MongoDbService _mongoDbServices;
        private AgentPool _acdAgentPool;
        private AcdQueueManager _acdQueueManager;
        /// <summary>
        /// Set to true by Stop and never reset.
        /// </summary>
        private bool _isTerminating;
        private BackupHandler _backupHandler;
        private LicenseAutonomic _license;
        private ActivityLogger _activityLogger;
        private CdrHandler _cdrHandler;
        private TestCallResultCollection _testCallResultCollection;
        private ScriptErrorLogger _scriptErrorLogger;
        private MusicOnHoldManager _mohManager;
        private LicenseCheck _licenseCheck;
        private DnsSrvCachedResolver _dnsSrvCacheResolver;
        private AlarmsManager _alarmsManager;

        /// <summary>
        /// IvrService.OnStart assigns this before calling Start. It stays null in console and
        /// metadata runs. A non-empty value makes Start prune the console and debugger loggers, and
        /// StopMyService uses it as the service name passed to sc.
        /// </summary>
        public static string ServiceName;

        #region Properties

        public TimerWheel TimerWheel
        {
            get {return _timerWheel;}
        }

        public LanguageAndVoice LanguageAndVoice
        {
            get { return _languageAndVoice; }
        }

        public LyncPlatform LyncPlatform
        {
            get { return _lyncPlatform; }
        }

        public SipPlatformManager SipPlatformManager
        {
            get { return _sipPlatformManager; }
        }

        public RestServices RestServices
        {
            get { return _restServices; }
        }

        public DbServices.Context DbContext
        {
            get { return _dbContext; }
        }

        public MongoDbService MongoDb
        {
            get { return _mongoDbServices; }
        }

        public AgentPool AcdAgentPool
        {
            get { return _acdAgentPool; }
        }

        public AcdQueueManager AcdQueueManager
        {
            get { return _acdQueueManager; }
        }

        public LicenseAutonomic License
        {
            get { return _license; }
        }

        public ActivityLogger ActivityLogger
        {
            get { return _activityLogger; }
        }

        public TestCallResultCollection TestCallResultCollection
        {
            get { return _testCallResultCollection; }
        }

        public ScriptErrorLogger ScriptErrorLogger
        {
            get { return _scriptErrorLogger; }
        }

        public MusicOnHoldManager MusicOnHoldManager
        {
            get { return _mohManager; }
        }

        public LicenseCheck LicenseCheck
        {
            get { return _licenseCheck; }
        }

        public DnsSrvCachedResolver DnsSrvCachedResolver
        {
            get { return _dnsSrvCacheResolver; }
        }

        public AlarmsManager AlarmsManager
        {
            get {return _alarmsManager;}
        }

        /// <summary>
        /// True only once Start has run to its last line. Stop sets it back to false before
        /// anything is stopped.
        /// </summary>
        public bool AllowIncomingCalls { get; set; }

        public bool IsTerminating
        {
            get { return _isTerminating; }
        }

        #endregion

        /// <summary>
        /// Each step may depend on the ones above it, so reordering is risky. For example, the DB
        /// validator is attached before _dbContext.Start, and the ACD pool is started before the
        /// queue manager is built. When a step rethrows, the components already started keep
        /// running, every field after that step stays null, and the exception reaches the caller
        /// (the console loop in Program, or OnStart in IvrService).
        /// </summary>
        public void Start()
        {
            // Only logs the exception; it does not keep the runtime from terminating. In console
            // mode, Program's own handler is also subscribed.
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            // ServiceName is empty in console mode, so the console logging targets stay in place
            // there.
            if (!string.IsNullOrEmpty(ServiceName))
            {
                // If running as service then remove all instances of console & debugger logger
                RemoveUnnecessaryServiceLoggers();
            }

            string location = Assembly.GetExecutingAssembly().Location;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            log.Info("================= Starting '{0}' version '{1}' =================", location, version);
            log.Info(Program.art);

            // First of all verify no other instance of IVR is running
            VerifyOneInstanceRunning();

            // Enable Task exception builtin catching
            TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

            // Have to be here
            InitUcmaUnhandledExceptionHandler();

            try
            {
                _alarmsManager = new AlarmsManager();
                _alarmsManager.Init();
            }
            catch (Exception ex)
            {
                log.FatalException("Error starting Alarms manager", ex);
                throw ex;
            }

            // Created before the license and the platforms, so it is already available through the
            // TimerWheel property when they are constructed with this.
            _timerWheel = new TimerWheel();

            // License works with DB , thus init db first + in case we want to send license do not wait for DB start up
            try
            {
                _license = new LicenseAutonomic(this);
                _license.Start();
            }
            catch (Exception ex)
            {
                log.FatalException("License error", ex);
                throw;
            }

            try
            {
                // We have to use licenseCheck in db service context before we start it
                _licenseCheck = new LicenseCheck(IvrLicenseManager.LicenseManager);
            }
            catch (Exception ex)
            {
                log.FatalException("Failed to init LicenseCheck", ex);
                throw;
            }

            try
            {
                InitLanguageAndVoice();
            }
            catch (Exception ex)
            {
                // Idiot check: Tell that the speech has probably failed!
                log.FatalException("Error initializing Speech recognizer/synthesizer. Are they installed?", ex);
                throw;
            }

            try
            {
                // Runs after InitLanguageAndVoice has written the default language and voice into
                // the global config.
                IvrConfigMetadata.Verify();
            }
            catch (Exception ex)
            {
                log.FatalException("Metadata validation error", ex);
                throw;
            }

            try
            {
                _dbContext = new DbServices.Context();
                // The validator is attached before _dbContext.Start (further down), so it is in
                // place for anything that Start triggers.
                _dbContext.IvrValidateEvent += IvrCreateAndVerify.IvrValidator;
            }
            catch (Exception ex)
            {
                log.FatalException("Error initializing DB context", ex);
                throw ex;
            }

            try
            {
                _backupHandler = new BackupHandler(ServiceName);
                _backupHandler.Start();
            }
            catch (Exception ex)
            {
                log.FatalException("error starting backup handler, no backups will be performed.", ex);
                throw ex; // Terminate ASAP, IVR is not usable without two DB connections
            }

            try
            {
                _dbContext.Start();
            }
            catch (Exception ex)
            {
                log.FatalException("error dbContext.Start", ex);
                throw ex; // Terminate ASAP, IVR is not usable without two DB connections
            }

            // Init CDR logging if requested
            if (AppConfig.Instance.SystemConfig.generateCDR)
            {
                try
                {
                    _mongoDbServices = new MongoDbService(AppConfig.Instance.MongoDBConfig);
                    _mongoDbServices.Start();
                }
                catch (Exception ex)
                {
                    log.FatalException("error Mongo DB Start", ex);
                    throw ex; // Terminate ASAP, IVR is not usable without two DB connections
                }
            }

            _dnsSrvCacheResolver = new DnsSrvCachedResolver();

            // Start platform for music-on-hold here
            try
            {
                _mohManager = new MusicOnHoldManager(this);
            }
            catch (Exception ex)
            {
                log.FatalException("Error starting MOH manager", ex);
                throw ex;
            }
            
            // Init SIP platform (hold your breath here)
            // SIP even takes precedence over Lync as desk-phone registration is done first
            // in case several platforms are configured
            try
            {
                _sipPlatformManager = new SipPlatformManager(this);
                // Wait blocks Start until every SIP platform has finished starting. A failure
                // arrives wrapped in an AggregateException and is only logged, so startup
                // continues without SIP.
                _sipPlatformManager.StartAsync().Wait();
            }
            catch (Exception ex)
            {
                log.WarnException("Error initializing SIP platforms. Check DB setting.", ex);
            }

            // Initialize Lync platform
            try
            {
                _lyncPlatform = new LyncPlatform(this);
                _lyncPlatform.StartAsync().Wait();

                log.Info("Lync Platform initialized OK");
            }
            catch (Exception)
            {
                if (_sipPlatformManager.SipPlatformsCount == 0)
                {
                    log.Warn("Failed to initialize Lync platform and any other SIP interface.\n"
                        +"If Lync connectivity is required then re-run IVR activation script and restart IVR\n"
                        +"If SIP interface connectivity is required then add it using IVR management application"
                        );
                }
            }

            // Start activity logger: Each application instance writes a record every so often
            // to indicate its being working
            try
            {
                _activityLogger = new ActivityLogger(this);
                _activityLogger.Start();
            }
            catch (Exception ex)
            {
                log.FatalException(ex, "Error initializing activity logger");
                throw;
            }

            // Init Acd (not dependent on UI)
            try
            {
                // The pool is started before the queue manager is constructed, so that constructor
                // can already reach a running pool through AcdAgentPool.
                _acdAgentPool = new AgentPool(this);
                _acdAgentPool.Start();

                _acdQueueManager = new AcdQueueManager(this);
            }
            catch (Exception ex)
            {
                log.FatalException("Error initializing ACD", ex);
                throw;
            }

            // Init CDR logging handler if requested
            if (AppConfig.Instance.SystemConfig.generateCDR)
            {
                try
                {
                    _cdrHandler = new CdrHandler(this);
                    _cdrHandler.Start();
                }
                catch (Exception ex)
                {
                    log.FatalException(ex, "Error initializing CDR handler");
                    throw;
                }
            }

            
            try
            {
                _testCallResultCollection = new TestCallResultCollection(); 
            }
            catch (Exception ex)
            {
                log.FatalException("Error starting TestCallResultCollection", ex);
                throw ex;
            }
            
            try
            {
                _scriptErrorLogger = new ScriptErrorLogger(this);
            }
            catch (Exception ex)
            {
                log.FatalException("Error initializing ScriptErrorLogger", ex);
                throw;
            }

            try
            {
                // Important register this class as part of our rest services interface!
                _restServices = new RestServices();
                // This instance is registered, and the route handler is subscribed, before
                // _restServices.Start, so both are in place if Start raises RegisterRoutes.
                _restServices.AppHost.Register(this);
                _restServices.AppHost.RegisterRoutes += AppHostRegisterRoutes;
                _restServices.Start();

                log.Info("Started REST Services");
            }
            catch (Exception ex)
            {
                log.FatalException("Error starting Rest Services", ex);
                throw ex;
            }

            // Do this if Fax is installed
            try
            {
                // This step is not fatal. IsDrariviaFaxInstalled and
                // RaiseProcessPriorityIfFaxInstalled catch their own errors, and this catch only
                // logs.
                RaiseProcessPriorityIfFaxInstalled();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error raising IVR priority due to fax install");
            }
            
            AllowIncomingCalls = true;
        }

        /// <summary>
        /// Only logs the exception. e.IsTerminating is included in the message to show whether the
        /// runtime will end the process.
        /// </summary>
        private void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            if (null != ex)
            {
                log.FatalException(ex, "Unhandled exception. Terminating: '{0}'", e.IsTerminating);
            }
            else
            {
                string msg = "Unhandled exception without exception?";
                log.Fatal(msg);
            }
        }

        /// <summary>
        /// Registers UcmaUnhandledExceptionHandler with UCMA for exceptions raised on its
        /// thread-pool callbacks. That handler either rethrows or returns true, which it logs as
        /// ignoring the exception.
        /// </summary>
        private static void InitUcmaUnhandledExceptionHandler()
        {
            UnhandledExceptionManager.VerifyAndIgnoreUnhandledThreadPoolException = UcmaUnhandledExceptionHandler;
        }

        /// <summary>
        /// Call this on an exception before it escapes a UCMA thread-pool callback, so that the
        /// exception is rethrown rather than ignored. Exception.Data.Add throws ArgumentException
        /// if the key is already there, so tagging the same exception twice fails.
        /// </summary>
        public static void DontIgnoreOurUnhandledUcmaException(Exception ex)
        {
            ex.Data.Add(s_customExceptionDontIgnoreKey, "true");
        }

        /// <summary>
        /// Builds one message that walks the InnerException chain. For an exception A with inner B,
        /// the message is the header, A's stack trace, "Inner exception :", then B's stack trace.
        /// For each RealTimeException in the chain, a "Detected at:" line with its
        /// DetectionStackTrace is added after its trace.
        /// </summary>
        private static bool UcmaUnhandledExceptionHandler(Exception ex, WaitCallback method, object state)
        {
            StringBuilder sb = new StringBuilder("Unhandled UCMA threadpool exception at:");

            Exception iter = ex;
            while (iter != null)
            {
                sb.AppendLine(iter.StackTrace);

                RealTimeException rte = iter as RealTimeException;
                if (rte != null)
                {
                    sb.Append("Detected at: ");
                    sb.AppendLine(rte.DetectionStackTrace);
                }

                iter = iter.InnerException;

                if (iter != null)
                {
                    sb.Append("Inner exception :");
                }
            }

            log.ErrorException(sb.ToString(), ex);

            // Did anyone request not ignoring?
            if (ex.Data.Contains(s_customExceptionDontIgnoreKey))
            {
                log.Fatal("Not ignoring this exception!");
                throw ex;
            }

            // Base on known exception ignore
            log.Error("Ignoring this exception");
            return true;
        }

        /// <summary>
        /// Init must run before the DefaultInstalled values are read. Both Start and
        /// PrintConfigMetadata call this.
        /// </summary>
        private void InitLanguageAndVoice()
        {
            _languageAndVoice = new LanguageAndVoice();
            _languageAndVoice.Init();

            AppConfig.Instance.IvrGlobalConfig.SetDefaultLanguage(_languageAndVoice.DefaultInstalledLanguage);
            AppConfig.Instance.IvrGlobalConfig.SetDefaultVoiceName(_languageAndVoice.DefaultInstalledVoiceName);
        }

        /// <summary>
        /// Keeps only FileTarget and EventLogTarget instances, whether direct or wrapped one level
        /// deep, and removes every other named target from every logging rule. For example, a
        /// wrapper around a FileTarget stays, while a wrapper around a console target is removed.
        /// Flush runs first so buffered messages still reach the targets that are about to be
        /// removed. Assigning Configuration back makes NLog apply the change.
        /// </summary>
        private void RemoveUnnecessaryServiceLoggers()
        {
            LogManager.Flush();

            NLog.Config.LoggingConfiguration configuration = LogManager.Configuration;

            List<NLog.Targets.Target> ListToRemove = new List<NLog.Targets.Target>();

            foreach (NLog.Targets.Target target in configuration.ConfiguredNamedTargets)
            {
                if (target is NLog.Targets.FileTarget || target is NLog.Targets.EventLogTarget)
                    continue;

                var wrapperTarget = target as NLog.Targets.Wrappers.WrapperTargetBase;
                if (wrapperTarget != null)
                {
                    var internalTarget = wrapperTarget.WrappedTarget;

                    if (internalTarget != null &&
                        (internalTarget is NLog.Targets.FileTarget || internalTarget is NLog.Targets.EventLogTarget))
                    {
                        continue;
                    }
                }

                ListToRemove.Add(target);
            }

            foreach (NLog.Config.LoggingRule loggingRule in configuration.LoggingRules)
            {
                foreach (NLog.Targets.Target target in ListToRemove)
                {
                    try
                    {
                        // An ArgumentException from one removal is ignored, so the remaining
                        // targets and rules are still processed.
                        loggingRule.Targets.Remove(target);
                    }
                    catch (ArgumentException)
                    {
                    }
                }
            }

            LogManager.Configuration = configuration;
            log.Debug("Removed all unnecessary service Nlog targets");
        }

        /// <summary>
        /// Assumes the sender is the AppHost that raised RegisterRoutes. The cast uses as, so any
        /// other sender yields null.
        /// </summary>
        private void AppHostRegisterRoutes(object sender, EventArgs e)
        {
            AppHost appHost = sender as AppHost;

            // This is a bit awkward, but it works
            appHost.RegisterService(typeof(AgentsStatusService));
            RestStatusApiHelper.RegisterAndVerify(appHost);

            log.Info("AppHostRegisterRoutes");
        }

        /// <summary>
        /// All calls share one try block, so an exception from any Stop skips every component after
        /// it and is only logged. Fields that are still null, because Start failed early or CDR is
        /// disabled, are skipped.
        /// </summary>
        public void Stop()
        {
            log.Info("Stopping application");

            // Both flags are set before anything is stopped, so components that check them see the
            // shutdown while the teardown runs.
            _isTerminating = true;
            AllowIncomingCalls = false;

            try
            {
                // Either AcdAgentPool or AcdQueueManager ... (must be here, breaks all other cleanups)
                if (_acdAgentPool != null)
                    _acdAgentPool.Stop();

                if (_lyncPlatform != null)
                    _lyncPlatform.Stop();

                if (_sipPlatformManager != null)
                    _sipPlatformManager.Stop();

                if (_activityLogger != null)
                    _activityLogger.Stop();

                if (_cdrHandler != null)
                    _cdrHandler.Stop();

                if (_restServices != null)
                    _restServices.Stop();

                if (_backupHandler != null)
                    _backupHandler.Stop();

                if (_mongoDbServices != null)
                    _mongoDbServices.Stop();

                if (_dbContext != null)
                    _dbContext.Stop();
            }
            catch (Exception ex)
            {
                log.ErrorException("Error stopping IVR", ex);
            }
        }

        /// <summary>
        /// SetObserved runs before logging. The loop then follows InnerException, which for an
        /// AggregateException is only its first inner exception. For example, an aggregate holding
        /// X, where X wraps Y, logs the aggregate, then X, then Y.
        /// </summary>
        private void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            e.SetObserved();
            log.ErrorException("Unhandled TaskScheduler exception", e.Exception);

            Exception iter = e.Exception.InnerException;
            while (iter != null)
            {
                log.ErrorException(iter, "Unhandled exception at:\r\n{0}", iter.StackTrace);
                iter = iter.InnerException;
            }
        }

        /// <summary>
        /// Launches sc with "stop &lt;ServiceName&gt;". WaitForExit waits only for the sc process
        /// to end.
        /// </summary>
        public void StopMyService()
        {
            log.Fatal("Stopping my service '{0}'", ServiceName);

            using (Process process = Process.Start("sc", "stop " + ServiceName))
            {
                process.WaitForExit();

                log.Fatal("Issued stop request for my service '{0}'", ServiceName);
            }
        }

        private void VerifyOneInstaceOnlyAsync()
        {
            // Task that holds the mutex forever
            var task = Task.Factory.StartNew (() => 
            {
                VerifyOneInstanceRunning();

                (new ManualResetEvent(false)).WaitOne();
            });

            task.ContinueWith(t => 
            {
            });
        }

        /// <summary>
        /// Mutex(false, ...) does not take ownership on creation; WaitOne takes it, waiting up to
        /// five seconds. The Global prefix makes the mutex visible across sessions on the machine.
        /// An abandoned mutex, left by a holder that ended without releasing it, counts as
        /// acquired. Any other wait error leaves skippedWait false, so the process exits.
        /// </summary>
        private void VerifyOneInstanceRunning()
        {
            bool skippedWait = false;
            s_singleInstance = new Mutex(false, "Global\\IVR single instance mutex");

            try
            {
                skippedWait = s_singleInstance.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                log.Info("AbandonedMutexException on global IVR mutex. That's OK");
                skippedWait = true;
            }
            catch (Exception ex)
            {
                log.WarnException("Error waiting for global IVR mutex", ex);
            }

            if (!skippedWait)
            {
                log.Fatal("An instance is already running. Terminating");
                Environment.Exit(-3);
            }
        }

        /// <summary>
        /// Looks up the uninstall key in the native registry view first, then under Wow6432Node.
        /// The key is disposed only when it was found. Any registry error is logged and treated as
        /// not installed.
        /// </summary>
        private bool IsDrariviaFaxInstalled()
        {
            try
            {
                string regKey = s_drariviaFaxUninstallKeySuffix;
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\" + regKey);
                if (key == null)
                {
                    key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\" + regKey);
                }

                if (key == null)
                    return false;

                // Fax is installed!
                log.Info("DRARIVIA fax install detected");
                key.Dispose();

                return true;
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error opening registry key for fax install detection");

                return false;
            }
        }

        /// <summary>
        /// Does nothing unless the fax uninstall key exists. If it does, the whole process gets
        /// AboveNormal priority, and a failure to set it is only logged.
        /// </summary>
        private void RaiseProcessPriorityIfFaxInstalled()
        {
            if (!IsDrariviaFaxInstalled())
                return;

            try
            {
                ProcessPriorityClass priority = ProcessPriorityClass.AboveNormal;
                Process.GetCurrentProcess().PriorityClass = priority;

                log.Info("Raised IVR process priority to '{0}' because fax installation detected", priority);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error raising IVR process priority");
            }
        }

        /// <summary>
        /// Initializes speech only, so the global default language and voice are set before the
        /// metadata is dumped. No database or platform is started here.
        /// </summary>
        public void PrintConfigMetadata()
        {
            InitLanguageAndVoice();

            Console.WriteLine("\n\nIVR Actions");
            Console.WriteLine("========================\n\n");
            ServiceStack.Text.TypeSerializer.PrintDump(IvrConfigMetadata.ActionMetadata);

            Console.WriteLine("\n\nIVR Config Values");
            Console.WriteLine("========================\n\n");
            ServiceStack.Text.TypeSerializer.PrintDump(IvrConfigMetadata.ConfigValueMetadata);

            Console.WriteLine("\n\nSession Variables");
            Console.WriteLine("========================\n\n");
            ServiceStack.Text.TypeSerializer.PrintDump(SessionMetadata.SessionVariablesMetadata);
        }
    }
}
