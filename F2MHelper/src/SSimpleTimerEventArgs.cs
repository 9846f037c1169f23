/*
 * Event arguments that carry the SSimpleTimer which raised the event, so listeners can call back
 * into that timer.
 */
using System;
using NLog;

namespace F2MHelper
{
    public class SSimpleTimerEventArgs : EventArgs
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        protected SSimpleTimer _inst;

        public SSimpleTimerEventArgs(SSimpleTimer inst)
        {
            TimerInstance = inst;
        }

        public SSimpleTimer TimerInstance { get; set; }
    }
}
