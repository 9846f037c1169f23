/*
 * Drives a periodic test fax call through one shared instance. Init reads the test send timeout,
 * which serves both as the switch that turns the test on or off and as the normal interval given
 * to the base timer. Each tick, TimerRaised clears the test folders, checks both template files
 * and the fax receiver services, copies the templates to the fax sender folder and asks the fax
 * receiver to start sending. Success hands off to SolvoliaCheckFile. Failure sends a failure email
 * and passes the HandleTestError result to HandleTestCallResult, which switches between the retry
 * and configured intervals, optionally restarts services and restarts this timer.
 */
using System;
using System.Linq;
using System.Text;
using F2MHelper;
namespace F2MWatchDog
{
    /// <summary>
    /// Test fax call timer
    /// </summary>
    class SolvoliaEmailTimer : SSimpleTimer
    {
        #region properties
        protected const int DEFAULT_WAIT_TIMEOUT = 30;
        //Fax receiver services installed state
        protected bool _serviceOK = false;
        //Od present requested test timeout
        protected int timeout;
        #endregion

        #region Retry Test Fax Call
        //If failed to send the test fax call change the timer to retry timeout
        protected static int _RetryCount = 0;
        protected bool _retryState;
        /// <summary>
        /// Normal interval; Init replaces this default with the configured test timeout unless
        /// reading the configuration throws first.
        /// </summary>
        protected long _configInterval = 900;
        /// <summary>
        /// Interval used while a test result asks to change the interval, in the same unit as
        /// _configInterval.
        /// </summary>
        protected readonly long _retryInterval = 60;
        #endregion
        #region event handle
        protected event SolvoliaEmailTimerHandler _timerHandler = null;
        protected event SolvoliaEmailFolderHandler _folderHandler = null;
        #endregion
        #region work folders
        protected TestFolders _TestFolders;
        #endregion
        #region Singelton

        /// <summary>
        /// Built during type initialization, so the private constructor runs Init once and every
        /// caller shares this object through Instance.
        /// </summary>
        private static readonly SolvoliaEmailTimer _instance = new SolvoliaEmailTimer();

        private SolvoliaEmailTimer()
        {
            Init();
        }

        public static SolvoliaEmailTimer Instance
        {
            get
            {
                return SolvoliaEmailTimer._instance;
            }
        }

        protected override void Init()
        {
            base.Init();
            try
            {
                _TestFolders = TestFolders.Instance;
                Configurations configs = Configurations.Instance;
                // A timeout of 0 makes TimerRaised skip the test call on every tick, while the
                // same value still becomes the base interval and _configInterval.
                timeout = configs.GetInt(ConfigRequiredNames.TEST_SEND_TIMEOUT);
                _configInterval = timeout;
                base.SetProperties(this.GetType().Name, timeout);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init solvolia emails. Error: '{0}'.", ex.Message);
            }
        }
        #endregion

