/*
 * A singleton timer, configured from its class name, the TIMER_TIMEOUT setting and the convert
 * folder as its root. Each tick passes work to ConvertFolder.Instance.HandleFolder with a null
 * argument. HandleTimerElapsed and RaiseFolderHandled raise two events whose subscribers are added
 * by CreateHandler and removed by DisposeHandler, so those events reach nobody until CreateHandler
 * has run.
 */
using System;
using hMailServer;
using F2MHelper;
using System.Runtime.CompilerServices;

namespace M2FHM
{
    public class ConvertTimer : SSimpleTimer
    {
        /// <summary>
        /// Built when the type is first used, so Init reads configuration and folders at that
        /// moment, and they must be ready by then.
        /// </summary>
        private static readonly ConvertTimer _instance = new ConvertTimer();
        protected event ConvTimerHandler _timerHandler;
        protected event ConvFolderHandler _folderHandler;

        private ConvertTimer() : base()
        {
            Init();
        }
        public static ConvertTimer Instance
        {
            get 
            { 
                return _instance; 
            }
        }
        protected override void Init()
        {
            base.Init();
            SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            Root = Folders.Instance.Convert;
        }

        public override void TimerRaised()
        {
            ConvertFolder.Instance.HandleFolder(null);
        }

        public override void CreateHandler()
        {
            this._timerHandler += new ConvTimerHandler(sel.HandleTimer);
            this._folderHandler += new ConvFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // A new delegate for the same target and method compares equal, so this removes the
            // handler that CreateHandler added.
            this._timerHandler -= new ConvTimerHandler(sel.HandleTimer);
            this._folderHandler -= new ConvFolderHandler(fol.HandleFolder);
        }
        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
            if (_folderHandler != null)
            {
                // Sender is a fresh object, so subscribers can't identify the timer from it; the
                // timer itself travels in args.
                _folderHandler(new object(), args);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs args = new SSimpleTimerEventArgs(this);
            if (_timerHandler != null)
            {
                _timerHandler(new object(), args);
            }
        }
    }
}
