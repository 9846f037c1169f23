/*
 * Runs a daily cleanup that deletes folders older than 30 days under the errors store folder, once
 * at construction and again each time the base timer fires. Init gives the base timer this class's
 * name and an interval of 86400 seconds. Cleanup failures are logged, not thrown. Subscribers are
 * attached in CreateHandler and detached in DisposeHandler. The two raise methods pass them a
 * fresh object as sender and event args that wrap this timer.
 */
using F2MHelper;
using NLog;
using System;
using System.Timers;

namespace M2FHM
{
    public class DeleteOldFoldersTimer : SSimpleTimer
    {
        private DeleteOldFoldersTimer()
           : base()    
        {
            Init();
        }

        /// <summary>
        /// Field initializers run before any constructor body, so this is already 30 when the
        /// constructor's Init call starts the first cleanup.
        /// </summary>
        protected readonly int _days = 30;
        public static DeleteOldFoldersTimer Instance { get { return _instance; } }

        protected override void Init()
        {
            base.Init();
            int interval = 86400;  // daily, in seconds
            base.SetProperties(this.GetType().Name, interval);
            // Runs the cleanup at once, so the first pass does not wait a full day for the timer.
            TimerRaised();
        }

        public override void TimerRaised()
        {
            try
            {
                string s = Folders.Instance.ErrorsStoreFolder;
                Utils.DeleteOldFoldersInDir(s, _days);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to clean old folders, by days: {0}. Error: {1}.", _days, ex.Message);
            }
        }

        private static readonly DeleteOldFoldersTimer _instance = new DeleteOldFoldersTimer();
        protected event DeleteOldTimerHandler _timerHandler;
        protected event DeleteOldFolderHandler _folderHandler;

        public override void CreateHandler()
        {
            _timerHandler += sel.HandleTimer;
            _folderHandler += fol.HandleFolder;
        }

        public override void DisposeHandler()
        {
            _timerHandler -= sel.HandleTimer;
            _folderHandler -= fol.HandleFolder;
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
            // With no subscribers the event is null, so the check stops the raise from throwing.
            if (_folderHandler != null) _folderHandler(new object(), args);
        }
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null) _timerHandler(new object(), args);
        }
    }
}
