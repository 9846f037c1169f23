/*
 * Singleton app-settings holder whose constructor calls Init when the instance is built.
 */
using F2MHelper;

namespace Fax_To_Email {
    public class ConfigAppSettings : ConfigAppSettingsBase {
        protected static readonly ConfigAppSettings _instance = new ConfigAppSettings();
        public static ConfigAppSettings Instance { get { return _instance; } }
        private ConfigAppSettings() {
            Init();
        }
        public override bool Dispose() {
            return base.Dispose();
        }
    }
}
