/*
 * Singleton source bound to the sent-ok folder, the same folder SentFolders uses; SentFolders
 * reads its files, and its own Handle does nothing and returns true.
 */
using NLog;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class SentOkFolder : SourceBase
    {
        protected static readonly SentOkFolder _instance = new SentOkFolder();
        private SentOkFolder()
        {
            Init();
        }

        public static SentOkFolder Instance
        {
            get { return _instance; }
        }

        protected override void Init()
        {
            Folder = Folders.Instance.SentOk;
        }

        protected override bool Handle(Message _msg)
        {
            return true;
        }
    }
}
