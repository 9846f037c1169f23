/*
 * Builds the HTML bodies of the sent-result, info, preview, failed and cover pages by filling
 * placeholders in customization templates. Each public builder collects message data, such as ID,
 * subject, page count, recipients and display name, into GetBaseBody, which appends the values to
 * the given customization and returns its body. The sent page also gets a table of per-number
 * result rows in PH_RESULTS. Sent and failed pages are then trimmed by CutBodyByDisplay using the
 * ok-variant or failed-variant section markers. The single instance reads the OK and failed error
 * items and the remote-ID display flag once, at construction.
 */
using hMailServer;
using F2MHelper;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace M2FHM
{
    internal class FaxCustomize 
    {
        private FaxCustomize()
        {
           Init();
        }

       
        public static FaxCustomize Instance { get { return _instance; } }

        protected void Init()
        {
            ok_error = F2MHelper.Errors.Instance.ErrorOk;
            failed_error = F2MHelper.Errors.Instance.ErrorFailed;
            // Read once when the instance is built, so the number of cells AddTD writes per row
            // stays fixed for the life of the process.
            _display_remoteid = Configurations.Instance.GetBool(ConfigOptionalNames.SEND_DISPLAY_REMOTEID);
        }

        public string GetSentPageBody(Message msg, List<SentResultData> ok, List<SentResultData> failed, List<SentResultData> convertFailed)
        {
            // Uses the email template with a real page count, fills PH_RESULTS with the result
            // rows, then trims the body with the ok-variant markers.
            string result = GetPageBody(_ecust, msg, false);
            result = Customization.ReplaceBody(result, PlaceHolders.PH_RESULTS, GetResultTRs(msg, ok, failed, convertFailed));
            result = CutBodyByDisplay(result, false);
            logger.Trace("Finished to create SENT FAXES page body: {0}", result);
            return result;
        }

        public string GetInfoPageBody(Message msg)
        {
            // Info and preview bodies use their own templates and are returned without any section
            // trimming.
            string result = GetPageBody(_infocust, msg, false);
            logger.Trace("Finished to create INFO FAXES page body: {0}", result);
            return result;
        }

        public string GetPreviewPageBody(Message msg)
        {
            string result = GetPageBody(_previewcust, msg, false);
            logger.Trace("Finished to create PREVIEW FAXES page body: {0}", result);
            return result;
        }

        public string GetFailedPageBody(Message msg)
        {
            logger.Trace("Start to create FAILED page body of ID: {0}", msg.ID);
            // Passing failed = true makes GetPageBody use a page count of 0. GetBaseBody then
            // takes the count and time from the stored message, and the body is trimmed with the
            // failed-variant markers.
            string result = GetPageBody(_ecust, msg, true);
            result = CutBodyByDisplay(result, true);
            logger.Trace("Finished to create FAILED page body: {0}", result);
            return result;
        }

        public string GetCoverPageBody(Message msg, BaseXml bxml)
        {
            // Cover data comes from the job XML. Called number goes to PH_TO_FAX, sender name to
            // PH_FROM, job reference to PH_FROM_FAX and CSID to PH_FROM_NUMBER, while the display
            // name is passed empty.
            long id = bxml.ID;
            int count = SourceFolder.Instance.GetParentImageCountPages(id);
            string subject = HMailServer.Instance.GetSubject(msg);
            string result = GetBaseBody(_cpcust, id, subject, count,
                bxml.GetString(Columns.callednum),
                bxml.GetString(Columns.senderName),
                bxml.GetString(Columns.JOBREFERENCE),
                "",
                bxml.GetString(Columns.CSID));

            string _page_details = "";
            // An empty details string removes the displayCoverpageBody section through
            // CutBodyByDisplay. Non-empty details would replace PH_METADATA instead.
            result = (string.IsNullOrEmpty(_page_details)) ? CutBodyByDisplay(result, CutBetweenClasses.displayCoverpageBody)
                : Customization.ReplaceBody(result, PlaceHolders.PH_METADATA, _page_details);
            logger.Trace("Finished to create COVER page body: {0}", result);
            return result;
        }
       
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static initializers run in textual order, so logger is set before the constructor of
        /// _instance runs.
        /// </summary>
        protected static readonly FaxCustomize _instance = new FaxCustomize();
        protected EmailCustomization _ecust = EmailCustomization.Instance;
        protected CoverPageCustomization _cpcust = CoverPageCustomization.Instance;
        protected InfoPageCustomization _infocust = InfoPageCustomization.Instance;
        protected PreviewPageCustomization _previewcust = PreviewPageCustomization.Instance;
        private ErrorItem ok_error;
        private ErrorItem failed_error;
        protected bool _display_remoteid;
       
        public readonly string TD_CLASS_OK = " class='trOk'";
        public readonly string TD_CLASS_ERROR = " class='trError'";

        private string GetPageBody(Customization cust_inst, Message msg, bool failed)
        {
            long id = msg.ID;
            logger.Trace("Start to get page body of ID: {0}", id);
            // Failed pages skip counting the source image's pages; the zero count makes
            // GetBaseBody fall back to the message's attachments.
            int count_pages = (failed) ? 0 : SourceFolder.Instance.GetParentImageCountPages(id);
            logger.Trace("Count pages of the image of ID: {0}", id);
            string displayname = GetDisplayName(msg);
            string subject = HMailServer.Instance.GetSubject(msg);
            // The display name fills both PH_FROM and PH_DISPLAYNAME, while from-fax and
            // from-number stay empty.
            string result = GetBaseBody(cust_inst,
                id,
                subject,
                count_pages,
                MailUtils.FaxTo2String(msg),
                displayname,
                "",
                displayname,
                "");
            return result;
        }

        private string GetBaseBody(Customization cust_inst, long id, string subject, int count, string PH_to_fax, string PH_from, string PH_from_fax, string dn, string PH_from_number)
        {
            var _msg = HMailServer.Instance.GetMessage(id);
            DateTime dtm = DateTime.Now;
            // A zero count is replaced by the stored message's attachment count, and the time by
            // the message's own date. If the ID is not found, the count stays 0 and the time is
            // now.
            if (count == 0 && _msg != null)
            { 
                count = _msg.Attachments.Count;
                dtm = HMailServer.Instance.GetDateTime(_msg);
            }
            cust_inst.Append(PlaceHolders.PH_DATE, subject);
            cust_inst.Append(PlaceHolders.PH_TIME, dtm.ToString("G"));
            cust_inst.Append(PlaceHolders.PH_PAGES_COUNT, count.ToString());
            cust_inst.Append(PlaceHolders.PH_TO_FAX, PH_to_fax);
            cust_inst.Append(PlaceHolders.PH_FROM, PH_from);
            cust_inst.Append(PlaceHolders.PH_FROM_FAX, PH_from_fax);
            cust_inst.Append(PlaceHolders.PH_FROM_NUMBER, PH_from_number);
            cust_inst.Append(PlaceHolders.PH_DISPLAYNAME, dn);
            return cust_inst.GetBody();
        }

        private string GetResultTRs(Message msg, List<SentResultData> ok, List<SentResultData> failed, List<SentResultData> convertFailed)
        {
            // Without a message, one error row spanning two cells is returned and none of the
            // lists are read.
            if (msg == null)
                return "<tr><td" + TD_CLASS_ERROR + " colspan='2'>Mail message was not found.</td></tr>";
            
            StringBuilder tr = new StringBuilder();
            // Row order is successful, failed, conversion-failed, then validation-failed numbers.
            // After them come FaxTo entries that are not numbers, each given the
            // CUSTFAX_SKIP_ERROR item.
            LoadTRsByList(ref tr, ok);
            LoadTRsByList(ref tr, failed);
            LoadTRsByList(ref tr, convertFailed);
            var validationfailed = SourceFolder.Instance.GetValidationFailedNumbers(msg);
            LoadTRsByList(ref tr, validationfailed);
            List<string> skip_numbers = MailUtils.FaxToNotNumbers(msg);
            var SKIP_error = Errors.Instance.GetErrorItem(ConfigOptionalNames.CUSTFAX_SKIP_ERROR);
            if (skip_numbers != null)
            {
                foreach (string num in skip_numbers)
                {
                    tr.Append(GetTR(new SentResultData(msg.ID, num, "", SKIP_error)));
                }
            }
            return tr.ToString();
        }

        protected void LoadTRsByList(ref StringBuilder str, List<SentResultData> res)
        {
            // A null list adds no rows.
            if (res != null)
            {
                foreach (SentResultData item in res)
                {
                    str.Append(GetTR(item));
                }
            }
        }
        private string GetTR(SentResultData data)
        {
            StringBuilder tr = new StringBuilder();
            tr.Append("<tr");
            // The row class follows Result. For example, a failed number gives <tr
            // class='trError'><td>number</td><td>error note</td>…</tr>.
            tr.Append(data.Result ? TD_CLASS_OK : TD_CLASS_ERROR);
            tr.Append(">");

            AddTD(ref tr, data);

            tr.Append("</tr>");
            return tr.ToString();
        }

        private void AddTD(ref StringBuilder str, SentResultData data)
        {
            // A successful send shows the note of the shared OK error item, not anything stored on
            // the result itself.
            string result = data.Result ? this.ok_error.Note : data.Error.Note;
            str.Append("<td>");
            str.Append(data.Number);
            str.Append("</td>");
            str.Append("<td>");
            str.Append(result);
            str.Append("</td>");
            // This adds a third column, so the template's table must match the remote ID setting.
            // An empty remote ID is written as &nbsp; so the cell is not empty.
            if (_display_remoteid)
            {
                string remoteid = Utils.GetString(Utils.GetDecoded(data.RemoteID), "");
                str.Append("<td>");
                str.Append(string.IsNullOrEmpty(remoteid) ? "&nbsp;" : remoteid);
                str.Append("</td>");
            }
        }

        private string GetDisplayName(Message msg)
        {
            try
            {
                logger.Info("Display name, From : {0} and FromAddress : {1}", msg.From, msg.FromAddress);
                System.Net.Mail.MailAddress MAddress = F2MHelper.MailData.GetMailAddress(msg.FromAddress, msg.From);
                string sf = SourceFolder.Instance.GetDisplayName(msg.ID);
                // Order of preference: the display name stored by SourceFolder, then the parsed
                // address's display name, then the message ID as text.
                string item = string.IsNullOrEmpty(sf) ?( (MAddress != null) ? MAddress.DisplayName : msg.ID.ToString()) : sf;
                return item;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get display name from message by MailAddres class. Error: {0}", ex.Message);
            }
            // If building the name throws, the raw From value is used, or FromAddress when From is
            // empty.
            return (!string.IsNullOrEmpty(msg.From)) ? msg.From : msg.FromAddress;
        }
        private string CutBodyByDisplay(string body, bool failed)
        {
            string result = body;
            // Three cuts are applied in turn, results, then fax-to, then metadata, each with the
            // ok or failed marker variant.
            CutBetweenClasses resultsCut = failed ? CutBetweenClasses.sentFailedResultsBody : CutBetweenClasses.sentOkResultsBody  ;
            result = CutBodyByDisplay(body, resultsCut);
            CutBetweenClasses faxToCut = failed ? CutBetweenClasses.faxToFailedBody : CutBetweenClasses.faxToOkBody;
            result = CutBodyByDisplay(result, faxToCut);
            CutBetweenClasses metadataCut = failed ? CutBetweenClasses.metadataFailedBody : CutBetweenClasses.metadataOkBody;
            result = CutBodyByDisplay(result, metadataCut);
            return result;
        }

        private string CutBodyByDisplay(string body, CutBetweenClasses splitByClassName)
        {
            if (string.IsNullOrEmpty(body))
                return body;
            if (splitByClassName == CutBetweenClasses.nothing)
                return body;
            try
            {
                // The enum member's name is the marker text. For example, "a X b X c" splits into
                // three pieces and becomes "a X c", so the text between the last two markers and
                // one marker are removed. Any earlier pieces are joined without the markers that
                // separated them.
                string[] items = body.Split(new string[] { splitByClassName.ToString() }, StringSplitOptions.None);
                if (items != null)
                {
                    int len = items.Length;
                    // With fewer than two markers the split gives at most two pieces, and the body
                    // is returned unchanged.
                    if (len > 2)
                    {
                        int after_this = len - 2;
                        StringBuilder sb = new StringBuilder();
                        for (int i = 0; i < after_this; i++)
                        {
                            sb.Append(items.ElementAt(i));
                        }
                        sb.Append(splitByClassName.ToString());
                        sb.Append(items.Last());
                        return sb.ToString();
                    }
                }
                
            }
            catch (Exception ex)
            {
                // After a logged failure the untrimmed body is returned.
                logger.Error("Failed to delete unused HTM template details from body: {0} and splitter: {1}. Error: {2}", body, splitByClassName, ex.Message);
            }
            return body;
        }
    }
}
