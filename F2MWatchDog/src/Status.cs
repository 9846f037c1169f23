/*
 * Reports the watchdog process's own status through a lazily created single instance. The first
 * call to Instance builds the object and runs Init, which fills the version, process name and
 * start time, and registers the object as StatusBase.Global.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Status of the watchdog process itself, answered to getStatus.
    /// </summary>
    public class Status : StatusBase
    {
        private static Status _instance = null;

        public static Status Instance()
        {
            if (_instance == null)
            {
                _instance = new Status();
                _instance.Init();
            }
            return _instance;
        }

        protected override void Init()
        {
            base.Init();
            try
            {
                app_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                ServiceName = Process.GetCurrentProcess().ProcessName;
                StatusBase.Global = this;
                // The start time is looked up by the process name assigned just above, so
                // ServiceName must be set first.
                StartTime = Utils.GetStartTime(ServiceName);
            }
            catch (Exception e)
            {
                // A failure leaves the later fields unset, but Instance still returns the object.
                logger.Error("Failed to init Status. Error: '{0}'.", e.Message);
            }
        }
    }
}
