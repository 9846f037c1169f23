/*
 * Keeps the service licensed over time by pairing the license manager's live checks with an
 * autonomic grace date. Each successful check stores a date seven days ahead, and while checks
 * fail, the service runs on the remaining cycles derived from it. Start builds the manager without
 * throwing, reports an expiry to the alarms manager, starts the twelve-hour timer only when
 * license XML was obtained, and registers the license service callbacks. Each timer tick re-logs
 * in and extends the grace date on success. On failure it rebuilds the manager, counts down grace
 * cycles, and stops the service or process once they are spent.
 */
using System;
using System.Linq;
using IvrLicense;
using NLog;
using System.Security.Cryptography;
using System.ServiceProcess;
using Microsoft.Rtc.Signaling;
using Ivr.ServiceModel.Operations;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceInterface;

namespace Ivr.License
{
    class LicenseAutonomic
    {

        #region members

        static Logger log = LogManager.GetCurrentClassLogger();

        Application _app;
        IvrLicenseManager _ivrLicenseManager;

        /// <summary>
        /// With the seven-day autonomic time below, InitialLicenseCheckGraceCycles is 7 days / 12
        /// hours = 14.
        /// </summary>
        TimeSpan _licenseCheckPeriod = new TimeSpan(12, 00, 0);
        TimeSpan _autonomicLicenseTime = new TimeSpan(7, 0, 0, 0);

        TimerItem _expirationCheckTimer;

        /// <summary>
        /// Number of further failed checks tolerated before LicenceViolationExit. It resets to the
        /// initial count whenever the grace date is extended.
        /// </summary>
        long _remainingLicenseCheckGraceCycles;

        #endregion members

        #region properties

        long InitialLicenseCheckGraceCycles
        {
            get
            {
                return _autonomicLicenseTime.Ticks / _licenseCheckPeriod.Ticks;
            }
        }

        #endregion properties

        public LicenseAutonomic(Application app)
        {
            _app = app;
            _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
        }
        
        public void Start()
        {
            try
            {
                _ivrLicenseManager = IvrLicenseManager.GetInstanceAndPassFalse(_app);
                // An empty LastLicenseError means a license login worked, so its expiry is
                // reported and a fresh grace date is written. Otherwise, the previously stored
                // grace date is reported instead.
                if (string.IsNullOrEmpty(_ivrLicenseManager.LastLicenseError))
                {
                    var expireDate = _ivrLicenseManager.GetHaspExpireTime();
                    _app.AlarmsManager.HandleLicenseExpiration(expireDate);

                    var newVal = (DateTime.Now + _autonomicLicenseTime).ToString("s");
                    _ivrLicenseManager.SetLicenseAutonomicExpireDate(newVal);
                    _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
                }
                else
                {
                    // Defaults to one day ago, so the alarms manager sees an already passed expiry
                    // when no usable grace date is stored.
                    var expireDate = DateTime.Now.AddDays(-1);
                    try
                    {
                        expireDate = _ivrLicenseManager.GetExpireTime();

                    }
                    catch (Exception)
                    {
                        // either not there or not readable... result would have been caught from GetExpireTime
                        log.Error("License initialization - no expiration date found.");
                    }
                    _app.AlarmsManager.HandleLicenseExpiration(expireDate);
                }
            }
            catch (Exception ex)
            {
                log.FatalException("Error initializing license", ex);
                // The error is logged and rethrown, so a failing Start sets up neither the timer
                // nor the callbacks.
                throw ex;
            }

            if (_ivrLicenseManager.RealLicenseUsed)
            {
                _expirationCheckTimer = new TimerItem(_app.TimerWheel, _licenseCheckPeriod);
                _expirationCheckTimer.Expired += _expirationCheckTimer_Expired;               
                _expirationCheckTimer.Start();
            }

            InitLicenseServiceCallbacks();
        }
        
        #region privates

        private GetLicenseInfoResponse CreateLicenseInfo()
        {
            var ret = new GetLicenseInfoResponse();
            try
            {
                var sessionDetails = new LicenseSessionDetails();
                sessionDetails.Key = _ivrLicenseManager.GetLicenseSessionKeyInfo();
                sessionDetails.Session = _ivrLicenseManager.GetLicenseSessionInfo();
                ret.SessionInfo = sessionDetails;

                if (_ivrLicenseManager != null && _ivrLicenseManager.IvrLicenseInfo != null && _ivrLicenseManager.IvrLicenseInfo.LicenseParams != null)
                {
                    foreach (var license in _ivrLicenseManager.IvrLicenseInfo.LicenseParams)
                    {
                        var param = new LicenseParamsDetails { Name = license.Name, Value = license.Value, Description = license.Description };
                        ret.ParamsInfo.Add(param);
                    }
                }
                else
                {
                    string str = "ivrLicenseManager.IvrLicenseInfo.LicenseParams is null";
                    log.Warn(str);
                    var responseError = new ResponseError();
                    responseError.Message = str;
                    // Missing parameters are reported through the response errors rather than by
                    // an exception, and the partly filled response is still returned.
                    ret.ResponseStatus.Errors.Add(responseError);
                }
                return ret;
            }
            catch (Exception ex)
            {
                log.Warn(string.Format("error in CreateLicenseInfo. more details: {0}", ex.Message));
                throw ex;
            }

        }

