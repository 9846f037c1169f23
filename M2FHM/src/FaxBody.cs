/*
 * Produces the HTML pages that stand in for an e-mail's body when it is faxed. Create writes
 * id_body.html into a folder, from the message's HTML body or else from its plain text wrapped in
 * the configured body template or a built-in default page. CreateBlende writes a placeholder page
 * saying there are no attachments. Both set ID, FileName and FilePath for the caller and keep a
 * file that already exists. Static helpers extract a trimmed body text and recognise body and
 * blende files by name.
 */
using System;
using System.Linq;
using System.Text;
using NLog;
using System.IO;
using F2MHelper;

namespace M2FHM
{
	public class FaxBody
	{
		public const string BODY = "body";
		public const string BODY_FILE_NAME = "body.html";

		/// <summary>
		/// Built once from the fax sender extension when the type is initialised; with extension
		/// pdf it is blende.pdf.
		/// </summary>
		public static readonly string BLENDE_FILE_NAME = "blende." + Folders.Instance.FaxSenderExtension;

		protected static Logger logger = LogManager.GetCurrentClassLogger();

		public FaxBody() 
		{
		}

		public long ID { get; private set; }

		public string FilePath { get; private set; }

		public string FileName { get; private set; }

		/// <summary>
		/// fileName must not be null. The test is a suffix match on the lower-cased name, so
		/// 42_BLENDE.pdf matches when the extension is pdf.
		/// </summary>
		public static bool IsBlendFile(string fileName)
		{
			fileName = fileName.ToLower();

			return fileName.EndsWith(BLENDE_FILE_NAME);
		}


		/// <summary>
		/// Returns true at once if the file already exists, without rewriting it; otherwise the
		/// result is whatever WriteAllText reports.
		/// </summary>
		public bool CreateBlende (string fileFolder, hMailServer.Message msg)
		{
			ID = msg.ID;
			FileName = Utils.FormatString("{0}_{1}", ID, BLENDE_FILE_NAME); 
			FilePath = FoldersBase.GetFilePath(fileFolder, FileName);

			if (File.Exists(FilePath))
			{
				return true;
			}

			logger.Info ("Start to create blende file: {0}", FilePath);

			return FoldersBase.WriteAllText (FilePath, GetHtm("No Attachments!"));
		}

		public bool Create (string fileFolder, hMailServer.Message msg)
		{
			ID = msg.ID;
			FileName = Utils.FormatString("{0}_{1}", ID, BODY_FILE_NAME); 
			FilePath = FoldersBase.GetFilePath(fileFolder, FileName);

			if (File.Exists(FilePath))
			{
				return true;
			}

			logger.Info ("Start to create body file: {0}", FilePath);

			string msgBody = null;

			string sHtmlBody = msg.HTMLBody;
			// An HTML body is written unchanged. Plain text is used only when there is no HTML
			// body, and then it is substituted into the template's body placeholder.
			if (!string.IsNullOrEmpty(sHtmlBody))
			{
				msgBody		= sHtmlBody;
			}
			else
			{
				/// Parse the inner htm text from body.
				msgBody		= GetTextBody(msg);

				if (!string.IsNullOrEmpty(msgBody))
				{
					string bodyTemplate = GetBodyTemplate();
					if (string.IsNullOrEmpty(bodyTemplate))
					{
						bodyTemplate = GetDefaultHtm();
					}

					msgBody = Customization.ReplaceBody (bodyTemplate, PlaceHolders.BODY_DATA, msgBody);
				}
			}

			// A message with neither an HTML body nor non-blank text writes no file and returns
			// false.
			if (string.IsNullOrEmpty(msgBody))
			{
				return false;
			}

			return FoldersBase.WriteAllText (FilePath, msgBody);
		}

		/// <summary>
		/// Returns null when no body template path is configured, so Create falls back to the
		/// default page.
		/// </summary>
		protected string GetBodyTemplate ()
		{
			string bodyTemplatePath = CoverPageData.Instance.BodyPath;
			if (string.IsNullOrEmpty(bodyTemplatePath))
			{
				return null;
			}

			return FoldersBase.ReadAllText (bodyTemplatePath);
		}

		protected string GetBodyTemplate (string inner_text)
		{
			string bodyTemplatePath = CoverPageData.Instance.BodyPath;
			if (string.IsNullOrEmpty(bodyTemplatePath))
			{
				return null;
			}

			return FoldersBase.ReadAllText (bodyTemplatePath);
		}

