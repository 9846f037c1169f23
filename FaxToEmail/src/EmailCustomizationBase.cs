/*
 * Fills the placeholders of the fax email templates for either the user or the admin, depending on
 * IsAdmin. Init picks the template under TEMPLATES_PATH, the subject setting and the attachment
 * name pattern, and it reads fallback texts for unknown values and a missing archive. GetBody
 * merges one fax's user and admin placeholders with the attachment name and passes them to the
 * base class. GetSubject and GetAttacmentName fill their own patterns with the user placeholders
 * alone. The placeholder builders return whatever they collected before an exception, so a failure
 * yields a partial set rather than nothing.
 */
using F2MHelper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;

namespace Fax_To_Email
{
    public class EmailCustomizationBase : Customization
    {
        /// <summary>
        /// Stands in for a missing sender or receiver; Init reads it from the UNKNOWN appSettings
        /// key.
        /// </summary>
        protected string unknown = "";

        /// <summary>
        /// Shown as the archive location when the fax has no ARCHIVE_FILE value; Init reads it from
        /// the NO_ARCHIVE key.
        /// </summary>
        protected string no_archive = "";

        public string Subject { get; protected set; }

        public bool IsAdmin { get; protected set; }

        /// <summary>
        /// IsAdmin has to be set before Init runs, because Init reads it to pick the template and
        /// the subject setting.
        /// </summary>
        protected void Init(bool admin)
        {
            this.IsAdmin = admin;
            this.Init();
        }

        protected override void Init()
        {
            Configurations configurations = Configurations.Instance;
            // Admin instances use EMAIL_2_ADMIN_HTML and all others use EMAIL_HTML; either file
            // name is joined to TEMPLATES_PATH.
            string templateFile = configurations.GetString(this.IsAdmin ? ConfigRequiredNames.EMAIL_2_ADMIN_HTML : ConfigRequiredNames.EMAIL_HTML);
            string path = FoldersBase.GetPath(configurations.GetString(ConfigRequiredNames.TEMPLATES_PATH), templateFile);
            base.Load(path, configurations.GetString(ConfigOptionalNames.COMPANY_LOGO_URL), configurations.GetString(ConfigRequiredNames.COMPANY_HREF), configurations.GetString(ConfigRequiredNames.SERVICE_NAME), configurations.GetString(ConfigOptionalNames.ATTACHMENT_EXTENSION));
            this.Subject = configurations.GetString(this.IsAdmin ? ConfigOptionalNames.EMAIL_ADMIN_SUBJECT : ConfigOptionalNames.SUBJECT);
            this._attachment_name = configurations.GetString(ConfigOptionalNames.ATTACHMENT_NAME);
            // A configured ATTACHMENT_NAME gets the fax extension appended; for example, name fax
            // with extension pdf gives fax.pdf. Without one, the ATTACHMENT_NAME_FORMAT pattern is
            // used unchanged.
            this._attachment_name = (string.IsNullOrEmpty(this._attachment_name) ? configurations.GetString(ConfigOptionalNames.ATTACHMENT_NAME_FORMAT) : F2MHelper.Utils.FormatString("{0}.{1}", this._attachment_name, Folders.Instance.FaxConfigExtension));
            this._attachment_name = F2MHelper.Utils.GetNoInvalidPathCharsFileName(this._attachment_name, "%PH_from%_%PH_to%_%PH_id%");
            this.unknown = F2MHelper.Utils.GetString(ConfigurationSettings.AppSettings["UNKNOWN"], "");
            this.no_archive = F2MHelper.Utils.GetString(ConfigurationSettings.AppSettings["NO_ARCHIVE"], "");
        }

        /// <summary>
        /// Builds the full body. User placeholders come first, admin ones are added into the same
        /// dictionary, and then the attachment name is added, which rebuilds the user placeholders
        /// a second time.
        /// </summary>
        public string GetBody(FaxXml fax)
        {
            Dictionary<PlaceHolders, string> userHolders = this.GetUserHolders(fax);
            userHolders = this.GetAdminHolders(fax, userHolders);
            base.Append(userHolders);
            base.Append(PlaceHolders.ATTACHMENT, this.GetAttacmentName(fax));
            return base.GetBody();
        }