        private SetLicenseResponse SetLicense(SetLicense request)
        {
            var ret = new SetLicenseResponse();

            try
            {
                // A negative code becomes the response status error code; an exception is reported
                // as code "-1" with its message.
                int iErr = _ivrLicenseManager.SetLicense(request.LicenseStr);
                if (iErr < 0)
                {
                    log.Warn(string.Format("Set license failed, error: {0}", iErr));
                    ret.ResponseStatus = new ResponseStatus(string.Format("{0}", iErr));
                }
                else
                {
                    log.Info("Set license succeed");
                }
            }
            catch (Exception ex)
            {
                ret.ResponseStatus = new ResponseStatus("-1", ex.Message);
            }
            return ret;
        }

        private string GetHaspID()
        {
            return _ivrLicenseManager.GetStoredHaspID();
        }

        private void InitLicenseServiceCallbacks()
        {
            // These are static delegates that capture this instance, so requests are served by
            // whichever LicenseAutonomic registered last.
            LicensesService.LicenseInfoCallback = CreateLicenseInfo;
            LicensesService.SetLicenseCallback = SetLicense;
            LicensesService.HaspIdCallback = GetHaspID;
        }

        void _expirationCheckTimer_Expired(object sender, EventArgs e)
        {
            bool first = false;
            bool expireDateSet = false;
            try
            {
                _ivrLicenseManager.CheckExpiration();

                var expireDate = _ivrLicenseManager.GetHaspExpireTime();
                _app.AlarmsManager.HandleLicenseExpiration(expireDate);
                expireDateSet = true;
            }
            catch (Exception ex)
            {
                log.FatalException("Cannot relogin to license (expired?)", ex);
                first = true;
            }
            if (first)
            {
                // Still holding the initial count means this is the first failure since the grace
                // date was last extended, so the count is recomputed from that stored date.
                // Example: a date 77 hours away gives 77 / 12 = 6, plus one, so 7 more ticks. If
                // the date cannot be read, the count stays at 14.
                if (_remainingLicenseCheckGraceCycles == InitialLicenseCheckGraceCycles)
                {
                    try
                    {
                        var expireDate = _ivrLicenseManager.GetExpireTime();
                        _app.AlarmsManager.HandleLicenseExpiration(expireDate);
                        expireDateSet = true;
                        _remainingLicenseCheckGraceCycles = ((expireDate - DateTime.Now).Ticks / _licenseCheckPeriod.Ticks) + 1;
                    }
                    catch (Exception readEx){
                        var str = "Can not read LicenseAutonomicExpireDate.";
                        log.FatalException(str, readEx);
                    }

                }

                try
                {
                    // Rebuilds the singleton with doThrow set, so a failed login throws here;
                    // success extends the grace date and resets the count. If the rebuild throws,
                    // the field keeps the previous, cleaned manager for the next tick.
                    InitLicense();
                    SetLicenseAutonomic();
                }
                catch (Exception ex1)
                {
                    if (_remainingLicenseCheckGraceCycles > 0)
                    {
                        log.ErrorException("Cannot relogin to license (expired?)", ex1);

                        // Example: 3 remaining cycles give 36 hours, shown as 1.12:0:0. This time
                        // is reported to the alarms manager unless an expiry was already reported
                        // on this tick.
                        var remainingCheckPeriod = TimeSpan.FromTicks(_licenseCheckPeriod.Ticks * _remainingLicenseCheckGraceCycles);
                        var checkExpireDateTime = DateTime.Now + remainingCheckPeriod;

                        if (!expireDateSet)
                        {
                            _app.AlarmsManager.HandleLicenseExpiration(checkExpireDateTime);
                        }
                        _ivrLicenseManager.RemainRunTimeStr = string.Format("*** NOTE *** License will expire at {0} (remaining time {1}.{2}:{3}:{4})", 
                            checkExpireDateTime.ToString("F"), 
                            remainingCheckPeriod.Days,
                            remainingCheckPeriod.Hours,
                            remainingCheckPeriod.Minutes,
                            remainingCheckPeriod.Seconds);
                        log.ErrorException(_ivrLicenseManager.RemainRunTimeStr, ex1);
                        _remainingLicenseCheckGraceCycles--;
                    }
                    else
                    {
                        log.FatalException("License expired. Terminating.", ex1);
                        LicenceViolationExit();
                        // Returns without resetting the timer.
                        return;
                    }

                }
            }
            else
            {
                SetLicenseAutonomic();
            }
            _expirationCheckTimer.Reset();
        }

        private void SetLicenseAutonomic()
        {
            // The "s" format produces the pattern that GetExpireTime parses back with ParseExact.
            var newVal = (DateTime.Now + _autonomicLicenseTime).ToString("s");
            _ivrLicenseManager.SetLicenseAutonomicExpireDate(newVal);
            _remainingLicenseCheckGraceCycles = InitialLicenseCheckGraceCycles;
        }

        private void LicenceViolationExit()
        {
            log.Fatal("License violation. Terminating");
            // When running as a service, the application stops it; otherwise the process exits
            // with code -4.
            if (!string.IsNullOrEmpty(Application.ServiceName))
            {
                _app.StopMyService();
            }
            else
            {
                Environment.Exit(-4);
            }
        }

        private void InitLicense()
        {
            // Clears the current license and the singleton, so the factory constructs a new
            // manager that retries every license source.
            _ivrLicenseManager.CleanIvrLicenseMgr();
            _ivrLicenseManager = IvrLicenseManager.GetInstanceAndPassTrue(_app);
        }
        #endregion privates

    }
}
