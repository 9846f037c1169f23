/*
 * Supplies the send result email customization and the attachment file name for a sent fax. Init
 * reads the attachment name template and the result page branding from configuration.
 * GetAttacmentName fills that template through GetUserHolders, which takes values from the message
 * and from the fax XML of the message's first valid number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
	public class EmailCustomization : Customization
	{
		#region Instance

		protected static readonly EmailCustomization _instance = new EmailCustomization();

		#endregion

		#region Properties

		#endregion

		#region Ctor

		private EmailCustomization()
		{
			Init();
		}

		#endregion

		#region GetInstance

		public static EmailCustomization Instance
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
			Configurations config = Configurations.Instance;
			// The configured attachment name is passed to Utils.GetNoInvalidPathCharsFileName
			// together with a default template.
			_attachment_name = Utils.GetNoInvalidPathCharsFileName(config.GetString(ConfigRequiredNames.FAX_ATTACHMENT_NAME), "%PH_from%_%PH_to%_%PH_id%");
			base.Load(
				config.GetString(ConfigRequiredNames.SEND_RESULT_PAGE_PATH),
				config.GetString(ConfigRequiredNames.COMPANY_NAME),
				config.GetString(ConfigRequiredNames.COMPANY_HREF),
				config.GetString(ConfigRequiredNames.SERVICE_NAME),
				config.GetString(ConfigOptionalNames.SUPPORT_MAIL)
			);
		}

		#endregion

		/// <summary>
		/// A non-empty number is replaced by the first entry of the message's valid number list,
		/// and an empty number or empty list gives "". So the caller's number only decides whether
		/// the lookup happens, not which number is used.
		/// </summary>
		protected string GetValidNumber(long id, string number)
		{
			if (string.IsNullOrEmpty(number))
			{
				return "";
			}
			List<string> validNumber = SValidNumbers.Instance.GetOrAdd(id);
			if (validNumber == null || validNumber.Count == 0)
			{
				return "";
			}
			try
			{
				number = validNumber.First();
			}
			catch (Exception ex)
			{
				logger.Error("Failed to get valid phone number. Error: {0}.", ex.Message);
			}
			if (!string.IsNullOrEmpty(number))
			{
				return number;
			}
			return "";
		}

		#region GetHolders

		protected Dictionary<PlaceHolders, string> GetUserHolders(Message source, string number)
		{
			Dictionary<PlaceHolders, string> placeHolder = null;
			if (source != null)
			{
				long id = source.ID;
				number = GetValidNumber(id, number);
				try
				{
					BaseXml bxml = new BaseXml(id, number);
					string fromName = "";
					string TSID = "";
					// Sender name and caller id come from the faxoutinfo node of the fax XML when
					// that file exists. When empty, they fall back to the text before the first
					// '@' of the from address and to the valid number.
					if (bxml.FileExist)
					{
						fromName = Utils.GetNodeValue(bxml.FilePath, XmlNodes.faxoutinfo, FaxElements.SenderName);
						TSID = Utils.GetNodeValue(bxml.FilePath, XmlNodes.faxoutinfo, FaxElements.CallerID);
					}
					if (string.IsNullOrEmpty(fromName))
					{
						fromName = source.FromAddress;
						// Split always returns at least one element, so fromName ends up as the
						// text before the first '@'.
						string[] addressParts = source.FromAddress.Split('@');
						if (addressParts != null && addressParts.Length > 0)
						{
							fromName = addressParts[0];
						}

					}
					if (string.IsNullOrEmpty(TSID))
					{
						TSID = number;
					}
					placeHolder = new Dictionary<PlaceHolders, string>();
					placeHolder.Add(PlaceHolders.PH_from, source.FromAddress);
					placeHolder.Add(PlaceHolders.PH_callednum, TSID);
					placeHolder.Add(PlaceHolders.fromname, fromName);
					placeHolder.Add(PlaceHolders.PH_id, id.ToString());
					placeHolder.Add(PlaceHolders.sentfrom, source.Date.ToString());
				}
				catch (Exception ex)
				{
					// After a failure, the result is either null or the partly filled dictionary,
					// and GetAttacmentName passes it on to GetBody as it is.
					logger.Error("Failed to add place holders. Error: {0}.", ex.Message);
				}
			}
			return placeHolder;
		}

		public string GetAttacmentName(Message source, string number)
		{
			Dictionary<PlaceHolders, string> phValues = GetUserHolders(source, number);
			string result = GetBody(_attachment_name, phValues);
			logger.Trace("Attacment name for ID = {0} and number = {1} is : {2}.", source.ID, number, result);
			return result;
		}

		#endregion

	}
}
