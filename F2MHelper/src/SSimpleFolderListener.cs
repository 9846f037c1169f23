/*
 * Handles the folder event by restarting the timer carried in the event arguments.
 */
using NLog;

namespace F2MHelper
{
    public class SSimpleFolderListener
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        public void HandleFolder(object o, SSimpleTimerEventArgs e)
        {
            e.TimerInstance.StartNewTimer();
        }
    }
}
