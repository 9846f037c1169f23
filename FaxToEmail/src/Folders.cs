/*
 * Singleton that resolves the service's working folders from configuration. Its constructor calls
 * Init, which reads F2E_ROOT and LOGS_ROOT from Configurations, so Configurations must be usable
 * the first time Folders.Instance is touched. Solvolia, Utils and the ready folder handler read
 * these paths afterwards.
 */
using F2MHelper;
using System;

namespace Fax_To_Email {
    public class Folders : FoldersBase {
        protected static readonly Folders _instance = new Folders();
        public static Folders Instance { get { return _instance; } }
        private Folders() {
            Init();
        }
        protected override void Init() {
            Init(Configurations.Instance.GetString(ConfigRequiredNames.F2E_ROOT),
                 Configurations.Instance.GetString(ConfigRequiredNames.LOGS_ROOT)
            );
        }
        /// <summary>
        /// Builds Faxes\{Ready, Failed, Retry, Unknown, Trash} under the service root, creating
        /// each if missing. The Solvolia folder comes from configuration instead.
        /// </summary>
        public override void Init(string root, string logs) {
            base.Init(root, logs);
            try {
                Configurations config = Configurations.Instance;
                this.Faxes = GetPath(Service, ServiceFolders.Faxes.ToString());
                CreateDir(Faxes);
                this.Ready = GetPath(Faxes, ServiceFolders.Ready.ToString());
                CreateDir(Ready);
                this.Failed = GetPath(Faxes, ServiceFolders.Failed.ToString());
                CreateDir(Failed);
                this.Retry = GetPath(Faxes, ServiceFolders.Retry.ToString());
                CreateDir(Retry);
                this.Unknown = GetPath(Faxes, ServiceFolders.Unknown.ToString());
                CreateDir(Unknown);
                this.Trash = GetPath(Faxes, ServiceFolders.Trash.ToString());
                CreateDir(Trash);

                string root_archive = config.GetString(ConfigRequiredNames.ARCHIVE_ROOT);
                InitArchive(config.GetInt(ConfigRequiredNames.FAX_SAVE_ARCHIVE), root_archive);

                this.Solvolia = config.GetString(ConfigRequiredNames.SOLVOLIA_ROOT);
                CreateDir(Solvolia);

                // FAX_EXTENSION is parsed against the FaxExtensions members, and a value that
                // matches none gives null and falls back to cfg.
                object extension = DllEnums.GetValueOf(typeof(FaxExtensions), config.GetString(ConfigRequiredNames.FAX_EXTENSION));
                this.FaxConfigExtension = extension != null ? (FaxExtensions)extension : FaxExtensions.cfg;
                // Ten is the retry limit that Solvolia.IsMaxReached applies to both the
                // pair-search counter and the handle counter.
                this.FAX_SEARCH_PAIR = 10;
                // Solvolia looks for each XML's image under this extension, so 123.xml pairs with
                // 123.tif.
                this.FaxSenderExtension = FaxExtensions.tif;
                // Set only after every step above succeeds; an exception skips it and is only
                // logged.
                IsLoaded = true;
            }
            catch(Exception e) {
                logger.Error("Failed to init folders properties. Error: '{0}'.", e.Message);
            }
        }
        public int FAX_SEARCH_PAIR { get; protected set; }
    }
}
