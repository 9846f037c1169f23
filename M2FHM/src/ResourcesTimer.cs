/*
 * Drives a daily cleanup of old database rows through a single shared timer. Init reads the
 * retention period in days from configuration, passes SetProperties the type name and 86400, the
 * seconds in a day, and points Root at the faxes folder. TimerRaised asks every table instance
 * that FaxManager returns to delete rows older than that period. Elapse and folder notifications
 * are also forwarded to handlers attached by CreateHandler.
 */
using F2MHelper;
using System;

namespace M2FHM
{
    /// <summary>
    /// Singleton.
    /// </summary>
    public class ResourcesTimer : SSimpleTimer
    {
        private static readonly ResourcesTimer _instance = new ResourcesTimer();

        private ResourcesTimer()
        {
            Init();
        }

        /// <summary>
        /// Get the ResourcesTimer reference.
        /// </summary>
        public static ResourcesTimer Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Create a Singleton instance of ResourcesTimer.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            
            // Read once here. DbItemsBase uses it as the cutoff for RemoveDates; for example, 30
            // removes rows older than 30 days.
            Days = Configurations.Instance.GetInt(ConfigOptionalNames.RESOURCE_CYCLE);
            // 24 hours
            const int secondsPerHour = 3600;
            const int hoursPerDay = 24;
            const int secondsPerDay = secondsPerHour * hoursPerDay;

            SetProperties(this.GetType().Name, secondsPerDay);

            Root = Folders.Instance.Faxes;
        }

        #region M2FHM.STimer

        /// <summary>
        /// Invoked when the timer is Elapsed.
        /// </summary>
        public override void TimerRaised()
        {
            try
            {
                var lst = DllEnums.GetValues<Tablles>();
                DbItemsBase table = null;

                // A Tablles value with no instance is skipped. An exception stops the loop, so
                // later tables wait for the next run.
                foreach (var tab in lst)
                {
                    table = FaxManager.Instance.GetTableInstance(tab);
                    if (table != null)
                    {
                        logger.Info("Start to remove old rows from: {0}.", tab.ToString());
                        table.RemoveDates();
                    }
                }
            }
            catch (Exception exc)
            {
                logger.Error("Failed to remove fron DB. Error: {0}.", exc.Message);
            }
        }

        /// <summary>
        /// Resource duration cycle (days).
        /// </summary>
        public int Days { get; protected set; }

        #endregion

        #region STimer

        protected override void HandleTimerElapsed()
        {
            var e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                // The sender is a fresh Object; the timer itself travels in the event args.
                _timerHandler(new Object(), e);
            }
        }

        #endregion

        #region FileWatcherTimer

        protected event ResourceTimerHandler _timerHandler;
        protected event ResourceFolderHandler _folderHandler;

        public override void CreateHandler()
        {
            // Calling this twice subscribes each handler twice. DisposeHandler removes one
            // subscription per call, since delegates built anew compare equal by target and
            // method.
            _timerHandler += new ResourceTimerHandler(sel.HandleTimer);
            _folderHandler += new ResourceFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            _timerHandler -= new ResourceTimerHandler(sel.HandleTimer);
            _folderHandler -= new ResourceFolderHandler(fol.HandleFolder);
        }

        public override void RaiseFolderHandled()
        {
            var e = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                _folderHandler(new Object(), e);
            }
        }

        #endregion
    }
}
