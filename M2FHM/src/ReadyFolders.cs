/*
 * Scans the per-message subdirectories of the ready folder. Once every valid recipient number of a
 * message has a result, it e-mails the sender the outcome and removes both the folder and the
 * fax-out row. Handle passes each directory to LoadDir. LoadDir counts result files plus failures
 * already known to SourceFolder against the valid numbers, and waits while these differ or while
 * files are locked. Result XML files are split into sent and failed lists, and AdddFailedNumbers
 * then adds the known failures that had no XML. MoveXml files a single result into its message
 * folder after writing its outcome to the data store.
 */
using System;
using System.Collections.Generic;
using System.IO;

using hMailServer;

using F2MHelper;
namespace M2FHM
{
	public class ReadyFolders : SourceBase
	{
		// --------------------------------- CONSTRUCTORS --------------------------------------
		#region --------------------------------- CONSTRUCTORS --------------------------------------
		private ReadyFolders()
		{
			Init();
		}
		#endregion --------------------------------- CONSTRUCTORS --------------------------------------
		// --------------------------------- PUBLIC METHODS --------------------------------------
		#region --------------------------------- PUBLIC METHODS --------------------------------------
		public static ReadyFolders Instance
		{
			get { return _instance; }
		}
		#endregion --------------------------------- PUBLIC METHODS --------------------------------------
		// --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		#region --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		protected override void Init()
		{
			Folder = Folders.Instance.Ready;
		}
		/// <summary>
		/// Returns true whether or not any directory exists. Errors are caught per directory inside
		/// LoadDir.
		/// </summary>
		protected override bool Handle(Message _msg)
		{
			DirectoryInfo[] infos = Utils.GetDirectoriesInfo(Folder, "");
			if (infos == null || infos.Length == 0)
			{
				return true;
			}
			
			foreach (DirectoryInfo info in infos)
			{
				LoadDir(info);
			}
			
			return true;
		}
		#endregion --------------------------------- PROTECTED OVERRIDED METHODS --------------------------------------
		// --------------------------------- PROTECTED METHODS --------------------------------------
		#region --------------------------------- PROTECTED METHODS --------------------------------------
		protected void LoadDir(DirectoryInfo dir)
		{
			try
			{
				// Directories that fail FoldersManager validation are skipped. Otherwise the
				// message id comes from the directory name through GetIdByDir.
				if (!FoldersManager.Instance.IsValidDirectory(dir))
				{
					return;
				}

				string full_dir_name = dir.FullName;
				long id = GetIdByDir(full_dir_name);

				FileInfo[] source_files = GetFilesFromIdFolder(id);
				
				if (source_files == null || source_files.Length == 0)
				{
					return;
				}

				List<string> valid_numbers = SValidNumbers.Instance.GetOrAdd(id);

				if (valid_numbers == null || valid_numbers.Count == 0)
				{
					return;
				}

				Dictionary<string, ErrorItem> dict_sent_failed = SourceFolder.Instance.GetFailed(id);
				
				int failed_count = dict_sent_failed == null ? 0 : dict_sent_failed.Count;

				// Completeness check. With 3 valid numbers, 2 files plus 1 known failure goes
				// ahead, while 2 files and no known failure waits for a later pass.
				if (source_files.Length + failed_count != valid_numbers.Count)
				{
					return;
				}

				logger.Trace("Start to handle the folder: {0}.", full_dir_name);

				// Locked files leave the folder for the next pass.
				if (Utils.IsFilesLocked(full_dir_name))
				{
					logger.Debug("Files in the directory: {0} in use. Quit.", full_dir_name);
					return;
				}
				
				logger.Info("Fax sent to all numbers by message ID: {0}", id);
				
				List<string> list_sent_ok_numbers = new List<string>();
				
				List<SentResultData> list_sent_ok   = new List<SentResultData>();
				List<SentResultData> list_sent_failed = new List<SentResultData>();

                List<string> list_sent_failed_numbers = new List<string>();

				Dictionary<string, string> twaynames = new Dictionary<string, string>(); // number => subject

				string file_name = "";
				string file_path = "";
				string number    = "";
				string remote_id = "";

                ErrorItem item_ok = Errors.Instance.ErrorOk;
                int err_code = item_ok.Error;
				
				foreach (FileInfo info in source_files)
				{
					file_name = info.Name;
					file_path = info.FullName;

					// Only files ending in the xml extension are read. Other files still count
					// toward the completeness check but add no result.
					if (file_name.EndsWith(FaxExtensions.xml.ToString()))
					{
						BaseXml _xml = new BaseXml(file_name);
						number = _xml.Number;
						
                        if (_xml.FileExist) // xml exist
						{
							err_code = _xml.GetInt(Columns.error);

							// A value of -1 is replaced by the requestState node of faxoutinfo,
							// which is also written back into the XML under the error column.
							if (err_code == -1)
							{
								err_code = Utils.GetNodeIntValue(file_path, XmlNodes.faxoutinfo, Columns.requestState);
                                _xml.Update(Columns.error.ToString(), err_code);
							}
						}
						remote_id = _xml.GetString(Columns.remoteid);
						if (err_code == item_ok.Error)
						{
							list_sent_ok_numbers.Add(number);
							
							logger.Info("FAX SENT RESULT == OK. ID = {0}, NUMBER = {1}", id, number);

							SentResultData data = new SentResultData(id, number, remote_id, item_ok);
							list_sent_ok.Add(data);
						}
						else
						{
							ErrorItem item_sent_failed = Errors.Instance.GetErrorItem(err_code);
							
							string send_result = Utils.FormatString("number = {0}, error = {1}, note = {2}"
							                                        , number, item_sent_failed.Error, item_sent_failed.Note);
							
							string file_content = FoldersBase.ReadAllText(file_path);
							logger.Warn("------------------------------------- Failed to send fax receiver result -------------------------------------");
							logger.Warn(file_content);
							logger.Warn("------------------------------------- Failed to send fax receiver result -------------------------------------");
							logger.Warn("Failed result: " + send_result);
							
							// Dictionary.Add throws on a repeated number. The catch below then
							// logs the error, and the folder stays for the next pass.
							twaynames.Add(number, item_sent_failed.Note);

							SentResultData data = new SentResultData(id, number, remote_id, item_sent_failed);
							list_sent_failed.Add(data);
							
							list_sent_failed_numbers.Add(number);
						}
					}
				}
				
                // Failures known only to SourceFolder are appended after the XML results, skipping
                // numbers that already have a failed XML entry.
                AdddFailedNumbers(ref list_sent_failed, id, dict_sent_failed, list_sent_failed_numbers);

				Email.Instance.SendEmailResult(id, list_sent_ok, list_sent_failed);

				// The folder and the fax-out row are removed after the result e-mail. An
				// exception while sending leaves them for the next pass.
				RemoveFolder(id);

				UpdateData.Instance.DeleteFaxOut(id);
			}
			catch (Exception err)
			{
				logger.Error("Failed to load the directory: {0}. Error: {1}", dir.FullName, err.Message);
			}
		}
		/// <summary>
		/// Appends a result with an empty remote id for each dict entry whose number has no failed
		/// XML result, changing the list in place. For dict {A, B} where A already failed, only B
		/// is added. A null or empty dict leaves the list unchanged.
		/// </summary>
		protected void AdddFailedNumbers(ref List<SentResultData> list_sent_failed, long id, Dictionary<string, ErrorItem> dict, List<string> list_sent_failed_numbers)
		{
			if (dict == null || dict.Count == 0)
			{
				return;
			}

            foreach (var pair in dict)
            {
                try
                {
                    if (list_sent_failed_numbers.Contains(pair.Key))
                    {
                        continue; // has responsed xml and had added already
                    }

                    list_sent_failed.Add(new SentResultData(id, pair.Key, "", pair.Value));
                }
                catch
                {

                }
            }
        }
		private void AppendNotNumber(long id, ref System.Text.StringBuilder failed)
		{
			List<string> not_numbers = MailUtils.FaxToNotNumbers(HMailServer.Instance.GetMessage(id));
			
			if (not_numbers == null || not_numbers.Count == 0)
			{
				return;
			}
			
			string note = Configurations.Instance.GetString(ConfigOptionalNames.INVALID_PHONE_ERROR_MESSAGE);
			
			foreach (string s in not_numbers)
			{
				MailUtils.Append2String(ref failed, Utils.FormatString("{0} ({1})", s, note));
			}
		}
		/// <summary>
		/// Gets the id and number from the file name. A zero id or an empty number leaves the file
		/// in place, and a non-XML file is deleted once the message subfolder exists.
		/// </summary>
		public void MoveXml(FileInfo info, bool succeeded, string sourceFolder)
		{
			string full_name = info.FullName;
			string file_name = info.Name;

			string str_id = "";
			string number = "";

			Utils.SplitFileName(file_name, ref str_id, ref number);

			long id = Utils.GetLong(str_id, 0);
			
			if (id == 0 || string.IsNullOrEmpty(number))
			{
				return;
			}
			
			string subfolder = GetFolder(id);
			
			if (!FoldersBase.CreateDir(subfolder))
			{
				return;
			}

			if (!file_name.EndsWith(FaxExtensions.xml.ToString()))
			{
				Utils.Remove(info);
				return;
			}
			
			ErrorItem o_error;
			
			
			ErrorItem ok_error = Errors.Instance.ErrorOk;
			
			// On failure the code comes from requestState. Any code outside the range from
			// FOLDER_READY_ERROR to MaxFaxReceiveError becomes FOLDER_DIALED_ID_ERROR.
			if (succeeded)
			{
                o_error = ok_error;
			}
			else
			{
				int err_code    = Utils.GetNodeIntValue(full_name, XmlNodes.faxoutinfo, Columns.requestState);
				int errorSent   = Errors.Instance.GetErrorItem(ConfigOptionalNames.FOLDER_READY_ERROR).Error;
				int errorDialed = Errors.Instance.GetErrorItem(ConfigOptionalNames.FOLDER_DIALED_ID_ERROR).Error;
				int errorMax    = Errors.Instance.MaxFaxReceiveError.Error;
			
				if (err_code < errorSent || err_code > errorMax)
				{
					err_code = errorDialed;
				}
				o_error = Errors.Instance.GetErrorItem(err_code);
			}
			
			string remote_id    = Utils.GetNodeValue(full_name, XmlNodes.faxoutinfo, Columns.remoteid);
			// A missing remote id is stored as an empty string.
			remote_id = string.IsNullOrEmpty(remote_id) ? "" : remote_id;
			
			logger.Info("Got remote Id = {0}, from fax receiver of id = {1} and number = {2}", remote_id, id, number);
			
			// responsecode always gets the OK code; error and faxErrorText carry the actual outcome.
			UpdateData.Instance.Update(id, number, new Dictionary<Columns, object>()
			                           {
			                           	{Columns.error, o_error.Error},
			                           	{Columns.faxErrorText, o_error.Note},
			                           	{Columns.remoteid, remote_id},
			                           	{Columns.responsecode, ok_error.Error}
			                           });
			
			// The file is moved last, after the data update, into the per-message subfolder from
			// GetFolder.
			Utils.MoveFile(file_name, sourceFolder, subfolder);
		}
		
		#endregion --------------------------------- PROTECTED METHODS --------------------------------------
		// --------------------------------- PRIVATE METHODS --------------------------------------
		#region --------------------------------- PRIVATE METHODS --------------------------------------
		protected static readonly ReadyFolders _instance = new ReadyFolders();
		#endregion --------------------------------- PRIVATE METHODS --------------------------------------

	}
}
