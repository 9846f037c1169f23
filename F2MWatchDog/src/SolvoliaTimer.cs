/*
 * Singleton timer bound to the Solvolia folder, built like the printer timer but doing no work of
 * its own on a tick. Init hands the base timer its name and interval and sets Root. All behaviour
 * reaches other code through the timer and folder delegates, which CreateHandler and
 * DisposeHandler attach and detach. HandleTimerElapsed and RaiseFolderHandled invoke them.
 */
using System;
using System.Runtime.CompilerServices;
using F2MHelper;

namespace F2MWatchDog
{
    public class SolvoliaTimer : SSimpleTimer
    {
        /// <summary>
        /// INSTANCE
        /// </summary>
        private static readonly SolvoliaTimer _instance = new SolvoliaTimer();
        /// <summary>
        /// EVENTS SET
        /// </summary>
        private SolvoliaTimerHandler timerHandlers;
        private SolvoliaFolderHandler folderHandlers;
        protected event SolvoliaTimerHandler _timerHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.timerHandlers += value;
            }
            // Synchronized accessors lock on the instance, so concurrent changes to the handler
            // list are serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.timerHandlers -= value;
            }
        }
        protected event SolvoliaFolderHandler _folderHandler
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.folderHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.folderHandlers -= value;
            }
        }

        private SolvoliaTimer()
            : base()
        {
            Init();
        }

        // Call this method from any thread to get the current instance.
        public static SolvoliaTimer Instance 
        { 
            get 
            {
                return _instance;
            } 
        }

        /// <summary>
        /// Unlike the printer timer, Init has no try/catch: an exception here escapes the static
        /// field initializer, and the first use of the class throws TypeInitializationException.
        /// </summary>
        protected override void Init() 
        {
            base.Init();
            // GetType returns the runtime type even when called through base, so the name passed
            // is "SolvoliaTimer"; the interval comes from the check_cometrex_timeout setting.
            base.SetProperties(base.GetType().Name, ConfigAppSettings.Instance.check_cometrex_timeout);
            base.Root = Folders.Instance.Solvolia;
        }

        /// <summary>
        /// Left empty on purpose for this timer, since the work arrives only through the events.
        /// </summary>
        public override void TimerRaised() { }
        public override void CreateHandler()
        {
            this._timerHandler += new SolvoliaTimerHandler(sel.HandleTimer);
            this._folderHandler += new SolvoliaFolderHandler(fol.HandleFolder);
        }
        public override void DisposeHandler()
        {
            // Removing a newly created delegate works because delegate equality compares target
            // and method.
            this._timerHandler -= new SolvoliaTimerHandler(sel.HandleTimer);
            this._folderHandler -= new SolvoliaFolderHandler(fol.HandleFolder);
        }
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            // Skips the call when nobody is subscribed; invoking a null delegate would throw.
            if (this.folderHandlers != null)
            {
                this.folderHandlers(new System.Object(), arg);
            }
        }
        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            if (this.timerHandlers != null)
            {
                this.timerHandlers(new System.Object(), arg);
            }
        }
    }
}
