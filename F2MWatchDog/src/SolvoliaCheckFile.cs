/*
 * One-shot singleton that checks the test fax result folders: its constructor builds a
 * non-repeating timer from TEST_FAXSENDER_FOLDER_TIMEOUT. TimerRaised reads the result from
 * TestFolders, writes an alarm on failure, reports the result to the web admin and passes a
 * HandleResult back to SolvoliaEmailTimer through the test-call event. CreateHandler subscribes
 * the three events and DisposeHandler removes them. Each raise does nothing while its event has no
 * subscribers.
 */
using System;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Started by SolvoliaEmailTimer once the fax receiver accepted the test call: after
    /// TEST_FAXSENDER_FOLDER_TIMEOUT seconds it checks the success/failed folders, e-mails the
    /// result and hands it back to SolvoliaEmailTimer.
    /// </summary>
    public class SolvoliaCheckFile : SSimpleTimer
    {
        protected event SolvoliaCheckFileTimerHandler _timerHandler = null;
        protected event SolvoliaCheckFileFolderHandler _folderHandler = null;
        protected event TestCallHandler _testCallHandler = null;

        private static readonly SolvoliaCheckFile _instance = new SolvoliaCheckFile();
        public static SolvoliaCheckFile Instance { get { return _instance; } }

        private SolvoliaCheckFile()
        {
            Init();
        }

        protected override void Init()
        {
            base.Init();
            // This runs before the timer is built because the timer takes its period from
            // GetInterval().
            SetProperties(GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TEST_FAXSENDER_FOLDER_TIMEOUT));
            // A stopped one-shot timer: SolvoliaEmailTimer starts it for each test call.
            ThreadTimer = new System.Timers.Timer(GetInterval()) { AutoReset = false };
            ThreadTimer.Elapsed += timerBase_Elapsed;
        }

        public WatchTestFaxError Result { get; protected set; }

        public override void TimerRaised()
        {
            Result = TestFolders.Instance.Check();
            // Any result other than OK is a failure, and the same flag fills both HandleResult
            // fields. A failed check gives HandleResult(true, true), which asks for the short
            // interval and a restart; OK gives (false, false).
            bool failed = Result != WatchTestFaxError.OK;
            if (failed)
            {
                AlarmF2MW.Instance().WriteAlarm(Properties.Resources.alarm_fax_receiver_after_restart_failed);
            }
            // The web admin gets the result in both cases. On failure it comes after the alarm.
            WebRequestManager.TestSendFaxResult(Configurations.Instance.WebAdminUriBuilder, Result.ToString());
            if (_testCallHandler != null)
            {
                _testCallHandler(this, new TestCallEventArgs(new HandleResult(failed, failed)));
            }
        }

        // Runs once per test call: SolvoliaEmailTimer starts it again.
        public override void StartNewTimer()
        {
        }

        public override void CreateHandler()
        {
            _timerHandler += new SolvoliaCheckFileTimerHandler(sel.HandleTimer);
            _folderHandler += new SolvoliaCheckFileFolderHandler(fol.HandleFolder);
            // This subscriber is a lambda, so -= could not remove it. DisposeHandler clears the
            // event by setting it to null instead.
            _testCallHandler += (o, e) => SolvoliaEmailTimer.Instance.HandleTestCallResult(e);
        }

        public override void DisposeHandler()
        {
            _timerHandler -= new SolvoliaCheckFileTimerHandler(sel.HandleTimer);
            _folderHandler -= new SolvoliaCheckFileFolderHandler(fol.HandleFolder);
            _testCallHandler = null;
        }

        public override void RaiseFolderHandled()
        {
            if (_folderHandler != null)
            {
                // Subscribers get a new object as the sender and this timer inside the event args.
                _folderHandler(new object(), new SSimpleTimerEventArgs(this));
            }
        }

        protected override void HandleTimerElapsed()
        {
            if (_timerHandler != null)
            {
                _timerHandler(new object(), new SSimpleTimerEventArgs(this));
            }
        }
    }
}
