/*
 * A timer that is restarted through its own events. Subclasses attach listeners in CreateHandler,
 * do their work in TimerRaised, and raise the folder event in RaiseFolderHandled. When that event
 * is wired to SSimpleFolderListener, StartNewTimer is called. AfterHandleTimerElapsed is emptied,
 * so the base elapse path does not restart the timer directly.
 */
using System;

namespace F2MHelper
{
    public abstract class SSimpleTimer : SimpleTimer
    {
        protected SSimpleTimeListener sel;
        protected SSimpleFolderListener fol;

        public abstract void TimerRaised();

        public abstract void RaiseFolderHandled();

        public abstract void CreateHandler();

        public abstract void DisposeHandler();

        protected override void Init()
        {
            base.Init();

            sel = new SSimpleTimeListener();
            fol = new SSimpleFolderListener();
            // Runs after both listeners exist, so subclasses can attach them here.
            CreateHandler();
        }

        public override bool Dispose()
        {
            DisposeHandler();
            return base.Dispose();
        }


        public void HandleTimerRaised()
        {
            try
            {
                TimerRaised();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to handle '{0}' timer elapsed. HandleTimerRaised timer event. Error: {1}", Name, e.Message);
            }
            // Runs even when TimerRaised throws, so a failed pass still reaches the restart.
            RaiseFolderHandled(); // In order to restart the next handling.
        }

        protected override void AfterHandleTimerElapsed()
        {
            // Overrides to do nothing !!!!!!!!!!!!!!!!!!!!!!
        }

        public virtual void StartNewTimer()
        {
            try
            {
                logger.Trace("Next handling of the: '{0}' timeout: {1} MILLISECONDS.", Name, ThreadTimer.Interval);
                // ThreadTimer is null until the worker thread has run StartedListener and again
                // after StopListener. A call outside that window ends in the catch.
                ThreadTimer.Start();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to start '{0}' timer. Error: {1}", Name, e.Message);
            }
        }
    }
}
