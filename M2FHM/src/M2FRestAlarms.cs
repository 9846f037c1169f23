/*
 * Sends HTTP alarm notifications for a failed conversion, a failed merge and a sender without
 * permission. Each public method ignores a null message and loads the URL and text templates from
 * configuration on first use. It then fills the template's placeholders from the message, attaches
 * a summary of the message capped below 250 characters and sends to the configured URL.
 */
using System;
using System.Text;
using hMailServer;
using F2MHelper;
using NLog;

namespace M2FHM
{
    class M2FRestAlarms
    {
        /// <summary>
        /// Set only after all four settings are read, so a failed load is retried on the next
        /// alarm.
        /// </summary>
        private bool _loaded;
        private string webUrl = "";
        private string convert_failed = "";
        private string merge_failed = "";
        private string not_system_user_failed = "";
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        private static readonly M2FRestAlarms _instance = new M2FRestAlarms();
        private M2FRestAlarms()
        {

        }
        public static M2FRestAlarms Instance
        {
            get { return _instance; }
        }


        public void SendMergeFailed(Message msg)
        {
            if (msg == null)
            {
                return;
            }
            Load();

            // Merge and conversion failures share this alarm name and Major severity. The
            // permission alarm uses RECIPIENT_ADDRESS_APPLY with Critical.
            AlarmHttpRequest ar = new AlarmHttpRequest(AlarmNameEnum.HIGH_FAX_OUTBOUND_FAILED_SEND_TO_EXTERNAL_RECIPIENT, AlarmSeverityEnum.Major, AlarmTypeEnum.INFO); 
            ar.Text = ReplaceTemplates(msg, merge_failed, "");
            ar.AdditionalInfo1 = GetAdditionalInfo(msg);
            logger.Trace("Start send request alarm notification failed to merge for {0}. URL: {1}. Text: {2}, Additional info: {3}", msg.FromAddress, webUrl, ar.Text, ar.AdditionalInfo1);
            ar.Send(webUrl);
        }
        public void SendConvertFailed(Message msg, string _filename)
        {
            if (msg == null)
            {
                return;
            }
            Load();

            AlarmHttpRequest ar = new AlarmHttpRequest(AlarmNameEnum.HIGH_FAX_OUTBOUND_FAILED_SEND_TO_EXTERNAL_RECIPIENT, AlarmSeverityEnum.Major, AlarmTypeEnum.INFO);
            ar.Text = ReplaceTemplates(msg, convert_failed, _filename);
            ar.AdditionalInfo1 = GetAdditionalInfo(msg);
            logger.Trace("Start send request alarm notification failed to convert for {0}. URL: {1}. Text: {2}, Additional info: {3}", msg.FromAddress, webUrl, ar.Text, ar.AdditionalInfo1);
            ar.Send(webUrl);
        }
        public void SendUserNoPermission(Message msg)
        {
            if (msg == null)
            {
                return;
            }
            Load();

            AlarmHttpRequest ar = new AlarmHttpRequest(AlarmNameEnum.RECIPIENT_ADDRESS_APPLY, AlarmSeverityEnum.Critical, AlarmTypeEnum.INFO);
            ar.Text = ReplaceTemplates(msg, not_system_user_failed, "");
            ar.AdditionalInfo1 = GetAdditionalInfo(msg);
            logger.Trace("Start send request alarm notification no permission for {0}. URL: {1}. Text: {2}, Additional info: {3}", msg.FromAddress, webUrl, ar.Text, ar.AdditionalInfo1);
            ar.Send(webUrl);
        }

        /// <summary>
        /// The filename placeholder is replaced only when a name is given, so merge and permission
        /// texts keep ###FAX_OUT_FILENAME### literally. An empty template is returned unchanged.
        /// </summary>
        private string ReplaceTemplates(Message msg, string err, string _filename)
        {
            if (!string.IsNullOrEmpty(err) && msg != null)
            {
                err = err.Replace("###FAX_OUT_FROM###", msg.FromAddress);
                err = err.Replace("###FAX_OUT_TO###", msg.To);
                err = err.Replace("###FAX_OUT_ID###", msg.ID.ToString());
                if (!string.IsNullOrEmpty(_filename))
                {
                    err = err.Replace("###FAX_OUT_FILENAME###", _filename);
                }
            }
            return err;
        }
        /// <summary>
        /// Adds the service and ID, From, To, the attachment count and then each attachment name,
        /// stopping at the first part that doesn't fit. delim is always empty.
        /// </summary>
        private string GetAdditionalInfo(Message msg)
        {
            StringBuilder addInfo = new StringBuilder();
            string delim = "";
            bool isOK = AppendAdditionalInfo(ref addInfo, FaxServices.DiffusionConverterService + " service. ID: " + msg.ID + ".", Environment.NewLine);
            if(!isOK)
            {
                return addInfo.ToString();
            }
            isOK = AppendAdditionalInfo(ref addInfo, delim + "From: " + msg.From + "." , Environment.NewLine);
            if (!isOK)
            {
                return addInfo.ToString();
            }
            isOK = AppendAdditionalInfo(ref addInfo, delim + "To: " + msg.To + ".", Environment.NewLine);
            if (!isOK)
            {
                return addInfo.ToString();
            }
            int attNum = msg.Attachments.Count;
            if (attNum > 0)
            {
                isOK = AppendAdditionalInfo(ref addInfo, delim + attNum + " attachments:", Environment.NewLine);
                if (!isOK)
                {
                    return addInfo.ToString();
                }
                for (int i = 0; i < attNum; i++)
                {
                    // Checked at the top of the loop, so a failure on the last attachment simply
                    // ends the loop.
                    if (!isOK)
                    {
                        return addInfo.ToString();
                    }
                    Attachment att = msg.Attachments[i];
                    isOK = AppendAdditionalInfo(ref addInfo, delim + (i + 1) + ": " + att.Filename + ".", Environment.NewLine);
                }
            }
            return addInfo.ToString();
        }
        /// <summary>
        /// The text and the newline are each appended only if the total stays below 250. For
        /// example, at length 240 an 8-character part is appended (248), but a two-character
        /// newline would reach 250, so false is returned with no newline added.
        /// </summary>
        private bool AppendAdditionalInfo(ref StringBuilder str, string addstring, string addNewline)
        {
            if (str.Length + addstring.Length >= 250)
            {
                return false;
            }
            str.Append(addstring);
            if (str.Length + addNewline.Length >= 250)
            {
                return false;
            }
            str.Append(addNewline);
            return true;
        }
        private void Load()
        {
            // Settings are read once; later configuration changes are not picked up.
            if (!_loaded)
            {
                try
                {
                    Configurations conf = Configurations.Instance;
                    webUrl = conf.GetString(ConfigOptionalNames.ALARMS_REST_URL);
                    convert_failed = conf.GetString(ConfigOptionalNames.ALARM_FAILED_CONVERT_ERR);
                    not_system_user_failed = conf.GetString(ConfigOptionalNames.ALARM_IS_NOT_SYSTEM_USER_ERR);
                    merge_failed = conf.GetString(ConfigOptionalNames.ALARM_FAILED_MERGE_ERR);
                    _loaded = true;
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }
        }
    }
}
