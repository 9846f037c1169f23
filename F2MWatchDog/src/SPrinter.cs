/*
 * Singleton timer that keeps resetting the default printer: each TimerRaised call asks the shared
 * Printers helper to set its chosen printer as default. Init reads the check timeout from
 * configuration and passes it, with the class name, to the base timer. CreateHandler and
 * DisposeHandler attach and detach the sel and fol handlers on two private delegate fields.
 * HandleTimerElapsed and RaiseFolderHandled fire those delegates with arguments that carry this
 * timer.
 */
namespace F2MWatchDog
{
    using System;
    using System.Runtime.CompilerServices;
    using F2MHelper;

    public class SPrinter : SSimpleTimer
    {
        /// <summary>
        /// INSTANCE
        /// </summary>
        private static readonly SPrinter _instance = new SPrinter();
        /// <summary>
        /// EVENTS SET
        /// </summary>
        private PrinterTimerHandler timerHandlers;
        private PrinterFolderHandler folderHandlers;
        /// <summary>
        /// Set by Init only when reading the timeout succeeds; the three printer methods at the end
        /// depend on it being set.
        /// </summary>
        protected Printers _printers;
        protected event PrinterTimerHandler _timerHandler
        {
            // MethodImplOptions.Synchronized locks on the instance, so concurrent subscribes and
            // unsubscribes cannot lose a delegate combination.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.timerHandlers += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.timerHandlers -= value;
            }
        }
        protected event PrinterFolderHandler _folderHandler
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

        private SPrinter() : base() { Init(); }

        // Call this method from any thread to get the current instance.
        public static SPrinter Instance { get { return _instance; } }

        protected override void Init()
        {
            base.Init();
            try
            {
                int timeout = Configurations.Instance.GetInt(ConfigOptionalNames.CHECK_DEFAULT_PRINTER_TIMEOUT);
                SetProperties(GetType().Name, timeout);
                this._printers = Printers.Instance;
            }
            catch (Exception ex) { logger.Error("Failed to init solvolia check files. Error: '{0}'.", ex.Message); }
        }
        public override void TimerRaised() 
        {
            this.RefreshDefaultPrinter();
        }
        public override void CreateHandler()
        {
            this._timerHandler += new PrinterTimerHandler(sel.HandleTimer);
            this._folderHandler += new PrinterFolderHandler(fol.HandleFolder);
        }
        public override void DisposeHandler()
        {
            // A newly created delegate still removes the one added in CreateHandler, because
            // delegate equality compares target and method.
            this._timerHandler -= new PrinterTimerHandler(sel.HandleTimer);
            this._folderHandler -= new PrinterFolderHandler(fol.HandleFolder);
        }
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs arg = new SSimpleTimerEventArgs(this);
            // The null check is needed because invoking a delegate field that has no subscribers
            // throws NullReferenceException.
            if (this.folderHandlers != null)
            {
                // The sender is a fresh object, not this timer; the timer travels in the event
                // arguments.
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
        public bool RefreshDefaultPrinter()
        {
            // Returns the helper's result unchanged; TimerRaised discards it.
            return this._printers.SetNeeviaAsDefault();
        }
        public bool IsValidDefaultPriter()
        {
            return _printers.IsValidDefaultPriter();
        }
        public string GetDefaultPriter()
        {
            return _printers.GetDefaultPrinter();
        }
    }
}
