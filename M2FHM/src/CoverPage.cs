/*
 * Builds the cover page for a fax recipient and recognises cover page files by name. LoadPage
 * first asks the mail server wrapper to save the cover page. Only if that fails and the cover page
 * configuration is valid does it render the template body into the converter's input folder. The
 * static helpers build and parse names of the form id_number_coverpage.ext, reading the first two
 * underscore-separated parts back as id and number, and scan a message's attachments for a cover
 * page.
 */
using System;
using System.Linq;
using System.Text;
using NLog;
using hMailServer;
using System.IO;
using F2MHelper;
using F2MHelpers;

namespace M2FHM
{
	public class CoverPage
	{
		public const string COVERPAGE			= "coverpage";
		public const string COVERPAGE_FORMAT	= "{0}_{1}_{2}.{3}";
		public const string COVERPAGE_TEMPLATE_FORMAT	= "{0}_coverpage.{1}";
		
		public CoverPage() {
		}

		/// <summary>
		/// Returns true when the cover page file exists afterwards. A file already in the converter
		/// folder is not rewritten and still counts as success. An empty template body writes
		/// nothing, so the result depends only on whether a file already exists.
		/// </summary>
		public bool LoadPage(Message msg, BaseXml bxml)
		{
			long msgId = ((IInterfaceMessage)msg).ID;

			bool result = HMailServer.Instance.SaveCoverPageFile(msg, bxml);

			CoverPageData data = CoverPageData.Instance;

			if (!result && data.IsValidData)
			{
				string templatePath = data.TemplatePath;

				string ext = Utils.GetExtension(templatePath);

				string coverPageFileName = GetCoverPageImageFileName (msgId, bxml.Number, ext);

				string coverPagePath = FoldersBase.GetFilePath(data.ConverterInFolder, coverPageFileName);

				string fileContent		= FaxCustomize.Instance.GetCoverPageBody (msg, bxml);

				if (string.IsNullOrEmpty(fileContent))
				{
					logger.Warn ("Failed to create cover page. Template's content is empty. See : '{0}'.", templatePath);
				}
				else if (!File.Exists(coverPagePath))
				{
					/// Edit document values
					FoldersBase.WriteAllText (data.ConverterInFolder, coverPageFileName, fileContent);
					logger.Info ("Finished to save body page file {0} to directory: {1}.", coverPageFileName, data.ConverterInFolder);
					logger.Trace ("Finished to save body: '{0}' to directory: {1}.", fileContent, data.ConverterInFolder);

					TestDebug.CopyHTML (coverPageFileName, fileContent);
				}

				result = File.Exists(coverPagePath);
			}

			if (result)
			{
				logger.Info ("Succeeded to create coverpage file of the {0}_{1}_coverpage.htm", msgId, bxml.Number);
			}
			else
			{
				logger.Warn ("Failed to create coverpage file of the {0}_{1}_coverpage.htm", msgId, bxml.Number);
			}

			return result;
		}

		/// <summary>
		/// Example: id 42, number 5551234 and ext htm give 42_5551234_coverpage.htm. With an empty
		/// number they give 42_coverpage.htm.
		/// </summary>
		public static string GetCoverPageImageFileName (long id, string number, string ext)
		{
			if (!string.IsNullOrEmpty(number))
			{
				return Utils.FormatString (COVERPAGE_FORMAT, id, number, COVERPAGE, ext);
			}

			return Utils.FormatString (COVERPAGE_TEMPLATE_FORMAT, id.ToString(), ext);
		}
		
		/// <summary>
		/// The name is lower-cased before the substring test against the configured CoverPageName,
		/// and null or empty input returns false. Unlike the variant below, this test does not
		/// depend on IsAddCoverPage.
		/// </summary>
		public static bool IsCoverPageFile (string number)
		{
			number = string.IsNullOrEmpty(number) ? null : number.ToLower();

			return
				!string.IsNullOrEmpty(number) &&
				number.Contains(CoverPageData.Instance.CoverPageName);
		}

		public static bool IsCoverPageFile_old (string number)
		{
			if (CoverPageData.Instance.IsAddCoverPage && !string.IsNullOrEmpty(number))
			{
				number = number.ToLower();

				return number.Contains (CoverPageData.Instance.CoverPageName);
			}

			return false;
		}

		/// <summary>
		/// For 42_5551234_coverpage.htm the extension is dropped and the second underscore part,
		/// 5551234, is returned. A name without an underscore, or any exception, gives an empty
		/// string.
		/// </summary>
		public static string GetNumberFromCoverPageFileName (string filename)
		{
			try
			{
				logger.Trace ("Start to get number from file: {0}.", filename);
				string file = Path.GetFileNameWithoutExtension (filename);
				string[] numbers = file.Split (new char[] { '_' });					
				return (numbers.Length > 1 ? Utils.GetString (numbers [1], "") : "");
			}
			catch (Exception ex)
			{
				logger.Error ("Failed to get sub index from the file: {0}. error: {1}", filename, ex.Message);
			}

			return "";
		}

		/// <summary>
		/// Takes the first underscore part as the id, so 42_5551234_coverpage.htm yields 42.
		/// Non-numeric text or an exception yields 0.
		/// </summary>
		public static long GetIdFromCoverPageFileName (string filename)
		{
			long sendId = 0;
			try
			{
				logger.Trace ("Start to get number from file: {0}.", filename);
				string file = Path.GetFileNameWithoutExtension (filename);
				string[] numbers = file.Split (new char[] { '_' });					
				sendId = (numbers.Length > 0 ? Utils.GetLong (numbers [0], 0) : 0);
			}
			catch (Exception ex)
			{
				logger.Error ("Failed to get sub index from the file: {0}. error: {1}", filename, ex.Message);
			}

			return sendId;
		}


		public static bool HasCoverPage (long id)
		{
			return HasCoverPage (HMailServer.Instance.GetMessage(id));
		}

		/// <summary>
		/// A null message, for example one not found by id in the overload above, logs a warning
		/// and returns false.
		/// </summary>
		public static bool HasCoverPage (Message msg)
		{
			if (msg == null)
			{
				logger.Warn("Failed check if the message has cover page attachment.");
				return false;
			}

			// Returns at the first attachment whose file name passes IsCoverPageFile.
			int count = msg.Attachments.Count;

			for (int i = 0; i < count; i++)
			{
				Attachment a = msg.Attachments[i];
				if (IsCoverPageFile(a.Filename))
				{
					logger.Debug ("Message has cover page attachment.");

					return true;
				}
			}

			return false;
		}

		protected static Logger logger = LogManager.GetCurrentClassLogger();
	}
}
