/*
 * A singleton facade over AFileConverter.Instance with no state of its own. Each method forwards
 * its arguments and adds the shared settings: the folder from ConvertFolder and the cover-page
 * validity flag and name from CoverPageData. Callers therefore pass only files, an id or paths.
 * MergeEmail first asks HMailServer whether the message has a body, and MergeCpAndMain passes the
 * cover page file to TestDebug.CopyImage with a "merging_" prefix before merging.
 */
using System.IO;
using System.Xml.Serialization;
using NLog;
using System.Security;
using BitMiracle.LibTiff.Classic;
using F2MHelpers;
using F2MHelper;

namespace M2FHM
{
    public class M2FFileConverter
    {
        #region members

        protected static Logger logger = LogManager.GetCurrentClassLogger();
        protected readonly static M2FFileConverter _instance = new M2FFileConverter(); //thread safe singleton

        #endregion

        #region properties

        private M2FFileConverter() { Init(); }
        public static M2FFileConverter Instance { get { return _instance; } }

        #endregion

        protected void Init()
        {

        }

        #region methods

        public int GetPagesNumber(FileInfo info)
        {
            return AFileConverter.Instance.GetPagesNumber(info);
        }

        public int GetPagesNumber(string filePath)
        {
            return AFileConverter.Instance.GetPagesNumber(filePath);
        }

        /// <summary>
        /// hasBody is also true when the message cannot be fetched, because HasBody treats a null
        /// message as having a body.
        /// </summary>
        public bool MergeEmail(FileInfo[] files, long id)
        {
            bool hasBody = HMailServer.Instance.HasBody(id);
            return AFileConverter.Instance.MergeEmail(files, id, ConvertFolder.Instance.Folder, CoverPageData.Instance.IsValidData, CoverPageData.Instance.CoverPageName, hasBody);
        }

        public bool MergeFiles(FileInfo[] files, long id)
        {
            return AFileConverter.Instance.MergeFiles(files, id, ConvertFolder.Instance.Folder, CoverPageData.Instance.IsValidData, CoverPageData.Instance.CoverPageName);
        }

        public bool MergeCpAndMain(string cp_file_path, string main_file_path, string dest_filepath)
        {
            TestDebug.CopyImage(cp_file_path, "merging_");
            return AFileConverter.Instance.MergeCpAndMain(cp_file_path, main_file_path, dest_filepath, CoverPageData.Instance.CoverPageName);
        }

        public bool Merge(string first_file, string second_file, string dest_file)
        {
            return AFileConverter.Instance.Merge(first_file, second_file, dest_file, CoverPageData.Instance.CoverPageName);
        }

        #endregion
    }
}
