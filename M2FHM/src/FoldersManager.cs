/*
 * Decides whether a mail folder or file still needs processing. It takes an id from the folder or
 * file with MailUtils.GetId and checks that id in IsValidId. The check rejects ids below 1 and ids
 * already held in EmailArray or CleanArray, and accepts only ids that HMailServer still finds.
 */
using F2MHelper;
using NLog;
using System.IO;

namespace M2FHM
{
    public class FoldersManager
    {
        #region members

        protected static Logger logger = LogManager.GetCurrentClassLogger();
        protected readonly static FoldersManager _instance = new FoldersManager(); //thread safe singleton

        protected object _lockObject = new object();

        #endregion

        #region properties

        private FoldersManager() { Init(); }
        public static FoldersManager Instance { get { return _instance; } }

        #endregion

        protected void Init()
        {

        }

        #region methods

        public bool IsValidDirectory(DirectoryInfo info)
        {
            long id = MailUtils.GetId(info);
            return IsValidId(id);
        }

        public bool IsValidFile(FileInfo info)
        {
            long id = MailUtils.GetId(info);
            return IsValidId(id);
        }

        protected bool IsValidId(long id)
        {
            if (id < 1) { return false; }

            if (EmailArray.Instance.HasId(id) || CleanArray.Instance.HasId(id))
            {
                return false;
            }

            if (HMailServer.Instance.Exists(id))
            {
                return true;
            }

            // The server no longer has this id, so its local resources are released through Email
            // before the id is rejected.
            Email.Instance.CleanResources(id);
            return false;
        }

        #endregion
    }
}
