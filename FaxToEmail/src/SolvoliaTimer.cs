/*
 * Singleton timer that polls the Solvolia folder through ATimer.TimerRaised, so files there are
 * handled only while no SMTP error is recorded. An error returned by the folder starts SMTP
 * recovery. Its two events are wired to sel.HandleTimer and fol.HandleFolder by CreateHandler,
 * removed by DisposeHandler, and fired by HandleTimerElapsed and RaiseFolderHandled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Timers;

using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    //for single thread
    public class SolvoliaTimer : ATimer
    {
        #region Fields

        protected event SolvoliaTimerHandler _timerHandler;
        protected event SolvoliaFolderHandler _folderHandler;
        protected static readonly SolvoliaTimer _instance = new SolvoliaTimer();
    
        #endregion  

        #region Propperites

        public static SolvoliaTimer Instance { get { return _instance; } }

        #endregion

        #region Ctor

        private SolvoliaTimer()
        {
            Init();
        }
  
        #endregion

        #region Protected Methods

        /// <summary>
        /// Watches the Solvolia folder every TIMER_TIMEOUT. Unlike ReadyTimer, it sets no Root and
        /// records no wakeup time.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            try
            {
                // folder must be set here, because ATimer.TimerRaised calls HandleFiles on it
                // every tick.
                folder = Solvolia.Instance;
                SetProperties(GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));                
            }
            catch (Exception e)
            {
                logger.Error("Failed to init solvolia timer. Error: '{0}'.", e.Message);
            }
        }

        #endregion

        #region Public Methods

        public override void CreateHandler()
        {
            _timerHandler += new SolvoliaTimerHandler(sel.HandleTimer);
            _folderHandler += new SolvoliaFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // Delegates with the same target and method compare equal, so these removals undo
            // CreateHandler.
            _timerHandler -= new SolvoliaTimerHandler(sel.HandleTimer);
            _folderHandler -= new SolvoliaFolderHandler(fol.HandleFolder);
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
