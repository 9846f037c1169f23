/*
 * Builds notification emails back to the sender of an hMailServer message and queues them: an info
 * mail, a preview mail, a failure mail and a per-number send-result mail. One shared instance
 * reads every subject, the result page path and the symbol flags from configuration when it is
 * constructed, and can prefix subjects with status symbols. Each public Send method picks a
 * subject and a body, then calls SendEmail. SendEmail can load an attachment, adds the source
 * subject to the subject line, wraps everything in EmailData and hands it to EmailFolder. It logs
 * any exception it catches instead of rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Mail;
using F2MHelper;

namespace M2FHM
{
    public class Email
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static initializers run in textual order, so logger above is already set when this
        /// constructor runs Init. Configuration must therefore be readable the first time Email is
        /// touched.
        /// </summary>
        protected static readonly Email _instance = new Email();
        /// <summary>
        /// The first flag turns on symbol prefixes. The second adds the mail symbol only while the
        /// first is also on.
        /// </summary>
        private bool _send_number_subject_add_pre_symbol,_append_source_subject_symbol;
        private string _from_display_name = "";
        private string _send_ok_subject = "", _send_info_subject = "", _send_preview_subject = "", _send_failed_subject = "";

        private string send_html_path = "";
        private int _max_recipients = 10;
        private string _body = "";
        private string _send_ok_number_subject = "", 
                _send_failed_number_subject = "",
                _send_multi_number_subject = "",
                _send_multi_number_subject_ok_format = "",
                _send_multi_number_subject_failed_format = "";
        private bool _append_source_subject = true;
        /// <summary>
        /// These stay empty unless symbols are enabled, so concatenating them elsewhere then
        /// changes nothing.
        /// </summary>
        private string symbol_ok = "", symbol_failed = "", symbol_status = "",symbol_mail = "";

        private Email()
        {
            Init();
        }

        /// <summary>
        /// Get email instance
        /// </summary>
        public static Email Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Initialize the properties of the class
        /// </summary>
        protected void Init()
        {
            logger.Trace("Start to initialize the properties.");
            Configurations configs = Configurations.Instance;

            send_html_path = configs.GetString(ConfigRequiredNames.SEND_RESULT_PAGE_PATH);
            _body = FoldersBase.ReadAllText(send_html_path);
            logger.Trace("send result html content from: {0}", send_html_path);
            logger.Trace(_body);

            _max_recipients = configs.GetInt(ConfigOptionalNames.FAX_RECEIVERS);
            _from_display_name = configs.GetString(ConfigRequiredNames.SERVICE_NAME);
            _send_ok_subject = configs.GetString(ConfigOptionalNames.NO_TIFF_SUBJECT);
            _send_failed_subject = configs.GetString(ConfigOptionalNames.NO_TIFF_CONVERT_SUBJECT);
            _send_preview_subject= configs.GetString(ConfigOptionalNames.SEND_PREVIEW_SUBJECT);

            _send_number_subject_add_pre_symbol = configs.GetBool(ConfigOptionalNames.SEND_NUMBER_SUBJECT_ADD_PRE_SYMBOL);
            //pre subject for all!
            _send_info_subject = configs.GetString(ConfigOptionalNames.SEND_INFO_SUBJECT);

            _send_ok_number_subject = configs.GetString(ConfigOptionalNames.SEND_NUMBER_SUCCESS_SUBJECT);
            _send_failed_number_subject = configs.GetString(ConfigOptionalNames.SEND_NUMBER_FAILED_SUBJECT);
            _send_multi_number_subject = configs.GetString(ConfigOptionalNames.SEND_MULTI_NUMBER_SUBJECT);
            _send_multi_number_subject_ok_format = configs.GetString(ConfigOptionalNames.SEND_MULTI_NUMBER_SUBJECT_OK_FORMAT);
            _send_multi_number_subject_failed_format = configs.GetString(ConfigOptionalNames.SEND_MULTI_NUMBER_SUBJECT_FAILED_FORMAT);
            _append_source_subject_symbol = configs.GetBool(ConfigOptionalNames.EMAIL_OUT_APPEND_REAL_SUBJECT_SYMBOL);

            // Prefixing happens once, here. With symbols on, an ok subject "Fax sent" becomes " ✔
            // Fax sent". The base multi-number subject is left without a symbol.
            if (_send_number_subject_add_pre_symbol)
            {
                symbol_ok = " "+'✔'+" ";
                symbol_failed =" "+ '✘'+" ";
                symbol_status =" "+ '➪'+" ";
                if (_append_source_subject_symbol)
                {
                    symbol_mail = " " + '✉' + " ";
                }

                _send_ok_subject = symbol_ok + _send_ok_subject;
                _send_failed_subject = symbol_failed + _send_failed_subject;
                _send_info_subject =  symbol_status + _send_info_subject;

                _send_ok_number_subject = symbol_ok + _send_ok_number_subject;
                _send_failed_number_subject = symbol_failed + _send_failed_number_subject;
                // Empty multi-number formats are not prefixed, so they stay empty and
                // SendEmailResult skips that list.
                if (!string.IsNullOrEmpty(_send_multi_number_subject_ok_format))
                {
                    _send_multi_number_subject_ok_format = symbol_ok + _send_multi_number_subject_ok_format;
                }
                if (!string.IsNullOrEmpty(_send_multi_number_subject_failed_format))
                {
                    _send_multi_number_subject_failed_format = symbol_failed + _send_multi_number_subject_failed_format;
                }
            }
            // Read after the block above; it decides in GetLongSubject whether the source subject
            // is appended.
            _append_source_subject = configs.GetBool(ConfigOptionalNames.EMAIL_OUT_APPEND_REAL_SUBJECT);
        }
        /// <summary>
        /// Sends at Normal level with no attachment. CreateEmailData then uses the info subject as
        /// the display name.
        /// </summary>
        public void SendEmailInfo( hMailServer.Message source)
        {
            InfoPageCustomization custom = InfoPageCustomization.Instance;
            string body = custom.GetBody(source);
            logger.Info("Start to send email notification to: {0}",source.FromAddress);
            //Send me           
            SendEmail(source, _send_info_subject, body, SendLevel.Normal,false);
        }

        public void SendEmailFailed(hMailServer.Message source, ErrorItem item, string failedFiles = null)
        {
            logger.Info("Start to send failed ({0}) email {1}!!!! .", item != null ? item.Note : null, source.FromAddress);
            // Fallback body: if anything in the try block throws, the mail still goes out with
            // this text.
            string body = "Failed";
            try
            {
                // A null item is replaced with the unknown-error entry before any code below reads
                // item.Note.
                if (item == null)
                {
                    logger.Warn("Error item is null!!!! Use unknown.");
                    item = Errors.Instance.GetErrorItem(ConfigOptionalNames.ERROR_UNKNOWN);
                }
                long id = source.ID;
                ErrorStore.Instance.Copy(id);
                logger.Trace("Start to send failed email of ID: {0}.", id);
                FaxDbRow row = FaxItems.Instance.GetFirstRow(id);
                // With no fax row for this message, the CDR is updated from the message and error
                // directly. Otherwise the error is stored on the row first and the row is passed
                // on.
                if (row == null)
                {
                    UpdateWebAdminCdr.Instance.Update(source, item);                    
                }
                else
                {
                    row.SetError(item);
                    UpdateWebAdminCdr.Instance.Update(row);
                }

                //read body
                body = FaxCustomize.Instance.GetFailedPageBody(source);
                //prepare variables
                body = GetBodyResult(body, item.Note, failedFiles);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create failed email({0}) details. Error: {1}. Inner error: {2}", source.FromAddress, ex.Message, ex.InnerException);
            }
            // Runs even when the try block failed, so the sender is told about the failure
            // regardless.
            SendEmail(source, _send_failed_subject, body, SendLevel.Final, false,item);
        }

        /// <summary>
        /// Does nothing for id &lt;= 0. It returns without sending when hMailServer has no message
        /// for the id.
        /// </summary>
        public void SendEmailResult(long id, List<SentResultData> ok, List<SentResultData> failed)
        {
            if (id > 0)
            {
                hMailServer.Message source = HMailServer.Instance.GetMessage(id);
                if (source == null)
                {
                    return;
                }
                List<SentResultData> failednumbers = SourceFolder.Instance.GetXmlFailedNumbers(id);
                string body = FaxCustomize.Instance.GetSentPageBody(source, ok, failed, failednumbers);

                string send_subject = "";

                //1. count
                int ok_count = ok != null ? ok.Count : 0;
                int faild_count = failed != null ? failed.Count : 0;
                int total = ok_count + faild_count;

                // True whenever nothing failed, including when both lists are null or empty.
                bool ok_result = faild_count == 0;

                string tok = "%NUMBER%";
                // Exactly one number gets a single-number subject. For example, ok = [555] and no
                // failures replaces %NUMBER% in the ok-number subject with 555.
                if (total == 1)
                {
                    string number = ok_result ?
                        ok.First().Number : failed.First().Number;
                    //2. set subject
                    send_subject = ok_result ?
                        _send_ok_number_subject.Replace(tok, number) : _send_failed_number_subject.Replace(tok, number);
                }
                else
                {

                    // Zero or several numbers: the base subject is followed by each formatted
                    // number and a comma. With ok format " ✔ %NUMBER%" and ok numbers 1 and 2,
                    // this gives base + " ✔ 1, ✔ 2," and the TrimEnd below removes the last comma.
                    StringBuilder sb = new StringBuilder();
                    sb.Append(_send_multi_number_subject);
                    string tmp = "";
                    if (!string.IsNullOrEmpty(_send_multi_number_subject_ok_format) && ok != null && ok.Count > 0)
                    {
                        foreach (var item in ok)
                        {
                            tmp = _send_multi_number_subject_ok_format.Replace(tok, item.Number);
                            sb.Append(tmp);
                            sb.Append(",");
                        }
                    }
                    if (!string.IsNullOrEmpty(_send_multi_number_subject_failed_format) && failed != null && failed.Count > 0)
                    {
                        foreach (var item in failed)
                        {
                            tmp = _send_multi_number_subject_failed_format.Replace(tok, item.Number);
                            sb.Append(tmp);
                            sb.Append(",");
                        }
                    }
                    send_subject = sb.ToString();
                    send_subject = send_subject.TrimEnd(',');
                }
                // An empty result, such as no numbers with an empty base subject, falls back to
                // the general ok or failed subject.
                if (string.IsNullOrEmpty(send_subject))
                {
                    send_subject = ok_result ? _send_ok_subject : _send_failed_subject;
                    if (_send_number_subject_add_pre_symbol)
                    {
                        send_subject = (ok_result ? symbol_ok : symbol_failed) + send_subject;
                    }
                }
                // This choice also decides the display name that CreateEmailData picks.
                ErrorItem err_item = ok_result ? Errors.Instance.ErrorOk : Errors.Instance.ErrorFailed;
                //3. sent
                SendEmail(source, send_subject, body, SendLevel.Final, true,err_item);
            }
            
        }

        /// <summary>
        /// Passes Errors.Instance.ErrorOk as the error item for callers that have no error.
        /// </summary>
        private void SendEmail(hMailServer.Message source, string subject, string body, SendLevel level, bool addImages)
        {
            SendEmail(source, subject, body, level, addImages, Errors.Instance.ErrorOk);
        }

        private void SendEmail(hMailServer.Message source, string subject, string body, SendLevel level, bool addImages, ErrorItem item)
        {
            // Stays 0 in the log message when source is null.
            long id = 0;
            try
            {
                if (source != null)
                {
                    id = source.ID;
                    string attachmenUrl = null;
                    if (addImages)
                    {
                        // Several merged messages are treated as one, so the first valid number
                        // names the attachment. If there are none, the message ID is used.
                        var numbers = SValidNumbers.Instance.GetOrAdd(id);
                        string number = source.ID.ToString();

                        if (numbers != null && numbers.Count > 0)
                        {
                            //in case of multiple emails will be treat like one. i.e. 10577,10645
                            number = numbers.First();
                        }
                        attachmenUrl = Attacments.Instance.Load(id, EmailCustomization.Instance.GetAttacmentName(source, number));
                    }

                    // The subject is extended before EmailData is built, so the queued mail
                    // carries the final subject line.
                    string longsubject = GetLongSubject(source, subject);
                    EmailData email = CreateEmailData(id, source.FromAddress, source.From, longsubject,
                        body, attachmenUrl, level, item);
                    // The error code comes from the passed item. The target is the source address,
                    // and the UpdateCDR flag is set to 0.
                    email.JsonEmail.ErrorCode = item.Error;
                    email.JsonEmail.SendTo = Send2.SourceAddress.ToString();
                    email.JsonEmail.UpdateCDR = 0;
                    EmailFolder.Instance.Send(email);
                }
                else
                {
                    logger.Warn("Trying to send an email to unknown address.");
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to send the email (id ={0}). Error: {1}.", id, ex.Message);
            }
        }

        /// <summary>
        /// Returns null after logging if building the message fails. The body is set again on the
        /// MailMessage after EmailUtil builds it.
        /// </summary>
        private EmailData CreateEmailData(long id, string _FromAddress, string _From,
            string subj, string body, string copyUrl, SendLevel _level, ErrorItem item)
        {
            try
            {
                MailMessage message = EmailUtil.Instance.GetMailMessage(_FromAddress, _From, subj, body);
                message.Body = body;
                // Normal level always shows the info subject. Other levels show the ok or failed
                // subject, depending on item.IsOk().
                string displayName = _level == SendLevel.Normal ? _send_info_subject : (item.IsOk() ? _send_ok_subject : _send_failed_subject);
                EmailData email = new EmailData(id, message, copyUrl, displayName,
                    Folders.Instance.EmailFolder, ServiceNames.NORMAL, _level);
                return email;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to create mail message {0}. Error: {1}.", _FromAddress, ex.Message);
            }
            return null;
        }

       

        /// <summary>
        /// Only queues the id in CleanArray; nothing is released here.
        /// </summary>
        public void CleanResources(long _id)
        {
            CleanArray.Instance.Add(_id);
        }
        /// <summary>
        /// An empty subject is replaced with a status symbol plus a fixed text. The source subject
        /// is appended only when enabled and non-empty. With result " ✔ Sent", mail symbol " ✉ "
        /// and source "Invoice", the pattern gives " ✔ Sent [ ✉ Invoice]".
        /// </summary>
        protected string GetLongSubject(hMailServer.Message source,string result_subject)
        {
            if (string.IsNullOrEmpty(result_subject))
            {
                result_subject = symbol_status + "Fax send status";
            }
            if (!_append_source_subject)
            {
                return result_subject;
            }

            string source_subject = HMailServer.Instance.GetSubject(source);
            if (string.IsNullOrEmpty(source_subject))
            {
                //no need for ready info
                return result_subject;
            }
            //build the new subject            
            string long_subject = Utils.FormatString("{0} [{1}{2}]", result_subject, symbol_mail, source_subject);

            return long_subject;
        }

        public void SendPreviewInfo(hMailServer.Message source)
        {
            InfoPageCustomization custom = InfoPageCustomization.Instance;
            // InitHolders must run before the parameterless GetBody, which builds the body from
            // the holders set here.
            custom.InitHolders(source);
            string body = custom.GetBody();

            // Process level with addImages true, so the preview mail carries an attachment when
            // one can be loaded.
            SendEmail(source, _send_preview_subject, body, SendLevel.Process, true);

        }

        /// <summary>
        /// Appends the failed files to a non-empty error: "Bad file" with "a.pdf" becomes "Bad file
        /// (a.pdf).". The ERROR placeholder is replaced even when error is empty.
        /// </summary>
        private string GetBodyResult(string body, string error, string failedFiles)
        {
            if (!string.IsNullOrEmpty(error))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(error);
                if (!string.IsNullOrEmpty(failedFiles))
                {
                    sb.Append(" (");
                    sb.Append(failedFiles);
                    sb.Append(").");
                }
                error = sb.ToString();
                logger.Info("Send fax failed reason: {0}.", error);
            }
            body = Customization.ReplaceBody(body, PlaceHolders.ERROR, error);

            return body;
        }

    }
}
