/*
 * Singleton that builds fax file names and paths from a message id and a recipient number. XML
 * names take the form id_number.xml. Image names join the FoldersBase id-and-number stem with
 * either the fax sender extension for sent images or the fax config extension for downloaded
 * images. The path methods place these names in a folder through FoldersBase.GetPath.
 */
using F2MHelper;

namespace M2FHM
{
	public class Formatter
	{
		protected static readonly Formatter _instance = new Formatter();

		private Formatter() 
		{
			Init ();
		}

		public static Formatter Instance 
		{
			get 
			{ 
				return _instance; 
			}
		}

		protected void Init () {}

		/// <summary>
		/// Example: id 42 and number 5551234 give 42_5551234.xml.
		/// </summary>
		public string GetXmlFileName (long id, string number)
		{
			return Utils.FormatString ("{0}_{1}.xml", id.ToString(), number);
		}

        public string GetXmlFilePath (string folder, string fileName)
		{
			return FoldersBase.GetPath (folder, fileName);
		}

		public string GetXmlFilePath (string folder, long id, string number)
		{
			return FoldersBase.GetPath (folder, GetXmlFileName(id, number));
		}

		/// <summary>
		/// Id-only image name, e.g. 42.pdf when the sender extension is pdf, unlike the
		/// id-and-number form below.
		/// </summary>
		public string GetImageFileName (long id) 
		{
			return  Utils.FormatString ("{0}.{1}", id.ToString(), Folders.Instance.FaxSenderExtension);
		}

        public string GetImageFilePath (string folder, long id)
		{
			return FoldersBase.GetPath (folder, GetImageFileName(id));
		}

		public string GetImageFileName (long id, string number)
		{
			return GetImageFileNameByExt(FoldersBase.GetImageFileNameNoExtension (id, number), Folders.Instance.FaxSenderExtension.ToString());
		}
		/// <summary>
		/// Same stem as GetImageFileName(id, number) but with the fax config extension, so a sent
		/// and a downloaded image of one recipient differ only in extension.
		/// </summary>
		public string GetDownloadImageFileName (long id, string number)
		{
			return GetImageFileNameByExt(FoldersBase.GetImageFileNameNoExtension (id, number), Folders.Instance.FaxConfigExtension.ToString());
		}
		public string GetImageFileNameByExt (string name, string ext)
		{
			return Utils.FormatString ("{0}.{1}", name, ext);
		}

        public string GetImageFilePath (string folder, long id, string number)
		{
			return FoldersBase.GetPath (folder, GetImageFileName(id, number));
		}

        public string GetImageFilePath (string folder, string fileName)
		{
			return FoldersBase.GetPath (folder, fileName);
		}
	}
}
