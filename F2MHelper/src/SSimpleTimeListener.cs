/*
 * Handles the timer event by handing it back to the timer carried in the event arguments.
 */
using NLog;

namespace F2MHelper
{
    public class SSimpleTimeListener
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        public void HandleTimer(object o, SSimpleTimerEventArgs e)
        {
            e.TimerInstance.HandleTimerRaised();
        }
    }
}
