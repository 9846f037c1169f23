/*
 * Singleton timer that polls the Ready folder through ATimer.TimerRaised every TIMER_TIMEOUT.
 * After each elapsed tick it stores when the next tick is due, so Status can report the remaining
 * seconds. Its two events are wired to sel.HandleTimer and fol.HandleFolder by CreateHandler and
 * removed by DisposeHandler.
 */
using System;
using System.Runtime.CompilerServices;
using System.Timers;
using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    //for single thread
    internal class ReadyTimer : ATimer
    {
        #region Fields

        protected event ReadyTimerHandler _timerHandler;
        protected event ReadyFolderHandler _folderHandler;

        /// <summary>
        /// Read by Status.Interval; the accessors below are synchronized on this instance.
        /// </summary>
        private DateTime _WakeupTime;
        private static readonly ReadyTimer _instance = new ReadyTimer();

        #endregion    

        #region Ctor

        private ReadyTimer()
        {
            Init();
        }

        #endregion

        #region Propperites

        public static ReadyTimer Instance { get { return _instance; } }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Sets folder, which ATimer.TimerRaised needs, along with Root and the interval. A failure
        /// is only logged and leaves the rest of these values unset.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            try
            {
                folder = ReadyFolder.Instance;
                Root = Folders.Instance.Ready;
                SetProperties(GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));                
            }
            catch (Exception e)
            {
                logger.Error("Failed to init ready timer. Error: '{0}'.", e.Message);
            }
        }

        /// <summary>
        /// Interval is treated as seconds here. Example: with Interval 60, a tick at time t sets
        /// WakeupTime to t plus 60 seconds.
        /// </summary>
        protected override void AfterHandleTimerElapsed()
        {
            try
            {
                WakeupTime = DateTime.Now.AddSeconds(Interval);
            }
            catch (Exception e)
            {
                logger.Error("Failed to init wakeup time. Error: '{0}'.", e.Message);
            }
        }

        #endregion

        #region Public Properties

        public DateTime WakeupTime 
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get {return _WakeupTime;} 
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _WakeupTime = value; }
        }

        #endregion

        #region Public Methods

        public override void CreateHandler()
        {
            _timerHandler += new ReadyTimerHandler(sel.HandleTimer);
            _folderHandler += new ReadyFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // Delegates with the same target and method compare equal, so these removals undo
            // CreateHandler.
            _timerHandler -= new ReadyTimerHandler(sel.HandleTimer);
            _folderHandler -= new ReadyFolderHandler(fol.HandleFolder);
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                _folderHandler(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            // The args carry this timer, and handlers receive a new object as sender.
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), e);
            }
        }
        #endregion
    }
}
