/*
 * Holds the service's folder paths as a singleton built on first use of the type. Init reads the
 * service and log roots from configuration, lets the base set up its folders, then creates the
 * service's own subfolders and the configured fax sender folders, and finally sets up the archive.
 * An exception during that work is logged and clears IsLoaded; paths assigned before it keep their
 * values and later ones stay null. CleanFolders removes one message id's traces from the working
 * folders.
 */
using System;
using F2MHelper;

namespace M2FHM
{
    /// <summary>
    /// The service's folders: the base ones under SERVICE_ROOT, the mail, convert, sources, cover
    /// page, failed and saved-messages folders under the service folder, and the fax sender's
    /// send, success and failed folders from configuration.
    /// </summary>
    public class Folders : FoldersBase
    {
        /// <summary>
        /// Built by the static initializer, so Configurations.Instance must be usable when this
        /// type is first used.
        /// </summary>
        private static readonly Folders _instance = new Folders();

        public static Folders Instance { get { return _instance; } }

        private Folders()
        {
            Init();
        }

        protected override void Init()
        {
            Configurations config = Configurations.Instance;
            Init(config.GetString(ConfigRequiredNames.SERVICE_ROOT), config.GetString(ConfigRequiredNames.LOGS_ROOT));
        }

        public override void Init(string root, string logs)
        {
            // Runs first because CreatePath builds on Service, which the base sets.
            base.Init(root, logs);
            try
            {
                Configurations config = Configurations.Instance;
                MailsFolder = CreatePath(MailServiceFolders.mail);
                Convert = CreatePath(MailServiceFolders.convert);
                Sources = CreatePath(MailServiceFolders.sources);
                CoverPageFolder = CreatePath(MailServiceFolders.coverpages);
                ErrorsStoreFolder = CreatePath(MailServiceFolders.failed);
                RecycleBinFolder = CreatePath(MailServiceFolders.savedMessages);

                // The fax sender folders are taken as given from configuration, not placed under
                // the service folder.
                FaxSender = config.GetString(ConfigRequiredNames.FAXSENDER_FOLDER);
                CreateDir(FaxSender);
                SentOk = config.GetString(ConfigRequiredNames.SEND_SUCCEEDED_FOLDER);
                CreateDir(SentOk);
                SentFailed = config.GetString(ConfigRequiredNames.SEND_FAILED_FOLDER);
                CreateDir(SentFailed);

                // Set up last, so a failure in any folder above skips the archive.
                InitArchive(config.GetInt(ConfigRequiredNames.FAX_SAVE_ARCHIVE), config.GetString(ConfigRequiredNames.ARCHIVE_ROOT));
            }
            catch (Exception e)
            {
                IsLoaded = false;
                logger.Error("Failed to init folders properties. Error: '{0}'.", e.Message);
            }
        }

        protected string CreatePath(MailServiceFolders folder)
        {
            // The folder is named after the enum member, for example "mail" under Service.
            string path = GetPath(Service, folder.ToString());
            CreateDir(path);
            return path;
        }

        /// <summary>Removes the id's folders and "id.*" files from the service's working folders.</summary>
        public void CleanFolders(long id)
        {
            // The failed, saved-messages and fax sender folders are not in this list, so their
            // files stay after clean-up.
            foreach (string folder in new[] { MailsFolder, Convert, Sources, CoverPageFolder, Ready, TempFolder })
            {
                // Each folder loses both the id subfolder and the converter's "id.*" files.
                Utils.RemoveDirectory(GetPath(folder, id));
                Utils.Remove(Utils.GetFilesInfo(folder, MailUtils.GetConvertFindDirFilter(id)));
            }
        }

        public string MailsFolder { get; protected set; }
        public string Convert { get; protected set; }
        public string Sources { get; protected set; }
        public string CoverPageFolder { get; protected set; }
        public string ErrorsStoreFolder { get; protected set; }
        public string RecycleBinFolder { get; protected set; }
        public string FaxSender { get; protected set; }
        public string SentOk { get; protected set; }
        public string SentFailed { get; protected set; }
    }
}
