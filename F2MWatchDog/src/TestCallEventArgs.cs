/*
 * Event arguments that carry a HandleResult from a test call; the result can be replaced after
 * construction.
 */
using System;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using NLog;
using F2MHelper;

namespace F2MWatchDog
{
    public class TestCallEventArgs : EventArgs
    {
        public TestCallEventArgs(HandleResult _testReault)
        {
            this.TestResult = _testReault;
        }
        public HandleResult TestResult { get; set; }
        protected static Logger logger = LogManager.GetCurrentClassLogger();
    }
}
