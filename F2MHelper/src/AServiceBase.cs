using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using NLog;

namespace F2MHelper
{
    /// <summary>
    /// Service base that loads in steps. OnStart only starts a one-shot timer and returns quickly
    /// to the service control manager. Each tick raises STARTING, and a failed step lengthens the
    /// wait and retries.
    /// </summary>
    public class AServiceBase : ServiceBase
    {
        /// <summary>
        /// Milliseconds. GetInterval adds 5000 before use, so waits go 6000, 11000, 16000, 21000,
        /// 26000, then stay at 31000.
        /// </summary>
        protected int interval = 1000; // 1 second


        // The logger for this service component.
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Used for ServiceController lookups and event log entries, so it must match the installed
        /// service name.
        /// </summary>
        public static string SERVICE_NAME = "F2M";

        // The main invocation timer. It is created and started in the timer thread.
        protected System.Timers.Timer invocationTimer;

        #region Encapsulated fields

        protected HttpServerBase _httpListener;

        protected Helper _Helper;

        #endregion Encapsulated fields

        // The delegates.

        #region Delegates

        private LoadEventHandler d;

        #endregion Delegates

        // Tread
        protected Thread timerThread;

        protected ALoadListener aload;

        #region Event Handler

        protected event LoadEventHandler EventLoaded
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { d += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { d -= value; }
        }

        #endregion Event Handler

        /* Init the data variables of this class.
         */
        protected virtual void Init()
        {
            // Init.
            logger.Info("Start to Init BASE service data.");

            aload = new ALoadListener();
            // Without this handler d stays null and OnEventLoaded raises nothing.
            d += aload.HandleLoad;
        }

        #region ControllingMethods

        /* Called by Windows when the service is started, e.g.:
        * 
        * When you click "Start" in Task Manager or the Services Control Panel;
        * Your service has configured "Automatically Start" and windows starts;
        * Another process calls your service, and it start automatically;
        * Your service depends on another service which starts;
         */

        protected override void OnStart(string[] args)
        {
            // SEVICE_NAME LOG INFO !!!
            logger.Info("{0} service starting.", SERVICE_NAME);
            // Registered first, so failures in the later start steps are still logged.
            AddUnhandled();
            WriteLogEntry(SERVICE_NAME + " service starting.");

            InitThread();

            base.OnStart(args);
        }

        protected void InitThread()
        {
            try
            {
                logger.Info("{0} service starting.", SERVICE_NAME);
                timerThread = new Thread(StartedListener);
                // The thread only creates and starts the timer; OnStart does not wait for loading.
                timerThread.Start();
            }
            catch (Exception e)
            {
                logger.Error("Failed to start base thread. Error: '{0}'.", e.Message);
            }			
        }

        /* Called by Windows when the service is stopped, e.g.:
        * When you click "Stop" in Task Manager or the Services Control Panel;
        * Another process calls your service, and it stops automatically;
        * Your service depends on another service which stops; */

        protected override void OnStop()
        {
            // Stops looped objects and unhooks the load listener before the service controller is
            // queried.
            TryStop();

            logger.Info("{0} service stopped.", SERVICE_NAME);
            RemoveUnhandled();
            
            base.OnStop();
        }

        protected void TryStop()
        {
            // Stops looped objects
            StopLoop();

           
            ServiceController sc = null;
			
			try
			{ 
                WriteLogEntry(SERVICE_NAME + " service stopped.");

				sc = new ServiceController(SERVICE_NAME);
                logger.Info("{0} service status = {1}.", SERVICE_NAME, sc.Status);
                // When reached from OnStop the status is already StopPending, so no second stop
                // request is sent. While Running, this asks the manager to stop this service.
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending)
                {
                    logger.Info("{0} controller try to stop service.", SERVICE_NAME);
                    sc.Stop();
                    logger.Info("{0} controller succeeded to stop service. State = {1}", SERVICE_NAME, sc.Status);
                }
                    
			}
			catch (Exception e)
			{
                WriteLogEntry(SERVICE_NAME + " service stop failed. Error: " + e.Message);
			}
			finally
			{
                try {
				    // Closing releases the controller handle even when the query failed.
				    if (sc != null) {
					    sc.Close();
                    }
                }
                catch (Exception e)
                {
                    logger.Error("Finally failed  to close service controller. Error: {0}", e.Message);
                }
			}
		}

        #endregion ControllingMethods

        #region The interface timer methods

        // Start a new thread of execution.

        protected virtual void StartedListener()
        {
            try {
                invocationTimer = new System.Timers.Timer();
                // One-shot: each tick runs Start once, and only ResetInterval arms it again.
                invocationTimer.AutoReset = false;
                invocationTimer.Interval = GetInterval();
                invocationTimer.Elapsed += invocationTimer_Elapsed;
                invocationTimer.Start();
                logger.Info("{0} started timer listener.", SERVICE_NAME);
            }
            catch (Exception e) {
                logger.Error("Failed to start timer litener. Error: '{0}'.", e.Message);
            }
        }

