/*
 * Eager singleton that fills the watchdog settings from the web admin and checks the required
 * ones.
 */
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// The watchdog settings, loaded from the web admin (getWatchServiceConfig).
    /// </summary>
    public class Configurations : ConfigurationsBase
    {
        private static readonly Configurations _instance = new Configurations();
        public static Configurations Instance { get { return _instance; } }

        private Configurations()
        {
        }

        public override bool Load()
        {
            base.Load();
            // The result is that of IsRequiredOk over ConfigRequiredNames; the value base.Load
            // returns is ignored.
            return IsRequiredOk(typeof(ConfigRequiredNames));
        }

        protected override void Init()
        {
            base.Init();
            if (WebLoadConfig(ConfigAppSettings.Instance, FaxServices.FaxWatchdog))
            {
                // SocketData is loaded only when WebLoadConfig returned true.
                WebLoadData(ConfigAppSettings.Instance, SocketData.Instance);
            }
        }
    }
}
