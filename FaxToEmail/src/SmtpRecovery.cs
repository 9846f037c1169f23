/*
 * Repeats an SMTP server check on a timer until the server is reachable again. On each tick,
 * TimerRaised tests the server and stores the outcome in Error, and StartNewTimer reads Error to
 * decide whether another tick follows. Start starts the base timer the first time, or sets
 * LoopFlag and schedules the next tick directly once a timer thread exists. The two handler lists
 * are filled both by CreateHandler and through the protected events, and RaiseFolderHandled and
 * HandleTimerElapsed invoke them.
 */
using F2MHelper;
using System;

namespace Fax_To_Email
{
    internal class SmtpRecovery : ATimer
    {
        /// <summary>
        /// Both lists back the protected events below, so handlers added either way are invoked
        /// together.
        /// </summary>
        private SmtpRecoveryTimerHandler timerHandlers;
        private SmtpRecoveryFolderHandler folderHandlers;
        protected static readonly SmtpRecovery _instance = new SmtpRecovery();
        public static SmtpRecovery Instance
        {
            get
            {
                return SmtpRecovery._instance;
            }
        }
        private SmtpRecovery()
        {
            this.Init();
        }
        /// <summary>
        /// base.Init runs first. A failure in folder or timer setup is logged and not rethrown, so
        /// the singleton is still created.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            try
            {
                this.folder = Solvolia.Instance;
                // The timer is named after the runtime type and uses the
                // SMTP_RECOVERY_TIMER_TIMEOUT setting.
                base.SetProperties(base.GetType().Name, Configurations.Instance.GetInt(ConfigOptionalNames.SMTP_RECOVERY_TIMER_TIMEOUT));
            }
            catch (Exception exception)
            {
                SmtpRecovery.logger.Error("Failed to init SMTP recovery timer. Error: '{0}'.", exception.Message);
            }
        }
        /// <summary>
        /// If the check throws, Error keeps its previous value, so StartNewTimer repeats the
        /// previous decision.
        /// </summary>
        public override void TimerRaised()
        {
            SmtpRecovery.logger.Trace("Start handling SMTP problem.");
            try
            {
                if (SMTP.Instance.IsValidServer())
                {
                    SmtpRecovery.logger.Info("SMTP recovery state = OK. Start handle folders.");
                    base.Error = ConfigOptionalNames.UNKNOWN;
                }
                else
                {
                    base.Error = ConfigOptionalNames.SMTP_SERVER_FAILED;
                    SmtpRecovery.logger.Fatal("Failed test SMTP problem. Loop recovery state.");
                }
            }
            catch (System.Exception exception)
            {
                SmtpRecovery.logger.Error("Failed to init handle smtp recovery timer. Error: '{0}'.", exception.Message);
            }
        }
        /// <summary>
        /// The timer thread starts only once, so a later recovery starts the timer again.
        /// </summary>
        public override bool Start()
        {
            if (ThreadTimer == null)
            {
                return base.Start();
            }
            LoopFlag = true;
            base.StartNewTimer();
            return true;
        }
        /// <summary>
        /// The loop ends here. A new timer starts only while the last check found an error (UNKNOWN
        /// is no error); otherwise LoopFlag is cleared, so that the next SMTP failure starts recovery.
        /// </summary>
        public override void StartNewTimer()
        {
            if (base.Error != ConfigOptionalNames.UNKNOWN)
            {
                base.StartNewTimer();
            }
            else
            {
                LoopFlag = false;
            }
        }
        /// <summary>
        /// sel.HandleTimer and fol.HandleFolder are added again on each call, so calling this twice
        /// invokes them twice per event.
        /// </summary>
        public override void CreateHandler()
        {
            this.timerHandlers += new SmtpRecoveryTimerHandler(sel.HandleTimer);
            this.folderHandlers += new SmtpRecoveryFolderHandler(fol.HandleFolder);
        }
        /// <summary>
        /// Removing a newly built delegate with the same target and method removes one matching
        /// entry, because delegates compare by target and method.
        /// </summary>
        public override void DisposeHandler()
        {
            this.timerHandlers -= new SmtpRecoveryTimerHandler(sel.HandleTimer);
            this.folderHandlers -= new SmtpRecoveryFolderHandler(fol.HandleFolder);
        }
        public override void RaiseFolderHandled()
        {
            // Invoked with a new object as sender and args carrying this timer; with no subscriber
            // nothing happens.
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            if (this.folderHandlers != null)
            {
                this.folderHandlers(new object(), arg);
            }
        }
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            if (this.timerHandlers != null)
            {
                this.timerHandlers(new object(), arg);
            }
        }
        /// <summary>
        /// The custom accessors write to the same fields that CreateHandler uses.
        /// </summary>
        protected event SmtpRecoveryTimerHandler _timerHandler
        {
            add
            {
                this.timerHandlers += value;
            }
            remove
            {
                this.timerHandlers -= value;
            }
        }
        protected event SmtpRecoveryFolderHandler _folderHandler
        {
            add
            {
                this.folderHandlers += value;
            }
            remove
            {
                this.folderHandlers -= value;
            }
        }
    }
}