        /// <summary>
        /// Returns an empty dictionary for a null fax. Each value prefers the FaxXml property and
        /// falls back to the matching XML node through GetNodeValue.
        /// </summary>
        protected Dictionary<PlaceHolders, string> GetUserHolders(FaxXml fax)
        {
            Dictionary<PlaceHolders, string> dictionary = new Dictionary<PlaceHolders, string>();
            if (fax == null)
            {
                return dictionary;
            }
            try
            {
                string fromName = this.GetNodeValue(fax, FaxElements.ORIGINATING_NAME, fax.DisplayName);
                dictionary.Add(PlaceHolders.FROM_NAME, fromName);
                string text = this.GetNodeValue(fax, FaxElements.ORIGINATING_ADDRESS, fax.FromD);
                // The sender falls back in order: originating address, then FromD, then the sender
                // name, then the unknown text.
                text = (string.IsNullOrEmpty(text) ? (string.IsNullOrEmpty(fromName) ? this.unknown : fromName) : text);
                dictionary.Add(PlaceHolders.FROM, text);
                text = this.GetNodeValue(fax, FaxElements.RECEIVER, fax.ToD);
                text = (string.IsNullOrEmpty(text) ? this.unknown : text);
                dictionary.Add(PlaceHolders.TO_FAX, text);
                // Only a fax with a result_ok result has its page count read from the fax data. Any
                // other fax is counted from its image file.
                text = ((fax.ValidResult == ConfigOptionalNames.result_ok) ? this.GetNodeValue(fax, FaxElements.PAGES, fax.Pages.ToString()) : this.GetImagePageCount(fax).ToString());
                dictionary.Add(PlaceHolders.COUNT_PAGES, text);
                dictionary.Add(PlaceHolders.FAX_ID, fax.ID.ToString());
                text = "";
                string remoteIDD = fax.RemoteIDD;
                string errorId = this.GetNodeValue(fax, FaxElements.ERROR_ID, fax.FaxError);
                // When the fax's error ID equals the FAIL error code, the printed number becomes
                // the remote ID followed by the FAIL note in parentheses; for example, remote ID
                // 123 and note Failed give 123 (Failed). Any other error ID, or none, leaves just
                // the remote ID.
                if (!string.IsNullOrEmpty(errorId))
                {
                    ErrorItem errorItem = Errors.Instance.GetErrorItem(ConfigOptionalNames.FAIL);
                    text = (errorId.Equals(errorItem.Error.ToString()) ? F2MHelper.Utils.FormatString(" ({0})", errorItem.Note) : "");
                    text = remoteIDD + text;
                }
                text = (string.IsNullOrEmpty(text) ? remoteIDD : text);
                Customization.logger.Debug("FAX REMOTE ID = {0} of the fax ID = {1}", text, fax.ID);
                dictionary.Add(PlaceHolders.PRINTED_NUMBER, text);
                // TO_NUMBER always holds the bare remote ID, without the note.
                dictionary.Add(PlaceHolders.TO_NUMBER, remoteIDD);
                dictionary.Add(PlaceHolders.CREATION_TIME, fax.CreationTime.ToString());
            }
            catch (System.Exception exception)
            {
                // Keys added before the exception stay in the returned dictionary.
                Customization.logger.Error("Failed to create user holders. Fax: {0}. Error: {1}.", fax.FileUrl, exception.Message);
            }
            return dictionary;
        }

        /// <summary>
        /// Counts the pages of the image paired with the fax's text file by replacing every .txt in
        /// the file path with .tif; for example, 42.txt becomes 42.tif. Returns 0 for a null fax,
        /// an empty path or any failure.
        /// </summary>
        protected int GetImagePageCount(FaxXml fax)
        {
            if (fax == null || string.IsNullOrEmpty(fax.FileUrl))
            {
                return 0;
            }
            try
            {
                string imagePath = fax.FileUrl.Replace(F2MHelper.Utils.FormatString(".{0}", new object[]
                {
                    FaxExtensions.txt
                }), F2MHelper.Utils.FormatString(".{0}", new object[]
                {
                    FaxExtensions.tif
                }));
                return PdfConverter.Instance.CountPages(imagePath);
            }
            catch (System.Exception exception)
            {
                Customization.logger.Error("Failed to count the fax image pages by text file pair: {0}. Error = {1}.", fax.FileUrl, exception.Message);
            }
            return 0;
        }

