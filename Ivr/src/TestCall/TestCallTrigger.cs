/*
 * Runs one test call synchronously. Start subscribes to the handler's session-id event, starts a
 * one-minute timer, launches the call and blocks on a ManualResetEvent. Whichever comes first, the
 * session id or the timer's Elapsed event, sets that event; a session id is returned, otherwise a
 * timeout exception is thrown. CleanTimer stops and detaches the timer and the session-id handler.
 */
using System;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceHost;
using ServiceStack.Common.Web;
using NLog;
using Ivr.Common;
using System.Threading;
using System.Timers;
using System.Threading.Tasks;

namespace Ivr.TestCall
{
    class TestCallTrigger
    {
        /// <summary>
        /// Milliseconds, so the test gets 60 seconds to report its session id.
        /// </summary>
        public const double INTERVAL = 60000;
        private static Logger log = LogManager.GetCurrentClassLogger();
        private string _sessionId;
        private ManualResetEvent _mre;
        private System.Timers.Timer _timer;
        private IvrTestCallHandler _testCallHandler;
        private object _sync;

        public string SessionId
        {
            get { return _sessionId; }
        }

        public TestCallTrigger(Application application, string ivrSipUri, string impersonateUserSipUri, string impersonateUserTelUri, string impersonateUserDisplayName, string dtmfString)
        {
            _timer = new System.Timers.Timer(INTERVAL);
            // Impersonation is used when either the SIP or the tel URI is given. Both branches
            // pass the same arguments apart from isImpersonate.
            if (!string.IsNullOrEmpty(impersonateUserSipUri) || !string.IsNullOrEmpty(impersonateUserTelUri))
            {
                _testCallHandler = new IvrTestCallHandler(application, this, ivrSipUri, impersonateUserSipUri, impersonateUserTelUri, impersonateUserDisplayName, isImpersonate: true, dtmfString: dtmfString);
            }
            else
            {
                _testCallHandler = new IvrTestCallHandler(application, this, ivrSipUri, impersonateUserSipUri, impersonateUserTelUri, impersonateUserDisplayName, isImpersonate: false, dtmfString: dtmfString);
            }
            _mre = new ManualResetEvent(false);
            _sync = new object();
        }

        public string Start()
        {
            // Subscribed before the call starts, so a session id raised early is not lost.
            _testCallHandler.SessionIdRecieved += _testCallHandler_SessionIdRecieved;

            _timer.Elapsed += _timer_Elapsed;
            // AutoReset defaults to true, so Elapsed repeats every interval until CleanTimer stops
            // the timer.
            _timer.Start();

            Task task = _testCallHandler.StartTestCall();
            try
            {
                // Wait rethrows a faulted task as an AggregateException. The handler is then
                // disposed before the exception propagates.
                task.Wait();
            }
            catch (Exception ex)
            {
                var error = string.Format("task.Wait threw exception");
                log.WarnException(error, ex);

                _testCallHandler.Dispose();
                throw ex;
            }

            // Waits without its own timeout. When no session id arrives, the timer's Elapsed
            // handler is what releases this wait.
            _mre.WaitOne();
            if (!string.IsNullOrEmpty(_sessionId))
            {
                return _sessionId;
            }
            else
            {
                var error = string.Format("time out in TestCallTrigger");
                log.Warn(error);
                throw new Exception(error);
            }
        }

        //in case timer elapsed event was raised, test call failed and we need to clean resources
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {

                log.Debug("test call timer elapsed event raised");
                log.Debug("starting to clean all test resources");
                _testCallHandler.Dispose();

            }
            catch (Exception ex)
            {
                const string error = "error in _timer_Elapsed";
                log.WarnException(error, ex);
            }

            // Set outside the try so the waiting Start call is released even if cleanup failed.
            _mre.Set();
        }

        //session id received, release the waiting caller
        void _testCallHandler_SessionIdRecieved(object sender, SessionIdEventArgs e)
        {
            // Written before Set so the thread woken in Start reads the id.
            _sessionId = e.SessionId;
            _mre.Set();
        }

        public void CleanTimer()
        {
            // After the first call the null check makes later calls do nothing. The lock keeps two
            // threads from disposing the timer at once.
            lock (_sync)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Elapsed -= _timer_Elapsed;
                    _timer.Dispose();
                    _timer = null;
                    _testCallHandler.SessionIdRecieved -= _testCallHandler_SessionIdRecieved;
                }
            }
        }
    }
}
