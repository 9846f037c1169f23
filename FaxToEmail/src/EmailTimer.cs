/*
 * Singleton timer that drives the email queue. On each tick, EmailFolder processes queued mails,
 * but only while SMTP recovery reports no error. Its two events are wired to sel.HandleTimer and
 * fol.HandleFolder by CreateHandler and unwired by DisposeHandler. HandleTimerElapsed and
 * RaiseFolderHandled fire them.
 */
using System.Timers;

using NLog;
using F2MHelper;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    internal class EmailTimer : SSimpleTimer
    {
        #region Fields

        protected event EmailTimerHandler _timerHandler;
        protected event EmailFolderHandler _folderHandler;
        private static readonly EmailTimer _instance = new EmailTimer();

        #endregion        

        #region Ctor

        private EmailTimer()
        {
            Init();
        }

        #endregion

        #region Propperites

        public static EmailTimer Instance { get { return _instance; } }

        #endregion    

        #region Protected Methods

        protected override void Init()
        {
            // base.Init runs first, then the name, the interval from EMAIL_QUEUE_ATIMER and Root
            // as the email folder are set.
            base.Init();
            SetProperties(GetType().Name, Configurations.Instance.GetInt(ConfigOptionalNames.EMAIL_QUEUE_ATIMER));
            Root = Folders.Instance.EmailFolder;
        }

        #endregion

        #region Public Method

        /// <summary>
        /// Like ATimer, each tick processes the email queue only while SMTP recovery reports no
        /// error, so queued mails keep their attempts until SMTP answers again.
        /// </summary>
        public override void TimerRaised()
        {
            if (SmtpRecovery.Instance.Error == ConfigOptionalNames.UNKNOWN)
            {
                // Unlike ATimer, no error result is read back here, so this timer never starts
                // SMTP recovery itself.
                EmailFolder.Instance.Handle();
            }
        }

        public override void CreateHandler()
        {
            _timerHandler += new EmailTimerHandler(sel.HandleTimer);
            _folderHandler += new EmailFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // Removing a freshly built delegate works because delegates with the same target and
            // method compare equal, so this undoes CreateHandler.
            _timerHandler -= new EmailTimerHandler(sel.HandleTimer);
            _folderHandler -= new EmailFolderHandler(fol.HandleFolder);
        }

        public override void RaiseFolderHandled()
        {
            // The args carry this timer while the sender is a new object, so handlers identify the
            // timer from the args.
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                _folderHandler(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), e);
            }
        }  

        #endregion
    }
}