        /// <summary>
        /// Returns value unless it is null or empty, in which case the fax's node is read instead.
        /// </summary>
        protected string GetNodeValue(FaxXml fax, FaxElements node, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                value = fax.GetNodeValue(node);
            }
            return value;
        }

        /// <summary>
        /// Adds the admin-only placeholders to the given dictionary, or to a new one if it is null,
        /// and returns that same instance. A null fax adds nothing. A key already present makes Add
        /// throw, which is caught and logged.
        /// </summary>
        protected Dictionary<PlaceHolders, string> GetAdminHolders(FaxXml fax, Dictionary<PlaceHolders, string> dict)
        {
            if (dict == null)
            {
                dict = new Dictionary<PlaceHolders, string>();
            }
            if (fax == null)
            {
                return dict;
            }
            try
            {
                ConfigOptionalNames validResult = fax.ValidResult;
                string text = fax.GetNodeValue(FaxElements.ARCHIVE_FILE);
                // The archive location is the directory of the archived file plus a trailing
                // backslash.
                text = (string.IsNullOrEmpty(text) ? this.no_archive : FoldersBase.GetDirectory(text) + "\\");
                dict.Add(PlaceHolders.FROM_ARCHIVE, text);
                text = fax.GetNodeValue(FaxElements.Result);
                if (string.IsNullOrEmpty(text))
                {
                    // Falls back to the fax's valid result name with spaces for underscores; for
                    // example, SEND_BUSY becomes SEND BUSY.
                    text = validResult.ToString();
                    text = text.Replace('_', ' ');
                }
                dict.Add(PlaceHolders.STATUS, text);
                text = this.GetNodeValue(fax, FaxElements.RECEIVER, fax.ToD);
                text = (string.IsNullOrEmpty(text) ? this.unknown : text);
                dict.Add(PlaceHolders.TO_TARGET, text);
                string path = FoldersBase.GetPath(Folders.Instance.Failed, fax.ID);
                bool failedFolderExists = F2MHelper.Utils.DirectoryExist(path);
                path = FoldersBase.GetPath(Folders.Instance.Unknown, fax.ID);
                bool unknownFolderExists = F2MHelper.Utils.DirectoryExist(path);
                // Lists the fax's subfolder under Failed and under Unknown, joined by " or " when
                // both exist, as in <Failed>\42\ or <Unknown>\42\. The value stays empty when
                // neither exists.
                string targetFolders = "";
                if (failedFolderExists)
                {
                    targetFolders = F2MHelper.Utils.FormatString("{0}\\{1}\\", Folders.Instance.Failed, fax.ID);
                    if (unknownFolderExists)
                    {
                        targetFolders += " or ";
                    }
                }
                if (unknownFolderExists)
                {
                    targetFolders += F2MHelper.Utils.FormatString("{0}\\{1}\\", Folders.Instance.Unknown, fax.ID);
                }
                dict.Add(PlaceHolders.FROM_TARGET, targetFolders);
                dict.Add(PlaceHolders.SERVICE_INPUT, Folders.Instance.Solvolia);
                // Boolean ToString yields True or False.
                dict.Add(PlaceHolders.SAVED_FILES, Configurations.Instance.GetBool(ConfigRequiredNames.FAX_SAVE_ARCHIVE).ToString());
            }
            catch (Exception ex)
            {
                Customization.logger.Error("Failed to load administrator email custoization place holders from : {0}. Error: {1}.", fax.FileUrl, ex.Message);
            }
            return dict;
        }

        /// <summary>
        /// Fills the attachment name pattern set in Init, using the user placeholders only.
        /// </summary>
        public string GetAttacmentName(FaxXml fax)
        {
            Dictionary<PlaceHolders, string> userHolders = this.GetUserHolders(fax);
            return this.GetBody(this._attachment_name, userHolders);
        }

        /// <summary>
        /// Fills the subject setting chosen in Init, using the user placeholders only.
        /// </summary>
        public string GetSubject(FaxXml fax)
        {
            Dictionary<PlaceHolders, string> userHolders = this.GetUserHolders(fax);
            return this.GetBody(this.Subject, userHolders);
        }
    }
}
