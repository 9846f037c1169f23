/*
 * Singleton archive handler that, before a fax's files are archived, copies the source folder into
 * the archive folder through the base class, then adds the parent-id image, loads the message
 * attachment and records the archived image path for the message id and number. The instance is
 * created once, when the type is first used, and initialises itself with the configured archive
 * folder. PreCopy returns the result of the base copy. The follow-up steps run only when that copy
 * succeeded, and their own failures are only logged.
 */
using NLog;
using System.IO;
using F2MHelper;

namespace M2FHM
{
	public class ArchiveFolder : ArchiveFolderBase
	{
		private static readonly ArchiveFolder _instance = new ArchiveFolder();

		private ArchiveFolder() 
		{
			/// Init folder
			Init (Folders.Instance.Archive);
		}

		public static ArchiveFolder Instance 
		{
			get 
			{ 
				return _instance; 
			}
		}

		protected override bool PreCopy (string sourceFolder, string arcFoder, object messageId, string number)
		{
			bool result		= false;

			// The message id is parsed from messageId with 0 as the default, so a null or
			// non-numeric id builds file names for id 0.
			long id			= Utils.GetInt (messageId, 0);
			
			/// Send Image
			string sendImageName		= Formatter.Instance.GetImageFileName(id, number);
			FoldersBase.GetFilePath (sourceFolder, sendImageName);
			/// Download Image
			string downloadImageName	= Formatter.Instance.GetDownloadImageFileName (id, number);
			FoldersBase.GetFilePath (sourceFolder, downloadImageName);
			
			result			= base.Copy (sourceFolder, arcFoder);

			if (result)
			{
                /// Copy parent file.
                {
                    // The parent-id image is copied only when its source path, its file name and
                    // the target path are all non-empty; otherwise this step is skipped without a
                    // log entry.
                    string sourcePath = SourceFolder.Instance.GetParentIdImageFilePath (id);
                    if (!string.IsNullOrEmpty (sourcePath))
                    {
                        string file		= SourceFolder.Instance.GetParentIdImageFileName (id);
                        if (!string.IsNullOrEmpty (file))
                        {
                            string target_path	=  FoldersBase.GetFilePath(arcFoder, file);
                            if (!string.IsNullOrEmpty (target_path))
                            {
                                Utils.Copy (sourcePath, target_path);
                            }
                        }
                    }
                }

				/// Save attachment
				Attacments.Instance.Load (id, EmailCustomization.Instance.GetAttacmentName(HMailServer.Instance.GetMessage(id), number));

				/// Update the downloaded file path - send file path.
				string updateImagePath = FoldersBase.GetFilePath (arcFoder, downloadImageName);

				logger.Info ("Start to update the CDR path: {0}", updateImagePath);
				
				// The downloaded image name, which uses the fax config extension, is preferred. If
				// that file is not in the archive, the sent image name, which uses the fax sender
				// extension, is tried. The DOWNLOADPATH column is updated only if one of the two
				// exists.
				if (!File.Exists(updateImagePath))
				{
					logger.Warn ("Failed Update the CDR path: {0}. File not found.", updateImagePath);

					updateImagePath = FoldersBase.GetFilePath (arcFoder, sendImageName);
				}
                
				if (File.Exists(updateImagePath))
				{
					UpdateData.Instance.Update (id, number, Columns.DOWNLOADPATH, updateImagePath);
				}
				else
				{
					logger.Warn ("Failed Update the CDR path: {0}. File not found.", updateImagePath);
				}
			}
			else
			{
				logger.Warn ("Failed copy files to ARCHIVE folder.", arcFoder);
			}

			return result;
		}
	}
}