		/// <summary>
		/// Text made only of line breaks and whitespace becomes null. Otherwise each CRLF becomes
		/// &lt;br/&gt; so the line breaks survive in HTML; 'a\r\nb' becomes 'a&lt;br/&gt;b'.
		/// </summary>
		protected static string GetTextBody (hMailServer.Message msg)
		{
			string msgBody = msg.Body;
	        
			if (!string.IsNullOrEmpty(msgBody))
			{
				string msgBodyCheck = msgBody.Replace("\r\n", "");
				msgBodyCheck = msgBodyCheck.Trim();

				msgBody = string.IsNullOrEmpty(msgBodyCheck) ? null : msgBody.Replace("\r\n", "<br/>");
			}

			return msgBody;
		}

		/// <summary>
		/// For '&lt;html&gt;&lt;body class=x&gt;&lt;p&gt;Hi&lt;/p&gt;&lt;/body&gt;&lt;/html&gt;',
		/// the text after the '&lt;' of '&lt;body' is taken and cut before '&lt;/body'. It then
		/// starts at its first '&lt;', giving '&lt;p&gt;Hi&lt;/p&gt;'. If '&lt;body' or '&lt;/body'
		/// is missing, or the inner part has no '&lt;', the full HTML is kept. An empty HTML body
		/// falls back to the plain text, and the result is trimmed and never null.
		/// </summary>
		public static string GetBody (hMailServer.Message msg)
		{
			/// Parse inner htm text from email content.
			string sHtmlBody = msg.HTMLBody;
			if (!string.IsNullOrEmpty(sHtmlBody))
			{
				try
				{
					int start_index = sHtmlBody.IndexOf ("<body");
					
					/// Start to find body data.
					if (start_index > -1)
					{
						string sBody				= sHtmlBody.Substring(start_index + 1);
						if (!string.IsNullOrEmpty(sBody))
						{
							int end_index			= sBody.IndexOf ("</body");
						
							/// Start to find body data.
							if (end_index > -1)
							{
								string sBodyNew		= sBody.Substring (0, end_index);
								if (!string.IsNullOrEmpty(sBodyNew))
								{
									int start_index_new = sBodyNew.IndexOf ("<");
									if (start_index_new > -1)
									{
										sHtmlBody		= sBodyNew.Substring(start_index_new);
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					logger.Error ("failed to get inner html text from email body content: {0}. Error: {1}.", sHtmlBody, ex.Message);
				}
			}

			string sBodyData = string.IsNullOrEmpty(sHtmlBody) ? GetTextBody(msg) : sHtmlBody;
			sBodyData = string.IsNullOrEmpty(sBodyData) ? "" : sBodyData.Trim();
	        
			if (string.IsNullOrEmpty(sBodyData))
			{
				logger.Info ("The message id = {0} from : {1} has no body.", msg.ID.ToString(), msg.From);
			}
			else
			{
				logger.Info ("The message id = {0} from : {1} has body: {2}.", msg.ID.ToString(), msg.From, sBodyData);
			}

			return sBodyData;
		}

		/// <summary>
		/// Puts body into the placeholder of the built-in default page.
		/// </summary>
		protected static string GetHtm (string body)
		{
			string htm = GetDefaultHtm();
			htm = Customization.ReplaceBody (htm, PlaceHolders.BODY_DATA, body);
			return htm;
		}

		protected static string GetDefaultHtm()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append ("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");
			sb.Append ("<html><body>");
			sb.Append ("<table width=\"100%\" border=\"0\">");
			sb.Append ("<tr><td>");
			// The body placeholder is written between percent signs, as the marker that the
			// ReplaceBody calls substitute.
			sb.Append ("%"); sb.Append (PlaceHolders.BODY_DATA); sb.Append ("%");
			sb.Append ("</td></tr>");
			sb.Append ("</table>");
			sb.Append ("</body></html>");

			return sb.ToString();
		}

		
		/// <summary>
		/// Matches names containing _body.&lt;sender extension&gt; after lower-casing, e.g.
		/// 42_body.pdf when the extension is pdf. Null or empty names return false.
		/// </summary>
		public static bool IsBodyFile(string fileName)
		{
			if (!string.IsNullOrEmpty(fileName))
			{
				fileName = fileName.ToLower();

				string name = Utils.FormatString ("_{0}.{1}", BODY, Folders.Instance.FaxSenderExtension);

				return fileName.Contains (name);
			}

			return false;
		}
	}
}
