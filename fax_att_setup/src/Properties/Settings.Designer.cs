// The set-up's settings: the product codes of the installer packages, checked against the
// registry's uninstall entries, and the brand file written after an install.
namespace fax_att_setup.Properties {

    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get { return defaultInstance; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_core_infrastructure {
            get { return ((string)(this["APP_ID_core_infrastructure"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_core_web {
            get { return ((string)(this["APP_ID_core_web"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_fax_solvolia {
            get { return ((string)(this["APP_ID_fax_solvolia"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_fax_neevia {
            get { return ((string)(this["APP_ID_fax_neevia"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_fax_hmail {
            get { return ((string)(this["APP_ID_fax_hmail"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_fax_licens {
            get { return ((string)(this["APP_ID_fax_licens"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_Fax_to_mail {
            get { return ((string)(this["APP_ID_Fax_to_mail"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_fax2mail_WD {
            get { return ((string)(this["APP_ID_fax2mail_WD"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_mail_to_fax {
            get { return ((string)(this["APP_ID_mail_to_fax"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_FAX_server {
            get { return ((string)(this["APP_ID_FAX_server"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_FAX_OVOC {
            get { return ((string)(this["APP_ID_FAX_OVOC"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_IVR_pre {
            get { return ((string)(this["APP_ID_IVR_pre"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_IVR_License {
            get { return ((string)(this["APP_ID_IVR_License"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_IVR {
            get { return ((string)(this["APP_ID_IVR"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string APP_ID_IVR_OVOC {
            get { return ((string)(this["APP_ID_IVR_OVOC"])); }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("C:\\F2MAdmin\\brand.txt")]
        public string brand_file {
            get { return ((string)(this["brand_file"])); }
        }
    }
}
