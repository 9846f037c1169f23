/*
 * Moves finished fax XML files on to the ready folder. Handle ignores its message and scans the
 * sent-ok and sent-failed folders in turn, marking files from the first as succeeded and files
 * from the second as failed. Each file is moved through ReadyFolders.MoveXml unless its name
 * starts with the configured test prefix or it is still locked.
 */
using NLog;
using System.IO;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class SentFolders : SourceBase
    {
        protected static readonly SentFolders _instance = new SentFolders();

        protected string _testcall;

        private SentFolders()
        {
            Init();
        }

        public static SentFolders Instance
        {
            get { return _instance; }
        }

        protected override void Init()
        {
            Folder = Folders.Instance.SentOk;
            // Files whose names start with this value are left in place.
            _testcall = Configurations.Instance.GetString(ConfigRequiredNames.TEST_FAXSENDER_FILE_NAME_START_WITH);
        }

        protected override bool Handle(Message _msg)
        {
            FileInfo[] files = SentOkFolder.Instance.GetFiles();
            HandleXml(files, true, SentOkFolder.Instance.Folder);

            files = SentFailedFolder.Instance.GetFiles();
            HandleXml(files, false, SentFailedFolder.Instance.Folder);
            return true;
        }

        private void HandleXml(FileInfo[] files, bool succeeded, string sourceFolder)
        {
            if (null == files || (0 == files.Length))
            {
                return;
            }

            // One exception stops the rest of that folder's files until the next call; the other
            // folder is still handled because it goes through a separate call.
            try
            {
                foreach (FileInfo fi in files)
                {
                    if (!fi.Name.StartsWith(_testcall) && !Utils.IsFileLocked(fi.FullName))
                    {
                        logger.Info("The file: {0} is not locked. Move it to ready folder.", fi.FullName);
                        ReadyFolders.Instance.MoveXml(fi, succeeded, sourceFolder);
                    }
                }
            }
            catch (System.Exception e)
            {
                logger.Error("Failed to handle sent folder: {0}. Error: {1}.", sourceFolder, e.Message);
            }
        }
    }
}
