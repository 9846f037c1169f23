/*
 * Singleton source bound to the fax-sender folder from Folders; its Handle does no work and
 * returns true for every message, including null.
 */
using NLog;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class FaxSenderFolder : SourceBase
    {
        #region Instance

        protected static readonly FaxSenderFolder _instance = new FaxSenderFolder();

        private FaxSenderFolder()
        {
            Init();
        }
        public static FaxSenderFolder Instance
        {
            get { return _instance; }
        }

        #endregion

        protected override void Init()
        {
            Folder = Folders.Instance.FaxSender;
        }

        protected override bool Handle(Message _msg)
        {
            return true;
        }
    }
}
