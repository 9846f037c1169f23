/*
 * Singleton StatusBase for this service. After the base initialization it stores the executing
 * assembly's version, uses the current process name as ServiceName and makes itself the Global
 * status. A failure in these steps is logged, and the base setup stays in place.
 */
using F2MHelper;
using M2FHM;
using System;
using System.Diagnostics;
using System.Reflection;

namespace M2FHM
{
    public class Status : StatusBase
    {
        #region members

        private readonly static Status _instance = new Status(); //thread safe singleton

        #endregion


        #region properties

        private Status() { Init(); }

        public static new Status Instance { get { return _instance; } }

        #endregion

        protected override void Init()
        {
            base.Init();
            try
            {
                app_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                ServiceName = Process.GetCurrentProcess().ProcessName;
                Global = this;
            }
            catch (Exception e) { logger.Error("Failed to init status. Error: '{0}'.", e.Message); }
        }
    }
}
