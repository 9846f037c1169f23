/*
 * Singleton source bound to the temporary folder. Handle does nothing and returns true, and
 * IsFileExist checks for a named file there.
 */
using System.IO;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class TempFolders : SourceBase
    {
        protected static readonly TempFolders _instance = new TempFolders();

        private TempFolders()
        {
            Init();
        }

        public static TempFolders Instance
        {
            get { return _instance; }
        }

        protected override void Init()
        {
            Folder = Folders.Instance.TempFolder;
        }

        protected override bool Handle(Message _msg)
        {
            return true;
        }

        public bool IsFileExist(string filename)
        {
            string filePath = FoldersBase.GetFilePath(Folder, filename);
            // File.Exists returns false rather than throwing for a missing file, an invalid path
            // or a file the process lacks permission to see.
            return File.Exists(filePath);
        }
    }
}
