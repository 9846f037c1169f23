using System;
using System.Collections.Generic;
using System.IO;
using F2MHelper;
using NLog;

namespace Fax_To_Email
{
    /// <summary>
    /// A received fax: its XML file (root faxinfo, written by the fax receiver beside the TIFF
    /// image) and the recipient it belongs to. The recipient is looked up once by the called
    /// number through the web admin, and its e-mail, name, printer and the result are kept in the
    /// file's service nodes.
    /// </summary>
    public class FaxXml
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        private ConfigOptionalNames _validResult;

        /// <summary>
        /// Throws when the file cannot be read as XML.
        /// </summary>
        public FaxXml(string xmlFileUrl)
        {
            if (HandleXDocument.Instance.Read(xmlFileUrl) == null)
            {
                throw new InvalidDataException("Failed to read the fax XML file: " + xmlFileUrl);
            }
            FileUrl = xmlFileUrl;
            FileName = FoldersBase.GetFileName(xmlFileUrl);
            ID = F2MHelper.Utils.GetId(xmlFileUrl);
            ToD = GetNodeValue(FaxElements.RECEIVER);
            FromD = GetNodeValue(FaxElements.ORIGINATING_ADDRESS);
            DisplayName = GetNodeValue(FaxElements.ORIGINATING_NAME);
            RemoteIDD = GetNodeValue(FaxElements.remoteid);
            Pages = F2MHelper.Utils.GetInt(GetNodeValue(FaxElements.PAGES), 0);
            FaxError = GetNodeValue(FaxElements.ERROR_ID);
            CreationTime = File.GetCreationTime(xmlFileUrl);
            LoadRecipient();
        }

        public string FileUrl { get; private set; }
        public string FileName { get; private set; }
        public string ID { get; private set; }
        /// <summary>The called number, which names the recipient.</summary>
        public string ToD { get; private set; }
        public string FromD { get; private set; }
        public string DisplayName { get; private set; }
        public string RemoteIDD { get; private set; }
        public int Pages { get; private set; }
        public string FaxError { get; private set; }
        public DateTime CreationTime { get; private set; }
        public string Email { get; private set; }
        public string UserName { get; private set; }
        public string PrinterName { get; private set; }

        public ConfigOptionalNames ValidResult
        {
            get { return _validResult; }
            set
            {
                _validResult = value;
                SetNodeValues(new Dictionary<string, object> { { FaxElements.valid_result.ToString(), value } });
            }
        }

        public string GetNodeValue(FaxElements node)
        {
            return F2MHelper.Utils.GetNodeValue(FileUrl, node);
        }

        public bool UpdateNodeValue(FaxElements node, object value)
        {
            return F2MHelper.Utils.SetNodeElementValue(FileUrl, node, value);
        }

        /// <summary>
        /// The fax image ready to attach, in the temp folder under the customized attachment
        /// name; a TIFF is turned into the configured fax extension on the first call.
        /// </summary>
        public string LoadTemplateAttacment()
        {
            return Attacments.Instance.Load(ID, EmailCustomization.Instance.GetAttacmentName(this));
        }

        /// <summary>
        /// A known recipient gives result_ok; a called number the web admin does not know, or no
        /// answer, gives result_un_permited.
        /// </summary>
        private void LoadRecipient()
        {
            Email = GetNodeValue(FaxElements.email);
            UserName = GetNodeValue(FaxElements.displayname);
            PrinterName = GetNodeValue(FaxElements.printer);
            if (Enum.TryParse(GetNodeValue(FaxElements.valid_result), out _validResult))
            {
                return;
            }
            _validResult = ConfigOptionalNames.result_un_permited;
            try
            {
                SXmlWebRequest request = WebRequestManager.GetUser(new UriBuilder(Configurations.Instance.WebAdminUriBuilder.Uri), ToD);
                if (request != null && request.IsValid())
                {
                    Email = F2MHelper.Utils.GetString(request.Items.ContainsKey("email") ? request.Items["email"] : null, "");
                    UserName = F2MHelper.Utils.GetString(request.Items.ContainsKey("displayname") ? request.Items["displayname"] : null, "");
                    PrinterName = F2MHelper.Utils.GetString(request.Items.ContainsKey("printer") ? request.Items["printer"] : null, "");
                    if (!string.IsNullOrEmpty(Email) || !string.IsNullOrEmpty(PrinterName))
                    {
                        _validResult = ConfigOptionalNames.result_ok;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to get the recipient of the fax {0} by number {1}. Error: {2}.", FileUrl, ToD, e.Message);
            }
            SetNodeValues(new Dictionary<string, object>
            {
                { FaxElements.email.ToString(), Email },
                { FaxElements.displayname.ToString(), UserName },
                { FaxElements.printer.ToString(), PrinterName },
                { FaxElements.valid_result.ToString(), _validResult }
            });
        }

        private void SetNodeValues(Dictionary<string, object> values)
        {
            F2MHelper.Utils.SetNodeElementValues(FileUrl, FaxElements.faxinfo, values, true, true);
        }
    }
}
