/*
 * Singleton timer that polls the converter's output folder. Init names the timer after the class,
 * takes its period from the TIMER_TIMEOUT setting and roots it at Converter's FolderOut. Each tick
 * runs ConverterOutFolder's HandleFolder. CreateHandler and DisposeHandler add and remove handlers
 * from sel and fol on two events. HandleTimerElapsed and RaiseFolderHandled raise those events
 * with a fresh sender object and arguments carrying this timer.
 */
using NLog;
using System;
using System.Runtime.CompilerServices;
using F2MHelper;

namespace M2FHM
{
    public class ConverterOut : SSimpleTimer
    {
        #region members

        protected event CoOutTimerHandler _timerHandler;
        protected event CoOutFolderHandler _folderHandler;

        #endregion

        #region c'tor

        private ConverterOut()
        {
            Init();
        }
        
        public static ConverterOut Instance
        {
            get { return _instance; }
        }

        protected static readonly ConverterOut _instance = new ConverterOut();

        #endregion

        protected override void Init()
        {
            base.Init();

            base.SetProperties(this.GetType().Name, Configurations.Instance.GetInt(ConfigRequiredNames.TIMER_TIMEOUT));
            base.Root = Converter.Instance.FolderOut;
        }

        public override void TimerRaised()
        {
            // Passes null, so HandleFolder receives no arguments object from the timer tick.
            ConverterOutFolder.Instance.HandleFolder(null);
        }

        public override void CreateHandler()
        {
            _timerHandler += new CoOutTimerHandler(sel.HandleTimer);
            _folderHandler += new CoOutFolderHandler(fol.HandleFolder);
        }

        public override void DisposeHandler()
        {
            // Removing a newly built delegate works because delegate equality compares target and
            // method, so this detaches the handler added in CreateHandler.
            _timerHandler -= new CoOutTimerHandler(sel.HandleTimer);
            _folderHandler -= new CoOutFolderHandler(fol.HandleFolder);
        }

        public override void RaiseFolderHandled()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);

            // The null check skips raising when nothing is subscribed, as before CreateHandler
            // runs or after DisposeHandler.
            if (null != _folderHandler)
            {
                _folderHandler.Invoke(new object(), e);
            }
        }

        protected override void HandleTimerElapsed()
        {
            SSimpleTimerEventArgs e = new SSimpleTimerEventArgs(this);

            if (null != _timerHandler)
            {
                _timerHandler.Invoke(new object(), e);
            }
        }
    }
}
