using System;
using F2MHelper;
using System.IO;

namespace F2MWatchDog
{
    /// <summary>
    /// Checks the last modified date time of the M2F service log file
    /// and restarts the M2F service when the log file is not updated in time.
    /// </summary>
    class M2FLogFileTimer : SSimpleTimer
    {
        /// <summary>
        /// Called when the log file timer raises its timer event.
        /// </summary>
        /// <param name="o">The service which raised the timer.</param>
        /// <param name="e">The <see cref="SSimpleTimerEventArgs"/> instance containing the event data.</param>
        public delegate void M2FLogFileTimerHandler(object o, SSimpleTimerEventArgs e);

        /// <summary>
        /// Called when the log file timer raises its folder event.
        /// </summary>
        /// <param name="o">The service which raised the timer.</param>
        /// <param name="e">The <see cref="SSimpleTimerEventArgs"/> instance containing the event data.</param>
        public delegate void M2FLogFileFolderHandler(object o, SSimpleTimerEventArgs e);

        /// <summary>
        /// the instance of this class
        /// </summary>
        private static readonly M2FLogFileTimer _instance = new M2FLogFileTimer();

        /// <summary>
        /// Both events are raised with a new object() as sender, so subscribers must take the timer
        /// from the event args, not from the sender.
        /// </summary>
        protected event M2FLogFileTimerHandler _timerHandler;
        protected event M2FLogFileFolderHandler _folderHandler;

        protected string _logfile;
        protected string _m2fSrvName;
        protected int _timeout_minutes;

        /// <summary>
        /// Single instance built during type initialization, so configuration is read once here.
        /// These defaults are overwritten by Init and only remain if Init throws before assigning
        /// them.
        /// </summary>
        private M2FLogFileTimer()
        {
            _logfile = "";
            _m2fSrvName = "M2FHM";
            _timeout_minutes = 10;
            Init();
        }

        /// <summary>
        /// Gets the instance of this service.
        /// </summary>
        /// <value>
        /// The instance of this service.
        /// </value>
        public static M2FLogFileTimer Instance
        {
            get { return _instance; }
        }

        protected override void Init()
        {
            base.Init();
            try
            {
                Configurations cfgApp = Configurations.Instance;
                int timeout = cfgApp.GetInt(ConfigOptionalNames.M2F_LOG_FILENAME_TIMEOUT_MINUTES);
                // Zero falls back to 20 minutes, which also replaces the constructor's 10.
                if (timeout == 0)
                    timeout = 20; // default is 20 minutes

                _timeout_minutes = timeout;

                string logfile = cfgApp.GetString(ConfigOptionalNames.M2F_LOG_FILENAME);
                if(String.IsNullOrEmpty(logfile))
                    logfile = @"C:\F2MAdmin\log\M2F\m2fhm.log";

                _logfile = logfile;

                string srvName = cfgApp.GetString(ConfigOptionalNames.M2F_SERVICE_NAME);
                if (String.IsNullOrEmpty(srvName))
                    srvName = "M2FHM";
    
                _m2fSrvName = srvName;

                // The interval is passed in seconds, so 20 minutes becomes 1200. This call is
                // skipped if any earlier step in the try block throws.
                SetProperties(GetType().Name, _timeout_minutes * 60);
                logger.Info("Start running tiemer check service: {0} last modified log file date time.", _m2fSrvName);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init M2FLogFileTimer. Error: '{0}'.", ex.Message);
            }
        }

        /// <summary>
        /// Subscribes the timer and folder handlers.
        /// </summary>
        public override void CreateHandler()
        {
            _timerHandler += new M2FLogFileTimerHandler(sel.HandleTimer);
            _folderHandler += new M2FLogFileFolderHandler(fol.HandleFolder);
        }

        /// <summary>
        /// Unsubscribes the timer and folder handlers.
        /// </summary>
        public override void DisposeHandler()
        {
            // Removal works with a new delegate because delegates compare equal when their target
            // and method match.
            _timerHandler -= new M2FLogFileTimerHandler(sel.HandleTimer);
            _folderHandler -= new M2FLogFileFolderHandler(fol.HandleFolder);
        }

        /// <summary>
        /// Raises the method _folderHandled event handler which handles folders.
        /// </summary>
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);

            //raise the timer event
            if (_folderHandler != null)
                _folderHandler(new object(), e);
        }

        /// <summary>
        /// Checks the last modified date time of the M2F log file service.
        /// Event sender calls this method after timeout_minutes
        /// </summary>
        public override void TimerRaised()
        {
            try
            {
                // A missing log file is never treated as stale, so no restart happens until the
                // file exists.
                if (!File.Exists(_logfile))
                    return;

                DateTime lastWrite = File.GetLastWriteTime(_logfile);
                DateTime now = DateTime.Now;
                double diff = (now - lastWrite).TotalMinutes;
                logger.Info("{0} service modified miinutes diff: {1}, Modified time: {2}. Current time: {3}", _m2fSrvName, diff, lastWrite.ToLongTimeString(), now.ToLongTimeString());
                // The comparison is strictly greater. With the check interval equal to the
                // timeout, a log that stops just after a check is only caught at the second check
                // after that, up to 40 minutes later with the 20-minute default.
                if (diff > _timeout_minutes)
                {
                    logger.Error("Detected last modified date time of the M2F log file: {0} more 10 minutes. \r\n                    Last time: '{1}'. Now time: {2}.", 
                        _logfile, lastWrite.ToLongTimeString(), now.ToLongTimeString());

                    logger.Error("Try to restart M2F service.");
                    // The result is only logged and not acted on. While the log stays stale, every
                    // following tick sends another restart.
                    HttpError restart = Utils.RestartService(_m2fSrvName, 10);
                    logger.Info("Sent restart command to service: {0}. The Result: {1}", _m2fSrvName, restart.ToString());
                }
                else
                {
                    logger.Info("Valid last modified date time of the M2F log file: {0}", _logfile);
                }
            }
            catch(Exception ex)
            {
                // Exceptions are logged and swallowed so none escapes to the timer that called
                // this method.
                logger.Error("Failed to handle timer to check last modified date time of the M2F log file: {0}. \r\n                    Error: '{1}'. Inner error: {2}.", _logfile, ex.Message, ex.InnerException);
            }   
        }

        /// <summary>
        /// Raises the timer event.
        /// </summary>
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);

            //raise the timer event
            if (_timerHandler != null)
                _timerHandler(new object(), e);
        }
    }
}