        #region  Check Service State
        /// <summary>
        /// Check if the fax sender services are installed.
        /// if not : alarm and notify the admin. 
        /// Set _serviceOK to true forever.
        /// </summary>
        /// <returns></returns>
        protected bool IsServiceInstalled()
        {
            // A true result is cached, so once a service has been found the check never runs
            // again; while the result is false, each call checks again and repeats the alarm and
            // the web report.
            if (_serviceOK)
            {
                return _serviceOK;
            }
        
            try
            {
                // The alarm fires only when neither BladeWare nor Fax_Receiver is installed, since
                // either one counts as installed; an exception leaves _serviceOK false.
                if (!Utils.IsServiceInstalled(FaxReceiverServices.BladeWare.ToString()) && !Utils.IsServiceInstalled(FaxReceiverServices.Fax_Receiver.ToString()))
                {
                    AlarmF2MW.Instance().WriteAlarm(Properties.Resources.alarm_fax_receiver_not_installed);
                    WebRequestManager.TestSendFaxResult(Configurations.Instance.WebAdminUriBuilder, WatchTestFaxError.FAX_SERVICE_NOT_INSTALLED.ToString());
                    logger.Warn("Fax receiver services are not installed.");
                }
                else
                {
                    _serviceOK = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to check installed state of the fax sender services. Error: '{0}'.", ex.Message);
            }

            return _serviceOK;
        }
        #endregion

        #region Create New Test Fax Call

        /// <summary>
        /// Clean all test folders. 
        /// If some test folders XML or Tif files are missing alarm and don't try to send test fax call.
        /// Copy test xml & tif files to the fax sender folder.
        /// If the fax server doesn't accept the test call handle the error and restart fax receiver services.
        /// </summary>
        public override void TimerRaised()
        {
            logger.Info("Start to test call !!!!!!!!!");
            // Cleaning comes before the timeout check, so leftover test files are removed even
            // when the test is turned off.
            _TestFolders.Clean();

            if (timeout == 0)
            {
                logger.Info("Test fax call timeout == 0. Decline test fax call action.");
                return;
            }

            if (!_TestFolders.TifTemplateExist)
            {
                string desc = DllEnums.GetEnumDescription(WatchTestFaxError.FAX_IMAGE_NOT_FOUND);
                string mas = Utils.GetString(Properties.Resources.FAX_CALLEDNUM_NOT_DEFINED, desc);

                AlarmF2MW.Instance().WriteAlarm(mas);
                logger.Error("IMPOSSIBLE TO TEST FAX CALL. Template fax image TIF File: {0} in the executable folder was not found.", _TestFolders.TifTemplateFilePath);
                return;
            }

            if (!_TestFolders.XmlTemplateExist)
            {
                string desc = DllEnums.GetEnumDescription(WatchTestFaxError.FAX_XML_NOT_FOUND);
                string mas = Utils.GetString(Properties.Resources.FAX_CALLEDNUM_NOT_DEFINED, desc);

                AlarmF2MW.Instance().WriteAlarm(mas);
                logger.Error("IMPOSSIBLE TO TEST FAX CALL.Template fax XML File: {0} in the executable folder was not found.", _TestFolders.XmlTemplateFilePath);
                return;
            }

            AlarmF2MW.Instance().WriteAlarm();

            try
            {
                logger.Trace("Start to handle test call timer.");
                if (IsServiceInstalled())
                {
                    logger.Trace("Faxsender Services installed.");
                    // When BladeWare is not running it is restarted with true; its state is then
                    // read again below, so Fax_Receiver is started only if BladeWare is running
                    // after that restart.
                    if (Utils.GetServiceState(FaxReceiverServices.BladeWare.ToString()) != System.ServiceProcess.ServiceControllerStatus.Running.ToString())
                    {
                        logger.Warn("{0} service is not running. RESTART from: HandleTestError().Restart(true) .", FaxReceiverServices.BladeWare.ToString());
                        new HandleTestError().Restart(true); //restart services
                    }

                    if (   (Utils.GetServiceState(FaxReceiverServices.BladeWare.ToString()) == System.ServiceProcess.ServiceControllerStatus.Running.ToString()) && (Utils.GetServiceState(FaxReceiverServices.Fax_Receiver.ToString()) != System.ServiceProcess.ServiceControllerStatus.Running.ToString())  )
                    {
                        logger.Warn("{0} service is not running. Start.", FaxReceiverServices.Fax_Receiver.ToString()); 
                        Utils.StartService(FaxReceiverServices.Fax_Receiver.ToString(), 0);
                    }
                }

                // The copy sits outside the installed check, so the templates reach the fax sender
                // folder even when neither service was found.
                _TestFolders.Copy();

                bool res = WebRequestManager.FaxSendStart(Configurations.Instance.FaxReceiverUriBuilder);
                if (res)
                {
                    logger.Info("Fax server response = OK. Start test call process.");
                    // On success this timer is not restarted here; the next step is left to the
                    // SolvoliaCheckFile timer.
                    SolvoliaCheckFile.Instance.ThreadTimerStart();
                }
                else
                {
                    
                    // On the failure path the failure email goes out first, then HandleTestError
                    // decides whether to switch to the retry interval and whether to restart
                    // services.
                    Email.Instance.Send(false);
                    logger.Warn("Failed test fax call HTTP faxsendstart command. Try send restart command.");
                    HandleResult rezultat;
                    rezultat = new HandleTestError().HandleError();
                    this.HandleTestCallResult(rezultat);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to handle timer elapsed event. Error: '{0}'.", ex.Message);
            }
        }
        /// <summary>
        /// Entry point for a result that arrives as event args; it unwraps TestResult and runs the
        /// same interval and restart logic.
        /// </summary>
        public void HandleTestCallResult(TestCallEventArgs e)
        {
            this.HandleTestCallResult(e.TestResult);

        }


        protected void HandleTestCallResult(HandleResult _tesResult)
        {
            try
            {
                // The static counter grows while results ask for the retry interval and resets to
                // 0 on the first result that does not; for example, three retry results in a row
                // give 3, and a following normal result gives 0.
                _RetryCount = _tesResult.IsChangeInterval ? ++_RetryCount : 0;
                // SetInterval runs only when the target differs from the current Interval. With
                // Interval at 900 and IsChangeInterval true, 60 differs, so the timer switches to
                // 60; a second retry result finds 60 already set and leaves it unchanged.
                var isSameAsInterval = (_tesResult.IsChangeInterval ? _retryInterval : _configInterval) == Interval;
                logger.Info("Is Change the interval: {0}. New interval = {1}. retry counter = {2}", _tesResult.IsChangeInterval, (_tesResult.IsChangeInterval ? _retryInterval : _configInterval), _RetryCount);
                if (!isSameAsInterval)
                {
                    logger.Info("Set new interval to test call timer: {0}.", (_tesResult.IsChangeInterval ? _retryInterval : _configInterval));
                    SetInterval(_tesResult.IsChangeInterval ? _retryInterval : _configInterval);
                }
                
                // Restart receives IsRestart as given, and the timer is restarted afterwards in
                // either case, so the test cycle keeps running after each handled result unless an
                // exception is thrown before this point.
                new HandleTestError().Restart(_tesResult.IsRestart);
                this.ThreadTimerStart();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to handle test call. Error: {0}.", ex.Message);
            }
        }
        #endregion

        #region event handler

        /// <summary>
        /// subscribe the handler 
        /// </summary>
        public override void CreateHandler()
        {
            _timerHandler += new SolvoliaEmailTimerHandler(sel.HandleTimer);
            _folderHandler += new SolvoliaEmailFolderHandler(fol.HandleFolder);
        }

        /// <summary>
        /// Unsubscribe the handler 
        /// </summary>
        public override void DisposeHandler()
        {
            _timerHandler -= new SolvoliaEmailTimerHandler(sel.HandleTimer);
            _folderHandler -= new SolvoliaEmailFolderHandler(fol.HandleFolder);
        }

        
        #endregion

        #region Timer handlers
        /// <summary>
        /// Raise event when the folder is handled
        /// </summary>
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                // The sender is a new empty object, so handlers must take this timer from the
                // args; nothing is raised when no handler is subscribed.
                _folderHandler(new object(), arg);
            }
        }

        /// <summary>
        /// Raise event when the timer is elapsed
        /// </summary>
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), arg);
            }
        }
        #endregion
        public override void StartNewTimer()
        {
        }

    }
}
