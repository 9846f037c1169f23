/*
 * Walks the cover page folder, whose subdirectories each belong to one message id, and makes one
 * cover page for each valid fax number of that message. Handle(Message) lists the subdirectories.
 * Handle(DirectoryInfo) resolves the id, message, parent image and number list, and HandleNumber
 * makes the page for one number. An empty file named after the number's cover page image marks
 * that number as done, so repeated passes skip it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using F2MHelper;

namespace M2FHM
{
	public class CoverPageFolders : SourceBase
	{
		#region Constants

		public const int Cover_Page_Count = 1;
		#endregion

		#region Instance

		protected static readonly CoverPageFolders _instance = new CoverPageFolders();

		#endregion

		#region Ctor

		private CoverPageFolders()
		{
			Init();
		}

		#endregion

		#region GetInstance

		public static CoverPageFolders Instance
		{
			get
			{
				return _instance;
			}
		}

		#endregion

		#region Init

		protected override void Init()
		{
			Folder = Folders.Instance.CoverPageFolder;
		}

		#endregion

		#region Handle

		/// <summary>
		/// The message argument is not used, and the result is always true; a missing or empty
		/// folder is not an error.
		/// </summary>
		protected override bool Handle(hMailServer.Message _msg)
		{
			DirectoryInfo[] root_dirs = Utils.GetDirectoriesInfo(Folder, "");
			if (root_dirs == null || root_dirs.Length == 0)
			{
				return true;
			}
			foreach (DirectoryInfo dir in root_dirs)
			{
				Handle(dir);
			}
			return true;
		}

		protected void Handle(DirectoryInfo dir)
		{
			if (dir == null)
			{
				return;
			}
			try
			{
				// Each check below drops the directory quietly: an invalid folder, an id of 0, an
				// unknown message, no parent image or no valid numbers all leave nothing to do.
				if (!FoldersManager.Instance.IsValidDirectory(dir))
				{
					return;
				}
				string folder_name = dir.FullName;
				long id = MailUtils.GetId(dir);
				if (id == 0)
				{
					return;
				}
				hMailServer.Message msg = HMailServer.Instance.GetMessage(id);
				if (msg == null)
				{
					return;
				}
				FileInfo image = SourceFolder.Instance.GetParentImage(id);
				if (image == null)
				{
					return;
				}

				logger.Trace("Start to handle the folder: {0}", id);
				List<string> file_names = SValidNumbers.Instance.GetOrAdd(id);
				if (file_names == null || file_names.Count == 0)
				{
					return;
				}
				string dir_id_name = dir.FullName;
				foreach (string file_name in file_names)
				{
					HandleNumber(dir_id_name, msg, file_name);
				}
			}
			catch (Exception ex)
			{
				logger.Error("Failed to handle the cover page directory: {0}. Error: {1}", dir.FullName, ex.Message);
			}
		}

		protected void HandleNumber(string dir_id_name, hMailServer.Message msg, string number)
		{
			bool isCoverPage = true;
			long id = msg.ID;
			try
			{
				// The marker path is an empty file in the id folder, named like the number's .tif
				// cover page image; if it exists, this number was already handled.
				string file_name = CoverPage.GetCoverPageImageFileName(id, number, FaxExtensions.Tif.ToString());
				string file_path = FoldersBase.GetFilePath(dir_id_name, file_name);
				if (File.Exists(file_path))
				{
					return;
				}

				string number_dir = FoldersBase.GetPath(dir_id_name, number);
				FoldersBase.CreateDir(number_dir);

				BaseXml bxml = new BaseXml(id, number);
				FileInfo parent_filename = SourceFolder.Instance.GetParentImage(id);
				// A parent image that is a body file is copied as the page. Otherwise a cover page
				// is rendered from the message. Only when rendering fails and the cover page data
				// is not valid is the parent image copied to the formatter's image name instead.
				if (FaxBody.IsBodyFile(parent_filename.Name))
				{
					isCoverPage = Utils.Copy(parent_filename.FullName, bxml.FilePathImage);
				}
				else
				{
					CoverPage cp = new CoverPage();
					isCoverPage = cp.LoadPage(msg, bxml);
					if (!isCoverPage && !CoverPageData.Instance.IsValidData)
					{
						string imageFileName = Formatter.Instance.GetImageFileName(id, number);
						imageFileName = SourceFolder.Instance.GetFilePath(id, number, imageFileName);
						string parentImageFileName = SourceFolder.Instance.GetParentIdImageFileName(id);
						parentImageFileName = SourceFolder.Instance.GetFilePath(id, parentImageFileName);
						isCoverPage = Utils.Copy(parentImageFileName, imageFileName);
					}
				}

				// The marker is written only on success, so a failed number is tried again on the
				// next pass.
				if (isCoverPage)
				{
					logger.Info("Create empty text file: {0}.", file_path);
					FoldersBase.WriteAllText(file_path, String.Empty);
				}

			}
			catch (Exception ex)
			{
				logger.Error("Failed to handle coverpage - ID = {0}, number = {1}. Error: {2}", id, number, ex.Message);
			}
		}

		#endregion

		#region CreatePaths

		/// <summary>
		/// Calls CreateDir once per number for the given id; a null or empty list does nothing.
		/// </summary>
		public void CreatePaths(long id, List<string> validNumbers)
		{
			if (validNumbers == null || validNumbers.Count == 0)
			{
				return;
			}
			foreach (string number in validNumbers)
			{
				CreateDir(id, number);
			}
		}

		#endregion

	}
}