        protected virtual void StopListener()
        {
            try {
                // Does nothing until StartedListener has created the timer.
                if (invocationTimer != null) {      
                    invocationTimer.Elapsed -= invocationTimer_Elapsed;
                    invocationTimer.Stop();
                    
                    invocationTimer.Enabled = false;
                    invocationTimer.Dispose();

                    logger.Info("{0} stopped timer listener.", SERVICE_NAME);
                    // Abort this thread.

                    if (timerThread != null && timerThread.IsAlive)
                    {
                        // Aborted only while still alive; the thread normally ends right after
                        // starting the timer.
                        timerThread.Abort();
                        logger.Info("Aborted timer thread.");
                    }
                }
            }
            catch (Exception e) {
                logger.Error("Failed to stop timer. Error: '{0}'.", e.Message);
            }
        }


        #endregion The interface timer methods

        /// <summary>
        ///     Get the period of the time interval for this service handling.
        /// </summary>
        /// <returns></returns>
        protected virtual int GetInterval()
        {
            // Growth stops once 30000 is reached; see the field for the sequence.
            if (interval < 30 * 1000)
            {
                interval += 5*1000;
            }
                     
            logger.Trace("Wait interval = {0} miliseconds.", interval);
            return interval;
        }

        /// <summary>
        ///     Resets the period of the time interval for this service handling.
        /// </summary>
        /// <returns></returns>
        protected virtual void ResetInterval()
        {
            logger.Trace("Starting to reset timer interval.");
            try {
                // This local shadows the field, and GetInterval advances the field as a side
                // effect.
                int interval = GetInterval();
                logger.Trace("Stopping timer.");
                // Stopping and then starting makes the full new wait count from now.
                invocationTimer.Stop();
                logger.Trace("Set new timer interval: '{0}'.", interval);
                invocationTimer.Interval = interval;
                logger.Trace("Starting timer with new interval = {0} miliseconds.", interval);
                invocationTimer.Start();
                logger.Trace("Successfully started timer with new interval = {0} miliseconds.", interval);
            }
            catch (Exception e) {
                logger.Error("Failed to reset timer interval. Error: '{0}'.", e.Message);
            }
        }

        protected void invocationTimer_Elapsed(object o, ElapsedEventArgs args)
        {
            // Runs on a thread-pool thread. Start raises the event synchronously, so load handlers
            // run here.
            Start();
        }

        /// <summary>
        ///     The stopping all looped objects.
        /// </summary>
        /// <returns></returns>
        protected virtual void StopLoop()
        {
            try {
                // DllHelper builds a Helper on first access, so this may create one just to stop
                // it.
                logger.Info("Stopping looped objects.");
                // Stopping all bounded DLL methods
                DllHelper.Stop();
                // Unhooks the load listener so no later load events reach it.
                if (aload != null)
                {
                    d -= aload.HandleLoad;
                }
            }
            catch (Exception e) {
                logger.Error("Failed to stop helper DLL method. Error: '{0}'.", e.Message);
            }
        }

