/*
 * Singleton settings holder for the service: Load runs the base load and then returns the
 * IsRequiredOk result, and Init fetches web data into the app settings only after the web config
 * from the fax XML-RPC server has loaded.
 */
using F2MHelper;

namespace Fax_To_Email {
    public class Configurations : ConfigurationsBase {
        private static readonly Configurations _instance = new Configurations();
        public static Configurations Instance { get { return _instance; } }
        private Configurations() {

        }
        public override bool Load() {
            base.Load();
            // GetType on ARCHIVE_ROOT yields the ConfigRequiredNames enum type, so the check
            // receives that whole type rather than the one value.
            return IsRequiredOk(ConfigRequiredNames.ARCHIVE_ROOT.GetType());
        }
        protected override void Init() {
            base.Init();
            if (WebLoadConfig(ConfigAppSettings.Instance, FaxServices.F2MFaxXMLRPCServer)) {
                WebLoadData(ConfigAppSettings.Instance, SocketData.Instance);
            }
        }
    }
}
