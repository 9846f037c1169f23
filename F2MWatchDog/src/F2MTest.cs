/*
 * Runs a named timer object that forwards its elapsed tick and its folder-handled notification as
 * events to sel.HandleTimer and fol.HandleFolder. Init sets Name from the runtime type and Hour
 * from the current time moved back one day. CreateHandler and DisposeHandler add and remove those
 * subscriptions. The two raise methods fire the events with args that carry this object. After an
 * elapsed tick has been handled, the object disposes itself.
 */
using System;
using NLog;
using System.ServiceProcess;

using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Folders cleaner timer.
    /// </summary>
    public class F2MTest : F2MBase
    {
        #region event handle
        protected event SolvoliaTestDeleteTimerHandler _timerHandler = null;
        protected event SolvoliaTestDeleteFolderHandler _folderHandler = null;
        #endregion
        #region Singelton
        public F2MTest()
        {
            Init();
        }

        protected override void Init()
        {
            base.Init();
            try
            {
                this.Name = this.GetType().Name;
                logger.Trace("Start to init F2M test object.");
                this.Hour = System.DateTime.Now.AddDays(-1).Hour;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init F2MTest. Error: '{0}'.", ex.Message);
            }
        }
        protected override void AfterHandleTimerElapsed()
        {
            this.Dispose();
        }

        #endregion

        #region event handler

        /// <summary>
        /// subscribe the handler 
        /// </summary>
        public override void CreateHandler()
        {
            _timerHandler += new SolvoliaTestDeleteTimerHandler(sel.HandleTimer);
            _folderHandler += new SolvoliaTestDeleteFolderHandler(fol.HandleFolder);
        }

        /// <summary>
        /// Unsubscribe the handler 
        /// </summary>
        public override void DisposeHandler()
        {
            // Removing a freshly built delegate works because delegates compare equal when they
            // wrap the same target and method, so this undoes the matching line in CreateHandler.
            _timerHandler -= new SolvoliaTestDeleteTimerHandler(sel.HandleTimer);
            _folderHandler -= new SolvoliaTestDeleteFolderHandler(fol.HandleFolder);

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
                // The sender is a new empty object, so handlers must read this timer from the
                // args; the null check skips the call when nothing is subscribed.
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
    }
}
