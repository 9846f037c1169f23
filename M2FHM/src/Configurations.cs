/*
 * Holds the service's single configuration object. Init loads the base settings, then fetches the
 * web configuration for the fax manager. Only when that fetch succeeds does it also load the
 * socket data. Load then reports whether the required settings are present.
 */
using NLog;
using F2MHelper;

namespace M2FHM
{
    public class Configurations : ConfigurationsBase
    {
        #region .ctor
        public static Configurations Instance
        {
            get { return _instance; }
        }
        private Configurations()
        {
        }

        private static readonly Configurations _instance = new Configurations();
        #endregion

        #region public 

        public override bool Load()
        {
            base.Load();
            // GetType on an enum member returns the enum's type, so IsRequiredOk receives the
            // whole required-names enum type rather than the single SERVICE_ROOT member.
            return IsRequiredOk(ConfigRequiredNames.SERVICE_ROOT.GetType());
        }

        public override bool Dispose() { return base.Dispose(); }

        #endregion

        #region protected

        protected override void Init()
        {
            base.Init();
            
            if (WebLoadConfig(
                ConfigAppSettings.Instance,
                FaxServices.FaxManagerM2F))
            {
                WebLoadData(ConfigAppSettings.Instance, SocketData.Instance);
            }
        }

        #endregion
    }
}
