/*
 * Delivers a received fax to a printer or by email, then queues the notices that follow a print
 * attempt. Send picks the route from the fax's printer name. With no name, the fax mail is queued
 * at once. With a name, the printer status is read and the fax printed; on success HandlePrinted
 * records the result, and on failure notices go to the admin and the user. Every mail passes
 * through SetMailMessage and then EmailFolder.Instance.Send, and all of them reuse the one Mail
 * object.
 */
using F2MHelper;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Fax_To_Email
{
    public class Email
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only a successful print in Send sets this, to SUCCESS; the send methods never write it.
        /// </summary>
        public ConfigOptionalNames Result { get; set; }
        /// <summary>
        /// Every send here reuses this object. SetMailMessage changes it in place, and the failure
        /// path in Send reads its AlternateViews directly, so it must be set before Send runs.
        /// </summary>
        public MailMessage Mail { get; set; }
        public FaxXml Fax { get; set; }

        public Email(FaxXml fax)
        {
            this.Fax = fax;
        }

        public ConfigOptionalNames Send()
        {
            string printer_name = this.Fax.PrinterName;
            // The template attachment path is read once and reused for printing and for every mail
            // queued below.
            string attacment = this.Fax.LoadTemplateAttacment();
            // Stays EMAIL_IN_SEND when the print call returns a code other than SUCCESS, BUSY or
            // PENDING.
            ConfigOptionalNames result = ConfigOptionalNames.EMAIL_IN_SEND;
            // Without a printer name nothing is printed. The fax mail is queued with the CDR
            // update on, and the queue result is returned.
            if (string.IsNullOrEmpty(printer_name))
            {
                return this.TrySend(attacment, true);
            }
            Printers printers = Printers.Instance;
            PrinterDetectedErrorState printerDetectedErrorState = PrinterDetectedErrorState.No_Error;
            bool printerExists = false;
            PrinterStatus printerStatus = PrinterStatus.Unknown;
            // These defaults let the notices fill their placeholders even when the status query
            // never runs or throws. For example, a missing printer leaves status Unknown and error
            // text No Error, because underscores become spaces.
            string printerStatusText = printerStatus.ToString();
            // BUSY is the fallback. If the printer is missing, or the query or the print throws,
            // Send takes the failure path with result SEND_BUSY.
            PrintResultCode printResultCode = PrintResultCode.BUSY;
            Configurations configurations = Configurations.Instance;
            string errorStateText = printerDetectedErrorState.ToString().Replace("_", " ");
            try
            {
                // printerExists and printerDetectedErrorState are filled through the ref
                // arguments.
                printerStatus = printers.GetStatus(printer_name, null, ref printerExists, ref printerDetectedErrorState);
                // Printing is attempted only when the status query reports success through the
                // printerExists flag.
                if (printerExists)
                {
                    printerStatusText = printerStatus.ToString();
                    errorStateText = printerDetectedErrorState.ToString().Replace("_", " ");
                    Email.logger.Info("Printer status: {0}. Detected Error State: {1}.", printerStatusText, errorStateText);
                    printResultCode = printers.Send2Printer(printer_name, attacment);
                }
            }
            catch (System.Exception exception)
            {
                Email.logger.Error("Failed to handle print result of the printer: {0}. Error : {1}", printer_name, exception.Message);
            }
            if (printResultCode == PrintResultCode.SUCCESS)
            {
                result = ConfigOptionalNames.SUCCESS;
                this.Result = ConfigOptionalNames.SUCCESS;
                this.HandlePrinted();
                // Even after a good print, a notice goes to the user when the printer is in the
                // Deleting state, or its error state is NotAvailable or ranks above No_Error in
                // the enum. That notice has the CDR update off and the ok symbol before its
                // subject.
                if (printerStatus == PrinterStatus.Deleting || printerDetectedErrorState == PrinterDetectedErrorState.NotAvailable || printerDetectedErrorState > PrinterDetectedErrorState.No_Error)
                {
                    string problemSubject = configurations.GetString(ConfigOptionalNames.EMAIL_PRINT_PROBLEM_SUBJECT);
                    problemSubject = problemSubject.Replace("%PRINTERNAME%", printer_name);
                    problemSubject = F2MCustomize.Instance.symbol_ok + problemSubject;
                    string problemBody = configurations.GetString(ConfigOptionalNames.EMAIL_PRINT_PROBLEM_BODY);
                    problemBody = this.GetPrintResultBody(problemBody, printer_name, printerStatusText, errorStateText);
                    this.TrySend(attacment, false, problemSubject, problemBody);
                }
            }
            else
            {
                if (printResultCode == PrintResultCode.BUSY)
                {
                    result = ConfigOptionalNames.SEND_BUSY;
                }
                else
                {
                    if (printResultCode == PrintResultCode.PENDING)
                    {
                        result = ConfigOptionalNames.SEND_PENDING;
                    }
                }
                // A failed result is stored on the fax, not in Result.
                this.Fax.ValidResult = result;
                string failedSubject = configurations.GetString(ConfigOptionalNames.EMAIL_PRINT_FAILED_SUBJECT);
                failedSubject = failedSubject.Replace("%PRINTERNAME%", printer_name);
                failedSubject = F2MCustomize.Instance.symbol_failed + failedSubject;
                string failedBody = configurations.GetString(ConfigOptionalNames.EMAIL_PRINT_FAILED_BODY);
                failedBody = this.GetPrintResultBody(failedBody, printer_name, printerStatusText, errorStateText);
                // The admin notice takes its body from a separate setting but shares the failure
                // subject with the user notice.
                string failedAdminBody = configurations.GetString(ConfigOptionalNames.EMAIL_PRINT_FAILED_BODY_ADMIN);
                failedAdminBody = this.GetPrintResultBody(failedAdminBody, printer_name, printerStatusText, errorStateText);
                // The admin notice goes first. Both sends use the same Mail object, which already
                // holds the fax body, and SetMailMessage adds a body only while none is set, so it
                // is cleared before each notice.
                this.Mail.AlternateViews.Clear();
                this.TrySend2Admin(attacment, failedSubject, failedAdminBody, ConfigOptionalNames.PRINTER_FAILED);
                this.Mail.AlternateViews.Clear();
                this.TrySend(attacment, true, failedSubject, failedBody);
            }
            return result;
        }

        /// <summary>
        /// Marks the fax as handled after a good print. The ok error code goes into the
        /// ERROR_OCCURED node and CDR field F2M_OPTION_2, and the configured ERROR_PRINT_OK text
        /// goes into F2M_OPTION_7. FaxStatus is then updated and the fax's folders are cleaned by
        /// its ID.
        /// </summary>
        protected void HandlePrinted()
        {
            Dictionary<CdrDbSchema, object> dictionary = new Dictionary<CdrDbSchema, object>();
            ErrorItem errorOk = Errors.Instance.ErrorOk;
            this.Fax.UpdateNodeValue(FaxElements.ERROR_OCCURED, errorOk.Error);
            dictionary.Add(CdrDbSchema.F2M_OPTION_2, errorOk.Error);
            string text = errorOk.Note;
            text = Configurations.Instance.GetString(ConfigOptionalNames.ERROR_PRINT_OK);
            dictionary.Add(CdrDbSchema.F2M_OPTION_7, text);
            FaxStatus.Instance.Update(this.Fax, dictionary);
            Utils.CleanFolders(this.Fax.ID, true);
        }

        /// <summary>
        /// Expands the markup tokens of a configured notice body into HTML and fills in the printer
        /// values. Tokens missing from the body are skipped, and values go in without HTML
        /// escaping. For example, %TD_START%%PRINTERNAME%%TD_END% with printer Printer1 becomes
        /// &lt;td&gt;Printer1&lt;/td&gt;.
        /// </summary>
        protected string GetPrintResultBody(string body, string _printerName, string _printStatus, string _errState)
        {
            body = body.Replace("%HTML_START%", "<!DOCTYPE HTML PUBLIC \" -//W3C//DTD HTML 4.0 Transitional//EN\"><html><body>");
            body = body.Replace("%TABLE_START%", "<br/><table border=\"1\"  cellpadding=\"5\" cellspacing=\"1\">");
            body = body.Replace("%THEAD_START%", "<thead>");
            // %TH_START% is not a substring of %TH_START_2%, so the order of these two
            // replacements does not matter.
            body = body.Replace("%TH_START_2%", "<th colspan=\"2\">");
            body = body.Replace("%TH_START%", "<th>");
            body = body.Replace("%TH_END%", "</th>");
            body = body.Replace("%THEAD_END%", "</thead>");
            body = body.Replace("%TBODY_START%", "<tbody>");
            body = body.Replace("%TR_START%", "<tr>");
            body = body.Replace("%TR_END%", "</tr>");
            body = body.Replace("%TD_START%", "<td>");
            body = body.Replace("%TD_END%", "</td>");
            body = body.Replace("%PRINTERNAME%", _printerName);
            body = body.Replace("%PRINTERSTATUS%", _printStatus);
            body = body.Replace("%PRINTERERROR%", _errState);
            body = body.Replace("%TBODY_END%", "</tbody>");
            body = body.Replace("%TABLE_END%", "</table><br/>");
            body = body.Replace("%HTML_END%", "</body></html>");
            return body;
        }

        /// <summary>
        /// A null Mail only logs a warning. A non-empty subject always replaces the current one.
        /// The body is added only while the mail has no alternate view, and an empty body leaves
        /// the mail unchanged. A body that is added becomes a text/html alternate view, and the
        /// mail is flagged as HTML.
        /// </summary>
        public void SetMailMessage(string subject, string body)
        {
            if (this.Mail == null)
            {
                Email.logger.Warn("Mail Message object is not created.");
                return;
            }
            if (!string.IsNullOrEmpty(subject))
            {
                this.Mail.Subject = subject;
            }
            if (this.Mail.AlternateViews == null || this.Mail.AlternateViews.Count == 0)
            {
                if (!string.IsNullOrEmpty(body))
                {
                    AlternateView item = AlternateView.CreateAlternateViewFromString(body, new System.Net.Mime.ContentType("text/html"));
                    this.Mail.AlternateViews.Add(item);
                    this.Mail.IsBodyHtml = true;
                }
            }
        }

        /// <summary>
        /// Applies the subject and body, then queues the mail exactly as the two-argument overload
        /// does.
        /// </summary>
        public ConfigOptionalNames TrySend(string attachFileUrl, bool sendEvent, string subject, string body)
        {
            this.SetMailMessage(subject, body);
            return this.TrySend(attachFileUrl, sendEvent);
        }

        /// <summary>
        /// SUCCESS only when the email folder reports OK (sent now). Any other state returns
        /// EMAIL_IN_SEND: the mail waits in the email queue.
        /// </summary>
        public ConfigOptionalNames TrySend(string attachFileUrl, bool sendEvent)
        {
            // The queued data carries the fax ID, the attachment path, the literal text Received
            // fax, the email folder, the Regular service and the Cdr level.
            EmailData emailData = new EmailData(this.Fax.ID, this.Mail, attachFileUrl, "Received fax", Folders.Instance.EmailFolder, ServiceNames.Regular, SendLevel.Cdr);
            // sendEvent maps to UpdateCDR 1 when true and 0 when false.
            emailData.JsonEmail.UpdateCDR = (sendEvent ? 1 : 0);
            EmailEventState emailEventState = EmailFolder.Instance.Send(emailData);
            if (emailEventState != EmailEventState.OK)
            {
                return ConfigOptionalNames.EMAIL_IN_SEND;
            }
            return ConfigOptionalNames.SUCCESS;
        }

        /// <summary>
        /// Queues the shared Mail to the admin. UpdateCDR is always 0, the error code comes from
        /// the given error's item, and SendTo is the Admin name. It returns SUCCESS only when the
        /// folder reports OK, otherwise EMAIL_IN_SEND.
        /// </summary>
        public ConfigOptionalNames TrySend2Admin(string attachFileUrl, string subject, string body, ConfigOptionalNames error)
        {
            this.SetMailMessage(subject, body);
            EmailData emailData = new EmailData(this.Fax.ID, this.Mail, attachFileUrl, "Received fax", Folders.Instance.EmailFolder, ServiceNames.Regular, SendLevel.Cdr);
            emailData.JsonEmail.UpdateCDR = 0;
            emailData.JsonEmail.ErrorCode = Errors.Instance.GetErrorItem(error).Error;
            emailData.JsonEmail.SendTo = Send2.Admin.ToString();
            EmailEventState emailEventState = EmailFolder.Instance.Send(emailData);
            if (emailEventState != EmailEventState.OK)
            {
                return ConfigOptionalNames.EMAIL_IN_SEND;
            }
            return ConfigOptionalNames.SUCCESS;
        }

        /// <summary>
        /// Queues the admin error mail for a fax known only by its XML file path. A new FaxXml read
        /// from that path supplies the ID, and the XML path is passed as the attachment. Subject
        /// and body come from the admin settings, UpdateCDR is left unset, and the send result is
        /// discarded.
        /// </summary>
        public void Send2Admin(string xmlFileUrl, ConfigOptionalNames error)
        {
            ErrorItem errorItem = Errors.Instance.GetErrorItem(error);
            Configurations configurations = Configurations.Instance;
            string subject = configurations.GetString(ConfigOptionalNames.EMAIL_ADMIN_SUBJECT);
            string body = configurations.GetString(ConfigOptionalNames.EMAIL_ADMIN_BODY);
            this.SetMailMessage(subject, body);
            FaxXml faxXml = new FaxXml(xmlFileUrl);
            EmailData emailData = new EmailData(faxXml.ID, this.Mail, xmlFileUrl, subject, Folders.Instance.EmailFolder, ServiceNames.Regular, SendLevel.Cdr);
            emailData.JsonEmail.ErrorCode = errorItem.Error;
            emailData.JsonEmail.SendTo = Send2.Admin.ToString();
            EmailFolder.Instance.Send(emailData);
        }
    }
}
