/*
 * Singleton source bound to the sent-failed folder; SentFolders reads its files through GetFiles,
 * and its own Handle does nothing and returns true.
 */
using NLog;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class SentFailedFolder : SourceBase
    {
        protected static readonly SentFailedFolder _instance = new SentFailedFolder();

        private SentFailedFolder()
        {
            Init();
        }

        public static SentFailedFolder Instance
        {
            get { return _instance; }
        }

        protected override void Init()
        {
            Folder = Folders.Instance.SentFailed;
        }

        protected override bool Handle(Message _msg)
        {
            return true;
        }
    }
}
