/*
 * Post-processes the image attachments of one mail message, identified by ID, in a folder that
 * holds their extracted files. GetMsgFiles reads the attachments, and Validate gives each one an
 * action: ignore, rename, clean, rotate, or clean then rotate. Run then walks the folder, matches
 * files to attachments by name without extension, and drives the external clean and rotate scripts
 * through Run(source, destination, ...). Results are named ID_Index.ext, with copy_ID_Index.ext as
 * the working copy, and script runs on one instance are serialised by _lockObject, each followed
 * by ImageMagick process and temp-file cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Linq;

using NLog;

using F2MHelper;

namespace M2FHM
{
	public class HandleImage
	{
		/// <summary>
		/// Rename leaves names in place when they are shorter than this many characters and have no
		/// spaces: "scan.pdf" (8 characters) is never moved, while a 20-character name, or any name
		/// with a space, is moved.
		/// </summary>
		public const int RENAME_LENGTH = 20; 

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		protected long ID { get; set; }
		protected DirectoryInfo Dir { get; set; }

		/// <summary>
		/// Instance-level lock: it serialises script runs only among calls on the same HandleImage
		/// object.
		/// </summary>
		protected object _lockObject = new object();

		public HandleImage(DirectoryInfo _dir, long _id)
		{
			// Building a new DirectoryInfo from the path means its Exists state is read fresh
			// rather than taken from the caller's object; _dir must not be null.
			Dir = new DirectoryInfo(_dir.FullName);
			ID = _id;
		}

		/// <summary>
		/// Processes the files in Dir one by one, touching a file only if its name without
		/// extension matches an attachment key from GetMsgFiles. An error on one file is logged and
		/// the loop continues, while an error outside the loop ends the whole run with a log entry.
		/// </summary>
		public void Run()
		{
			if ((Dir == null) || (!Dir.Exists))
				return;
			try
			{
				FileInfo[] files = null;
				try
				{
					// A listing failure is treated like an empty folder and ends the run.
					files = Dir.GetFiles();
				}
				catch
				{
					files = null;
				}

				if ((files == null) || (files.Length == 0))
				{
					logger.Info("Handle Image - No files to run cleaner in dir: {0}", Dir);
					return;
				}

				var tmp_msgs = GetMsgFiles();
				if ((tmp_msgs == null) || (tmp_msgs.Count == 0))
				{
					logger.Info("Handle Image - No attachments with valid extension in dir: {0}", Dir);
					return;
				}

				#region Convert and clean text from images

				string filename;
				string key = "";
				string folder = Dir.FullName;
				
				tmp_msgs.ToList().ForEach(x => {
					logger.Info("Image Run tmp_msgs loop  : {0}.",x.Key); }
				);

				int index = 0;
				int pages_count = 0;

				foreach (FileInfo info in files)
				{
					index++;
					try
					{
						string filenamein = info.FullName;
						filename = info.Name;
						key = FoldersBase.GetFileNameNoExtension(filename);

						// Only files from message show be handled
						if (!tmp_msgs.ContainsKey(key))
							continue;

						var data = tmp_msgs[key];

						// Ignore file if it should not be handled
						if (data.WhatToDo == HandleAction.Ignore)
							continue;

						string ext = Utils.GetExtension(info.Name);

						logger.Info("Image Run file  : {0}, extension: {1}.", info.Name,ext);

						// The final target is ID_Index.ext: for ID 42, attachment index 1 and
						// extension pdf this is 42_1.pdf, in the same folder.
						string tmp_filein = FoldersBase.GetFilePath(folder, data.GetShortFileName(ext));
						FileInfo to_cinfo = Utils.GetFileInfo(tmp_filein);
						logger.Info("Image Run result page is :  : {0}.", to_cinfo.FullName);

						// A file with more than one page is only renamed to its final name,
						// whatever its action, so multi-page files never go through clean or
						// rotate.
						pages_count = PdfConverter.Instance.CountPages(info);

						if ((data.WhatToDo == HandleAction.Rename) || (pages_count > 1))
						{
							Rename(info, to_cinfo);
							logger.Info("Image Run. Rename and continue without clean or rotate, because WhatToDo : {0}" +
								" or count pages more then 1 for file: {1}", data.WhatToDo, info.Name);
							continue;
						}

						// Before any script runs, the source is moved to its working name
						// copy_ID_Index.ext; Rename may leave a short name in place, in which case
						// renamed_info is the original file.
						string tmp_filein_temp = FoldersBase.GetFilePath(folder, data.GetTempShortFileName(ext));
						FileInfo renamed_info = Utils.GetFileInfo(tmp_filein_temp);

						renamed_info = Rename(info, renamed_info);

						// Without a readable working file there is nothing to feed the scripts, so
						// this file is skipped.
						if ((renamed_info == null) || (!renamed_info.Exists))
						{
							logger.Warn("Try to rename to {0} failed.", tmp_filein_temp);
							continue;
						}
						logger.Info("Source file {0}, renamed to {1}.", info.Name, tmp_filein_temp);

						// The intermediate output for clean-then-rotate is named after the current
						// UTC seconds since 1970 plus the extension, as <seconds>.<ext>.
						string tmp_fileout = Utils.FormatString("{0}.{1}", Utils.GetSecondsUTCFrom1970().ToString(), ext);
						string tmp_filein_temp_out = FoldersBase.GetPath(folder, tmp_fileout);
						FileInfo to_tempinfo = Utils.GetFileInfo(tmp_filein_temp_out);

						if (data.WhatToDo == HandleAction.CleanAndRotate)
						{
							logger.Info("Start run cleaner for image {0}.", info.FullName);
							// Clean writes to the intermediate file with _rename false, so a clean
							// that produces nothing leaves the working copy in place for the
							// rotate fallback below.
							RunClean(renamed_info, to_tempinfo, false);
							if (File.Exists(tmp_filein_temp_out))
							{
								to_tempinfo = Utils.GetFileInfo(tmp_filein_temp_out);
								// Rotate runs with _rename false, and continue skips the fallback
								// rename below. If rotate produces nothing, the cleaned file is
								// moved to the final name here.
								RunRotate(to_tempinfo, to_cinfo, false);
								if (!File.Exists(tmp_filein) && File.Exists(tmp_filein_temp_out))
									Utils.MoveTo(to_tempinfo, tmp_filein);
								continue;
							}
							// With no intermediate output, rotate runs straight from the working
							// copy; _rename true moves that copy to the final name if rotate
							// produces nothing.
							RunRotate(renamed_info, to_cinfo, true);
						}
						else if (data.WhatToDo == HandleAction.Clean)
						{
							logger.Info("Start run cleaner for image {0}.", info.FullName);
							RunClean(renamed_info, to_cinfo, true);
						}
						else if (data.WhatToDo == HandleAction.Rotate)
						{
							logger.Info("Start run rotate for image {0}.", info.FullName);
							RunRotate(renamed_info, to_cinfo, true);
						}

						// Fallback for all three actions: if no script produced the final file,
						// the working copy is renamed to it, so the attachment still ends up under
						// its final name whenever Rename can move it.
						if (!File.Exists(tmp_filein))
						{
							Rename(renamed_info, to_cinfo);
						}
					}
					catch (System.Exception ex)
					{
						logger.Error(
							"Failed to create attachments dictionary for a file: {0}. Error: {1}.",
							info.FullName, ex.Message);
					}
				} // end of for i cicle for each file in folder

				#endregion
			}
			catch (System.Exception ex01)
			{
				logger.Error("Failed to hanlde image(s). ID = {0}. Error: {1}", ID, ex01.Message);
			}
		} // end of run

		/// <summary>
		/// Same pass as Run, except that it logs the state of target files before use, does not
		/// skip a file whose working rename failed, and after clean-then-rotate does not move the
		/// cleaned file when rotate produces nothing.
		/// </summary>
		public void Run__OLD()
		{
			if ((Dir == null) || (!Dir.Exists))
				return;
			try
			{
				FileInfo[] files = null;
				try
				{
					files = Dir.GetFiles();
				}
				catch
				{
					files = null;
				}

				if ((files == null) || (files.Length == 0))
				{
					logger.Info("Handle Image - No files to run cleaner in dir: {0}", Dir);
					return;
				}

				var tmp_msgs = GetMsgFiles();
				if ((tmp_msgs == null) || (tmp_msgs.Count == 0))
				{
					logger.Info("Handle Image - No attachments with valid extension in dir: {0}", Dir);
					return;
				}

				string filename;
				string key = "";
				string folder = Dir.FullName;

				tmp_msgs.ToList().ForEach(x => {
					logger.Info("Image Run tmp_msgs loop  : {0}.", x.Key); }
				);

				int index = 0;
				int pages_count = 0;

				foreach (FileInfo info in files)
				{
					index++;
					try
					{
						string filenamein = info.FullName;
						filename = info.Name;
						key = FoldersBase.GetFileNameNoExtension(filename);

						if (!tmp_msgs.ContainsKey(key))
							continue;

						var data = tmp_msgs[key];

						if (data.WhatToDo == HandleAction.Ignore)
							continue;

						string ext = Utils.GetExtension(info.Name);

						logger.Info("Image Run file  : {0}, extension: {1}.", info.Name, ext);

						string tmp_filein = FoldersBase.GetFilePath(folder, data.GetShortFileName(ext));
						logger.Info("Image Run to_c  : {0}.", tmp_filein);
						FileInfo to_cinfo = Utils.GetFileInfo(tmp_filein);
						logger.Info("Image Run info_to_c  : {0}.", to_cinfo);

						if ((to_cinfo == null) || (!to_cinfo.Exists))
						{
							logger.Warn("Try to run (info_to_c {0})" +
								" file info that empty or not exists (to_c): {1}.", to_cinfo, tmp_filein);
						}
						pages_count = PdfConverter.Instance.CountPages(info);

						if ((data.WhatToDo == HandleAction.Rename) || (pages_count > 1))
						{
							Rename(info, to_cinfo);
							continue;
						}

						string tmp_filein_temp = FoldersBase.GetFilePath(folder, data.GetTempShortFileName(ext));

						FileInfo renamed_info = Utils.GetFileInfo(tmp_filein_temp);

						if ((renamed_info == null) || (!renamed_info.Exists))
						{
							logger.Warn("Try to run (renamed_info) file info that empty or not exists: {0}.", tmp_filein_temp);
						}

						renamed_info = Rename(info, renamed_info);

						if (data.WhatToDo == HandleAction.CleanAndRotate)
						{
							string tmp_fileout = Utils.FormatString("{0}.{1}", Utils.GetSecondsUTCFrom1970().ToString(), ext);
							string tmp_filein_temp_out = FoldersBase.GetPath(folder, tmp_fileout);
							FileInfo to_tempinfo = Utils.GetFileInfo(tmp_filein_temp_out);

							if ((to_tempinfo == null) || (!to_tempinfo.Exists))
							{
								logger.Warn("Try to run (info_to_temp {0})" +
									" file info that empty or not exists (to_temp): {1}.", to_tempinfo, tmp_filein_temp_out);
							}

							RunClean(renamed_info, to_tempinfo, false);
							if (File.Exists(tmp_filein_temp_out))
							{
								to_tempinfo = Utils.GetFileInfo(tmp_filein_temp_out);
								if ((to_tempinfo == null) || (!to_tempinfo.Exists))
								{
									logger.Warn("Try to run CLEAN (info_to_temp) file info that empty or not exists: {0}.", tmp_filein_temp_out);
								}
								RunRotate(to_tempinfo, to_cinfo, false);
								continue;
							}
							RunRotate(renamed_info, to_cinfo, true);
						}
						else if (data.WhatToDo == HandleAction.Clean)
						{
							RunClean(renamed_info, to_cinfo, true);
						}
						else if (data.WhatToDo == HandleAction.Rotate)
						{
							RunRotate(renamed_info, to_cinfo, true);
						}

						if (!File.Exists(tmp_filein))
						{
							Rename(renamed_info, to_cinfo);
						}
					}
					catch (System.Exception ex)
					{
						logger.Error(
							"Failed to create attachments dictionary for a file: {0}. Error: {1}.",
							info.FullName, ex.Message);
					}
				}
			}
			catch (System.Exception ex01)
			{
				logger.Error("Failed to hanlde image(s). ID = {0}. Error: {1}", ID, ex01.Message);
			}
		}

		/// <summary>
		/// Moves info to the target path and returns a FileInfo for the new location. Short names
		/// without spaces (see RENAME_LENGTH), and any move that fails or throws, return the
		/// original info, so callers must check which file they got back.
		/// </summary>
		protected FileInfo Rename(FileInfo info, FileInfo info_to_c)
		{
			// 2.1.7
			
			try
			{
				
				string info_name = info.Name;
				if ((info_name.Length < RENAME_LENGTH) && (!info_name.Contains(" ")))
				{
					return info;
				}
				
				
				if (Utils.MoveTo(info, info_to_c.FullName))
				{
					FileInfo renamed = Utils.GetFileInfo(info_to_c.FullName);
					if ((renamed == null) || (!renamed.Exists))
					{
						logger.Warn("Try to rename (__info_to_c) file info that empty or not exists: {0}.", info_to_c.FullName);
					}
					return renamed;
				}				
			}
			catch
			{ 
			}
			
			return info;
		}
		//2.1.7
		protected void RunClean(FileInfo source, FileInfo destination, bool _rename)
		{
			// Clean is the only script that gets the configured offset appended.
			Run(source, destination, HandleImageData.Instance.CleanBatPath, true, _rename);
		}
		
		protected void RunRotate(FileInfo source, FileInfo destination, bool _rename)
		{
			Run(source, destination, HandleImageData.Instance.RotateBatPath, false, _rename);
		}
		
		protected void Run(FileInfo source, FileInfo destination, string _BatPath, bool addoffset, bool _rename)
		{			
			// The destination file need not exist yet, only its object must be non-null; a missing
			// source or script path is logged and the method returns without running anything.
			if ((source == null) || (!source.Exists) ||	(destination == null) || (string.IsNullOrEmpty(_BatPath)))
			{
				logger.Warn("Invalid files to run clean/rotate !!!!!!!!!!!!!!!");				
				return;
			}

			try
			{
				// The script gets the quoted source and destination paths, "<source>"
				// "<destination>", with the offset as a third bare argument when it is enabled and
				// positive.
				string arguments = Utils.FormatString("\"{0}\" \"{1}\"", source.FullName, destination.FullName);
				if (addoffset && (HandleImageData.Instance.Offset > 0))
				{
					arguments = Utils.FormatString("{0} {1}", arguments, HandleImageData.Instance.Offset);
				}
				logger.Info("Run: Arguments to run cleaner: {0}", arguments);

				// This fixed timeout is handed to RunFile whatever the file size, even though the
				// log line pairs it with the size.
				int timeout = 30;
				logger.Info("Start to run handle image process with file size = {0} and so process timeout = {1}.", source.Length, timeout);
				
				RunFile runfile = new RunFile(_BatPath, arguments,timeout);
				// The script run and the ImageMagick cleanup share one lock, so on this instance
				// the cleanup cannot overlap another script run.
				lock (_lockObject)
				{
					runfile.Run();

           RemoveImageMagickTempFiles();
				}
				
				// A produced destination counts as success and the source is deleted; otherwise
				// the source is kept and, when _rename is set, moved to the destination name.
				if(File.Exists(destination.FullName))
				{
					Utils.Remove(source);
				}
				else 
				{
					if(_rename)
					{
						Rename(source,destination);						
					}
				}
			}
			catch(Exception ex)
			{
				logger.Error("Failed to run text cleaner for the file: {0}. Error: {1}.", source.FullName, ex.Message);
			}
		} 

// Kill процессов magick, висящих после process.exited=true;
protected void KillImageMagick()
        {
            // Two passes: first taskkill, run through cmd with the runas verb and awaited for up
            // to 5 seconds, then each process still named convert is killed one by one. Both
            // passes target every convert process on the machine, not only those started here;
            // errors in the first pass are swallowed, and in the second they are logged per
            // process.
            try
            {
                System.Diagnostics.Process processCommand = new System.Diagnostics.Process();
                System.Diagnostics.ProcessStartInfo infoCommand = new System.Diagnostics.ProcessStartInfo();
                infoCommand.FileName = "cmd.exe"; 
                infoCommand.Arguments = "/C taskkill /im convert.exe /f"; 
                infoCommand.CreateNoWindow = true; 
                infoCommand.UseShellExecute = true; 
                infoCommand.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden; 
                infoCommand.Verb = "runas"; 
                processCommand.StartInfo = infoCommand; 
                processCommand.Start(); 
                processCommand.WaitForExit(5000); 
                processCommand.Dispose(); 
            }
            catch { }

            try
            {
                System.Diagnostics.Process[] prs = System.Diagnostics.Process.GetProcessesByName("convert");
                foreach (System.Diagnostics.Process pr in prs)
                {
                    try
                    {
                        logger.Error("Found image magick convert process. Kill it: {0}", pr.Id);
                        pr.Kill(); 
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to kill image magick process. Error: {0}", ex.Message);
                    }
                }
            }
            catch (System.Exception ex01)
            {
                logger.Error("Failed to get image magick processes. Error: {0}", ex01.Message);
            }
        }

        protected void RemoveImageMagickTempFiles()
        {
            // The kill runs first, then every file matching magick-* in the given temp directory
            // is deleted; a listing failure skips deletion, and a file that cannot be deleted is
            // logged and left.
            KillImageMagick(); 
            string dir2find = @"C:\\Windows\\Temp"; 
            string magick_temp_file2find = "magick-*"; 
            string[] directories = null; 
            try 
            { 
                directories = Directory.GetFiles(dir2find, magick_temp_file2find);
            } catch { }
            if (directories != null) 
            { 
                string dir; 
                for (int i = 0; i < directories.Length; i++) 
                { 
	                dir = directories[i]; 
	                try 
	                { 
		                File.Delete(dir);
		                logger.Trace("Removed image magick temp file: {0}", dir);
	                }
	                catch (Exception ex) 
	                { 
		                logger.Warn("Try to remove image magick temp file: {0}. Error:  {1}", dir, ex.Message);
	                } 
                } 
            } 
        } 

		/// <summary>
		/// Runs a script on explicit input and output paths with RunFile's default timeout, with no
		/// source removal, no renaming and no temp cleanup; tmp_filein must already exist.
		/// </summary>
		protected void Run__(string tmp_filein, string tmp_fileout, FileInfo source, string _BatPath, bool addOffset)
		{
			if ((string.IsNullOrEmpty(tmp_filein)) ||
				(string.IsNullOrEmpty(tmp_fileout)) ||
				(!System.IO.File.Exists(tmp_filein)) ||
				(source == null) ||
				(!source.Exists) ||
				(string.IsNullOrEmpty(_BatPath)))
			{
				logger.Warn("Invalid files to run cleaner!!!!!!!!!!!!!!!");				
				return;
			}

			try
			{
				string arguments = Utils.FormatString("\"{0}\" \"{1}\"", tmp_filein, tmp_fileout);
				if (addOffset && (HandleImageData.Instance.Offset > 0))
				{
					arguments = Utils.FormatString("{0} {1}", arguments, HandleImageData.Instance.Offset);
				}
				logger.Info("Run__: Arguments to run cleaner: {0}", arguments);

				RunFile runfile = new RunFile(_BatPath, arguments);
				lock (_lockObject)
				{
					runfile.Run();
				}
			}
			catch(Exception ex)
			{
				logger.Error("Failed to run text cleaner for the file: {0}. Error: {1}.", source.FullName, ex.Message);
			}
		} 

		/// <summary>
		/// Builds the attachment map for message ID, keyed by file name without extension. Returns
		/// null when the message is not found, has no attachments, or reading them throws; an error
		/// on one attachment skips only that attachment.
		/// </summary>
		protected Dictionary<string, HandleImageForRun> GetMsgFiles()
		{
			hMailServer.Message message = HMailServer.Instance.GetMessage(ID);
			if (message == null)
				return null;

			try
			{
				hMailServer.Attachments atms = message.Attachments;
				if ((atms == null) || (atms.Count == 0))
				{
					logger.Warn("try to GetFilesIn with hMailServer.Attachments == NULL!!!!");
					return null;
				}

				hMailServer.Attachment atm;
				string filename = "";
				string filename2;
				string fname = "";
				string tempFolder = Folders.Instance.TempFolder;
				Dictionary<string, HandleImageForRun> tmp_msgs = new Dictionary<string,HandleImageForRun>();
				int index;
				HandleAction action;
				for (index = 0; index < atms.Count; index++)
				{
					try
					{
						atm = atms[index];
						filename = atm.Filename;

						filename2 = FoldersBase.GetFileName(filename);
						fname = FoldersBase.GetFileNameNoExtension(filename);
						
						// Actions are decided from attachment names, not from the files on disk.
						action = Validate(filename2, fname);

						logger.Info("Handle Image - Start to try to add new image to dictionary name_no_ext: {0}, " + 
							"with HandleAction result: {1}", fname, action);
						if (action == HandleAction.Ignore)
							continue;
						// Two attachments with the same name minus extension, such as a.png and
						// a.jpg, share one key, and only the first is kept, with its own index.
						if (tmp_msgs.ContainsKey(fname))
							continue;

						// The attachment's position in the collection becomes Index, which ties
						// the file names built later to this attachment.
						tmp_msgs.Add(fname, new HandleImageForRun(tempFolder, action, index, ID));

						logger.Info("Handle Image - Added new image to dictionary name_no_ext: {0}", fname);
					}
					catch (Exception ex)
					{
						logger.Error(
							"Failed to create attachments dictionary for a file: {0}. Error: {1}.", 
							filename, ex.Message);
					}
				}

				return tmp_msgs;
			}
			catch (Exception ex01)
			{
				logger.Error("Failed to hanlde image(s). ID = {0}. Error: {1}", ID, ex01.Message);
			}

			return null;
		}
		
		protected HandleAction Validate(string name, string name_no_ext)
		{
			// Ignore is the default, so an attachment named body (in any case), or a failure while
			// reading settings, yields Ignore.
			HandleAction action = HandleAction.Ignore;

			try
			{
				if (!(name_no_ext.ToLower().Equals("body")))
				{
				 	bool clean = (HandleImageData.Instance.IsRunClean &&
						(ContainsExtension(name, HandleImageData.Instance.CExtensions)));
					bool rotate = (HandleImageData.Instance.IsRunRotate &&
						(ContainsExtension(name, HandleImageData.Instance.RExtensions)));
					if (clean)
					{
						// Both switches on, with the extension in both lists, gives
						// CleanAndRotate; this early return skips the log line at the end.
						if (rotate)
						{
							return HandleAction.CleanAndRotate;
						}
					}
					if (clean)
					{
						action = HandleAction.Clean;	
					}
					else if (rotate)
					{						
						action = HandleAction.Rotate;
					}
					else
					{
						// Extensions in neither enabled list still get Rename, so every attachment
						// not named body is at least moved to its final name.
						action = HandleAction.Rename;	
					}
				}
			} //try
			catch (Exception ex)
			{
				logger.Error("Faied to run clean/rotate/rename. File: {0}. Error: {1}", name, ex.Message);
			}
			//2.1.7
			logger.Info("HandleImage Validate HandleAction : {0} for name : {1}, name_no_ext : {2}", action,name,name_no_ext);
			return action;
		}
		
		protected bool ContainsExtension(string filename, string[] _Extensions)
		{
			if (string.IsNullOrEmpty(filename))
				return false;

			try
			{
				string ext = Utils.GetExtension(filename);
				// The lower-cased extension is matched exactly against the list, so entries must
				// be lower case and in the same form Utils.GetExtension returns; a null list
				// throws inside Contains and ends as false.
				ext = ext.ToLower();
				bool res = _Extensions.Contains(ext);
				if (res)
				{
					logger.Info("Found image for text cleaner. FileName: {0}. Extension = {1}.", filename, ext);
				}
				return res;
			}
			catch (Exception ex)
			{
				logger.Error("Failed to check image extension. Error: {0}.", ex.Message);
			}

			return false;
		}

		
	}
}