        #region Unhandled exception catching

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,
            Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        protected void AddUnhandled()
        {
            // The handler only logs; the runtime still ends the process after an unhandled
            // exception.
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            logger.Info("Added catching of the unhandled event.");
        }

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand,
            Flags = System.Security.Permissions.SecurityPermissionFlag.ControlAppDomain)]
        protected void RemoveUnhandled()
        {
            // A new delegate for the same static method matches the one added, so this removal
            // works.
            AppDomain.CurrentDomain.UnhandledException -=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            logger.Info("Removed catching of the unhandled event.");
        }

        /// <summary>
        /// Set by debugService to skip the service controller check when running outside the
        /// manager.
        /// </summary>
        protected bool _debug_state = false;

        #endregion

        #region The interface Load Public API members for load service operations

        // Virtual public API members

        #region Virtual

        /// <summary>
        ///     Step 1: Loads the service running state.
        /// </summary>
        /// <returns></returns>
        public virtual void Load()
        {

        }


        /// <summary>
        ///     Step 0: Starts loading to raise running state check event.
        /// </summary>
        /// <returns></returns>
        public virtual void StartLoadRunning(bool result)
        {
            // The result argument is not used; the event reports whether the service is Running.
            ServiceController sc = null;
            bool isRunning = false;

            if (_debug_state)
            {
                isRunning = true;
            }
            else
            {
                try
                {
                    logger.Info("Start to control Service '{0}'", SERVICE_NAME);
                    // Until OnStart returns the status is StartPending, which is why this check is
                    // polled from the timer.
                    sc = new ServiceController(SERVICE_NAME);
                    logger.Info("Service '{0}', STATUS = {1}", SERVICE_NAME, sc.Status);
                    // Any failure to query leaves isRunning false, so the event reports not
                    // running.
                    isRunning = sc.Status == ServiceControllerStatus.Running;
                }
                catch (Exception e)
                {
                    logger.Warn("Service get state failed. Error: {0}", e.Message);
                }
                finally
                {
                    try
                    {
                        if (sc != null)
                        {
                            sc.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("Finally failed (invocationTimer_Elapsed) to close service controller. Error: {0}",
                            e.Message);
                    }
                }
            }
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.RUNNING, isRunning));
        }

        /// <summary>
        ///     Step 5: Load service HTTP custom server configuration and raises the HTTP load event.
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadHttp(bool result)
        {
            logger.Info("{0} service starting load http.", SERVICE_NAME);
            // The result argument is ignored; HTTP success comes from DllHelper.LoadHttp.
            var isLoaded = DllHelper.LoadHttp();
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.HTTP, isLoaded));
        }


        /// <summary>
        ///     Step 4: Loads service helpers configuration and raises the config load event.
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadConfig(bool result)
        {
            // Passes the given result through unchanged, as do the later steps.
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.CONFIG, result));
        }

        /// <summary>
        ///     Step 8:  Loads service Smtp server configuration and raises the Smtp load event.
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadSmtp(bool result)
        {
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.SMTP, result));
        }

        
        /// <summary>
        ///     Step 10: Raises the Hmail load event.
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadHmail(bool result)
        {
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.HMAIL, result));
        }

        /// <summary>
        ///     Step 11: Loads service outcome files  converter extension(MS-Word and ect.).
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadConverter(bool result)
        {
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.CONVERTER, result));
        }
        

        /// <summary>
        ///     Step 12: Raises the finished load event.
        /// </summary>
        /// <param name="result">Event input argument.</param>
        /// <returns></returns>
        public virtual void StartLoadFinished(bool result)
        {
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.FINISHED, result));
        }
        #endregion Virtual

        /// <summary>
        ///     The EventHandler handling the loading load events.
        /// </summary>
        /// <param name="e">Event input argument.</param>
        /// <returns></returns>
        public void HandleLoadResult(ALoadEventArgs e)
        {
            // Acts only on Result, whatever step LoadedName names.
            if (e.Result)
            {
                logger.Info("Service and Web admin in running state. Stop wait service timer and load service threads.");
                // Stops the wait timer and unhooks its handler before loading.
                StopListener();
                Load();
            }
            else
            {
                logger.Warn("Failed to start service. Reset interval and start timer.");
                // Rearms the one-shot timer with a longer wait, which raises STARTING again.
                ResetInterval();
            }
        }

        /// <summary>
        ///     Step 1: Extension from "OnStart" and debugging method.
        /// </summary>
        /// <returns></returns>
        public virtual bool Start()
        {
            logger.Info("{0} service starting.", SERVICE_NAME);
            // Always returns true; whether loading succeeds is reported through the events.
            OnEventLoaded(new ALoadEventArgs(this, LoadEnum.STARTING, true));
            return true;
        }

        public void debugService()
        {
            logger.Info("{0} service debug starting.", SERVICE_NAME);
            _debug_state = true;
            // Follows the same timer path as OnStart, without the unhandled-exception hook or the
            // event log entry.
            InitThread();
        }

        // Public API members

        #region Public API

        public Helper DllHelper
        {
            get {
                // Created on first access.
                if (_Helper == null)
                {
                    _Helper = new Helper();
                }
                return _Helper;
            }
        }

        #endregion Public API

        /// <summary>
        ///     The method raising the Loaded Event.
        /// </summary>
        /// <param name="e">The load event arguments.</param>
        public void OnEventLoaded(ALoadEventArgs e)
        {
            // Handlers run synchronously on the calling thread.
            if (d != null)
            {
                // send the load event arguments to the event handler
                d(this, e);
            }
        }

        #endregion The interface Load Public API members for load service operations

        #region unhandled error
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try {
                // A non-Exception object here throws on the cast and is caught below.
                Exception excaughtIn = (Exception) e.ExceptionObject;
                var strCaughtIn = new StringBuilder();
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");
                strCaughtIn.Append(Environment.NewLine);
                strCaughtIn.Append("Unhandled error: ");
                strCaughtIn.Append(excaughtIn.Message);
                strCaughtIn.Append(Environment.NewLine);
                strCaughtIn.Append("Inner error: ");
                strCaughtIn.Append(excaughtIn.InnerException);
                strCaughtIn.Append(Environment.NewLine);
                strCaughtIn.Append("Stack Trace: ");
                strCaughtIn.Append(excaughtIn.StackTrace);
                strCaughtIn.Append(Environment.NewLine);
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");
                strCaughtIn.Append("ERROR !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!! ERROR");

                logger.Error(strCaughtIn.ToString());
            }
            catch (Exception ee) {
                logger.Error("Failed to handle the unhandled exception. Error: {0}", ee.Message);
            }
        }
        #endregion

        #region Log2Eventlog
        public static void WriteLogEntry(string message)
        {
            // The event log source name is SERVICE_NAME.
            Helper.Write2Eventlog(SERVICE_NAME, message);
        }

        public static void WriteLogEntryErr(string message) {
            Helper.Write2EventlogErr(SERVICE_NAME, message);
        }
        #endregion

        private void InitializeComponent()
        {
            this.ServiceName = "F2MBase";
        }
    }
}
