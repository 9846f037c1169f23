/*
 * Finds a fax attachment file on disk, converts it when needed, and places it in a temporary
 * folder, returning the path of the prepared copy or null. There are two lookups: one by a source
 * name inside Folder, and one by an id-derived folder that is searched in its subdirectories first
 * and then in itself. Both try the configured fax extension before the sender extension. InitProp
 * sets TempFolder and Folder, which every Load path reads, so it has to run before them.
 */
using System.IO;
using System.Linq;
using NLog;

namespace F2MHelper
{
    public abstract class EmailAttachment
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        protected abstract void Init();

        protected void InitProp(string fromFoder)
        {
            TempFolder = FoldersBase.Global.TempFolder;
            if (string.IsNullOrEmpty(TempFolder))
                TempFolder = "c:/temp";

            Folder = fromFoder;
        }

        /// <summary>
        /// Returns the cached temp copy if one already exists under the configured extension, so
        /// repeated calls neither search nor convert again.
        /// </summary>
        public string Load(string sourceIDname, string attNameNoExt)
        {
            FaxExtensions faxExtension = FoldersBase.Global.FaxConfigExtension;
            string nameExt = Utils.FormatString("{0}.{1}", attNameNoExt, faxExtension.ToString());
            string dest = FoldersBase.GetFilePath(TempFolder, nameExt);
            if (File.Exists(dest))
            {
                return dest;
            }

            FileInfo srcFile = First(Folder, sourceIDname, faxExtension);
            if (srcFile == null)
            {
                // Falls back to the sender extension. The destination name below is rebuilt with
                // whichever extension was tried last, even if neither file was found; in that case
                // srcFile stays null and the inner Load returns an existing destination or null.
                faxExtension = FoldersBase.Global.FaxSenderExtension;
                srcFile = First(Folder, sourceIDname, faxExtension);
            }

            nameExt = Utils.FormatString("{0}.{1}", attNameNoExt, faxExtension.ToString());
            dest = FoldersBase.GetFilePath(TempFolder, nameExt);

            return Load(srcFile, dest);
        }


        protected FileInfo First(string dir, string nameNoExt, FaxExtensions ext)
        {
            string srcDir = FoldersBase.GetFilePath(dir, Utils.FormatString("{0}.{1}", nameNoExt, ext.ToString()));
            FileInfo fi = Utils.GetFileInfo(srcDir);
            if ((fi == null) || (!fi.Exists))
                return null;
            else
                return fi;
        }

        /// <summary>
        /// Copies from the id's folder rather than from a named file. An empty attNameNoExt takes
        /// the id's text, and the destination keeps the source's own extension: for id 42 and a
        /// found extension tif, the copy goes to TempFolder as 42.tif.
        /// </summary>
        public string Load(object id, string attNameNoExt)
        {
            if (id == null)
                return null;

            if (string.IsNullOrEmpty(attNameNoExt))
                attNameNoExt = id.ToString();

            string path = FoldersBase.GetPath(Folder, id);

            FileInfo fileInfo = GetFirst(path);
            if (fileInfo != null)
            {
                string fileExt = Utils.GetExtension(fileInfo.Name);
                string nameExt = Utils.FormatString("{0}.{1}", attNameNoExt, fileExt);

                string dest = FoldersBase.GetFilePath(TempFolder, nameExt);

                if (Utils.Copy(fileInfo.FullName, dest, true))
                {
                    return dest;
                }
            }
            else
            {
                logger.Warn("Failed to load attachment. Code Error: Invalid folder: {0} or attachment file name: {1}.", path, attNameNoExt);
            }

            return null;
        }

        public FileInfo GetFirst(string folder)
        {
            FileInfo fileInfo = GetFirst(folder, FoldersBase.Global.FaxConfigExtension);
            if (fileInfo == null)
                fileInfo = GetFirst(folder, FoldersBase.Global.FaxSenderExtension);

            return fileInfo;
        }

        /// <summary>
        /// Subdirectories are searched before the folder itself, so a match one level down wins
        /// over one at the top.
        /// </summary>
        protected FileInfo GetFirst(string folder, FaxExtensions ext)
        {
            FileInfo firstPdf = GetFirst(Utils.GetDirectories(folder), ext);

            if (firstPdf == null)
                firstPdf = First(folder, ext);

            return firstPdf;
        }

        protected FileInfo GetFirst(string[] dirs, FaxExtensions ext)
        {
            FileInfo firstPdf = null;
            if (dirs != null)
            {
                foreach (string dir in dirs)
                {
                    firstPdf = First(dir, ext);
                    if (firstPdf != null)
                        break;
                }
            }
            return firstPdf;
        }

        /// <summary>
        /// A directory counts as a hit only when exactly one file matches the extension. Zero or
        /// several matches give null, so ambiguous folders are skipped.
        /// </summary>
        protected FileInfo First(string dir, FaxExtensions ext)
        {
            FileInfo firstPdf = null;
            if (dir != null)
            {
                FileInfo[] files = Utils.GetFilesInfo(dir, "*." + ext.ToString());
                if (files != null && files.Length == 1)
                {
                    firstPdf = files.First();
                }
            }
            return firstPdf;
        }

        /// <summary>
        /// Acts only when the destination is absent and a source exists; otherwise it just reports
        /// whether copyTo already exists.
        /// </summary>
        protected string Load(FileInfo firstPdf, string copyTo)
        {
            if (!string.IsNullOrEmpty(copyTo))
            {
                if (!File.Exists(copyTo) && (firstPdf != null))
                {
                    FaxExtensions ext = FoldersBase.Global.FaxSenderExtension;
                    // Files with the sender extension are converted first, through NeeviaF2M and,
                    // if that yields nothing, PdfConverter. The converted file replaces the source
                    // only if it exists on disk.
                    if (Utils.GetExtension(firstPdf.Name).Equals(ext.ToString()))
                    {
                        NeeviaF2M neeviaF2M = new NeeviaF2M(firstPdf, TempFolder);
                        string neevia = neeviaF2M.Handle();
                        logger.Info("Load Neevia file: " + neevia);
                        if (string.IsNullOrEmpty(neevia))
                        {
                            neevia = PdfConverter.Instance.Convert(firstPdf.FullName, TempFolder);
                        }
                        FileInfo neeviaFile = Utils.GetFileInfo(neevia);
                        if ((neeviaFile != null) && neeviaFile.Exists)
                        {
                            firstPdf = neeviaFile;
                        }
                    }

                    string srsExt = Utils.GetExtension(firstPdf.Name).ToLower();
                    string destExt = Utils.GetExtension(copyTo).ToLower();
                    // Keeps the destination's extension matched to the actual source, compared
                    // without case: a copyTo ending in .tif with a source ending in .pdf becomes
                    // .pdf.
                    if (!srsExt.Equals(destExt))
                    {
                        copyTo = copyTo.Replace("." + destExt, "." + srsExt);
                    }

                    // After a successful copy to a different path the source is deleted, so the
                    // file that was copied, whether converted or original, is consumed.
                    if (Utils.Copy(firstPdf.FullName, copyTo) && !firstPdf.FullName.Equals(copyTo))
                        Utils.Remove(firstPdf);
                }

                if (!File.Exists(copyTo))
                    return null;
                else
                    return copyTo;
            }
            return null;
        }


        protected string TempFolder
        {
            get;
            set;
        }

        protected string Folder
        {
            get;
            set;
        }
    }
}
