/*
 * Eager singleton of the daily clean-up timer; handlers for its two events are added by
 * CreateHandler, removed by DisposeHandler, and called when the timer elapses or a folder is
 * handled.
 */
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// The daily clean-up timer: once a day, at delete_archive_hour, it runs the web admin's
    /// delete info (F2MBase).
    /// </summary>
    public class F2MTimer : F2MBase
    {
        protected event SolvoliaDeleteTimerHandler _timerHandler = null;
        protected event SolvoliaDeleteFolderHandler _folderHandler = null;

        private static readonly F2MTimer _instance = new F2MTimer();
        public static F2MTimer Instance { get { return _instance; } }

        private F2MTimer()
        {
            // Runs F2MBase.Init, which reads delete_archive_hour.
            Init();
        }

        public override void CreateHandler()
        {
            _timerHandler += new SolvoliaDeleteTimerHandler(sel.HandleTimer);
            _folderHandler += new SolvoliaDeleteFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // Removing a newly built delegate works because delegates compare by target and
            // method; two CreateHandler calls need two DisposeHandler calls.
            _timerHandler -= new SolvoliaDeleteTimerHandler(sel.HandleTimer);
            _folderHandler -= new SolvoliaDeleteFolderHandler(fol.HandleFolder);
        }

        public override void RaiseFolderHandled()
        {
            // Raising an event that has no handlers would throw NullReferenceException.
            if (_folderHandler != null)
            {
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
