/*
 * Copies the files of one fax into the archive folder that the constructor sets. PreCopy first
 * creates the target folder and returns false without copying anything if that fails. For each
 * FaxExtensions value, it copies the file named after the message ID whenever the file exists. A
 * failed copy is only logged, so the method still returns true once the folder exists.
 */
using F2MHelper;
using System.IO;

namespace Fax_To_Email
{
    internal class ArchiveFolder : ArchiveFolderBase
    {
        private static readonly ArchiveFolder _instance = new ArchiveFolder();
        public static ArchiveFolder Instance
        {
            get
            {
                return ArchiveFolder._instance;
            }
        }
        private ArchiveFolder()
        {
            base.Init(Folders.Instance.Archive);
        }
        protected override bool PreCopy(string sourceFolder, string arcFoder, object messageId, string number)
        {
            if (FoldersBase.CreateDir(arcFoder))
            {
                foreach (FaxExtensions current in DllEnums.GetValues<FaxExtensions>())
                {
                    string filePath = FoldersBase.GetFilePath(sourceFolder, messageId.ToString(), current);
                    if (File.Exists(filePath) && !F2MHelper.Utils.Copy(filePath, FoldersBase.GetFilePath(arcFoder, messageId.ToString(), current)))
                    {
                        ArchiveFolderBase.logger.Warn("!!!!!!!!!!!!!!  FAILED TO MOVE FAX FILE '{0}' from '{1}' to '{2}'", messageId, sourceFolder, arcFoder);
                    }
                }
                return true;
            }
            return false;
        }
    }
}
