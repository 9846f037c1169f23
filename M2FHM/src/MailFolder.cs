/*
 * Takes hMailServer messages from the mail folder and prepares them for fax conversion. A message
 * is skipped when its file is missing or locked, and reported as failed when none of its fax
 * numbers validated. Otherwise a fax DB row is inserted in the before-convert error state, and the
 * mail file is copied into the converter input folder as "<id>.<ext>". Missing files and messages
 * with no valid numbers trigger a failure email. Locked files are retried on later passes and
 * counted per file name in lockedFiles; past MAX_FILE_LOCKED the message is deleted.
 */
using hMailServer;
using F2MHelper;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;

namespace M2FHM
{
    public class MailFolder : SourceBase
    {

        protected const int MAX_FILE_LOCKED = 20;
        /// <summary>
        /// Maps a mail file path to the number of passes on which it was found locked.
        /// </summary>
        protected Dictionary<string, int> lockedFiles = new Dictionary<string, int>();
        private MailFolder()
        {
            Init();
        }

        
        public static MailFolder Instance { get { return _instance; } }

        protected override void Init()
        {  
           Folder = Folders.Instance.MailsFolder;
        }

        protected override bool Handle(Message _msg)
        {
            if (_msg == null)
                return false;

            long id = _msg.ID;
            // A missing file is reported by failure email, and Handle returns false.
            if (string.IsNullOrEmpty(_msg.Filename) || !File.Exists(_msg.Filename))
            {
                logger.Warn("Mail message ID = {0} email file NOT FOUND. Delete message.", id);
                Email.Instance.SendEmailFailed(_msg, F2MHelper.Errors.Instance.GetErrorItem(ConfigOptionalNames.MASTER_ERROR_FAILED_TO_FIND_EMAIL_MESSAGE), null);
                return false;
            }
            // IsValid returns true while the file is still locked, so handling is put off to a
            // later pass.
            if (IsValid(_msg))
                return false;
            
            List<string> valid_numbers = SValidNumbers.Instance.GetOrAdd(id);
            // No number passed validation, so the sender is emailed a failure and nothing is
            // copied.
            if (valid_numbers.Count == 0)
            {
                logger.Warn("Mail message ID = {0} failed to validate all fax numbers.", id);
                Email.Instance.SendEmailFailed(_msg, F2MHelper.Errors.Instance.GetErrorItem(ConfigOptionalNames.MASTER_ERROR_NOTVALID_REGULAR), null);
                return false;
            }
            bool result = true;
            string filename = _msg.Filename;
            CreateDir(id);
            try
            {
                logger.Info("Start to handle the new mail file. ID = {0}. From: {1}. File: {2}. Set convert status.", id, _msg.From, filename);
                string ext = F2MHelper.Utils.GetExtension(filename);
                // The copy is named by message ID. For example, ID 42 with extension eml becomes
                // "42.eml" in the converter input folder.
                string copy_as = F2MHelper.FoldersBase.GetFilePath(ConverterInFolder.Instance.Folder, F2MHelper.Utils.FormatString("{0}.{1}", new object[]{id,  ext}));
                var dr = new FaxDbRow(_msg);
                dr.number.CellValue = "";
                dr.pages.CellValue = _msg.Attachments.Count;
                dr.recipients.CellValue = valid_numbers.Count;
                var de = Errors.Instance.GetErrorItem(ConfigOptionalNames.MASTER_ERROR_BEFORE_CONVERT);
                dr.SetError(de);
                // The returned value is this insert's result. The copy below still runs when the
                // insert fails.
                result = UpdateData.Instance.Insert(dr);
                if (result)
                    logger.Info("Added new DB ROW of the mail. ID = {0}. From: {1}.", id, _msg.From);
                else
                    logger.Warn("Failed to add new DB ROW of the mail. ID = {0}. From: {1}.", id, _msg.From);

                // An exception from the copy is logged, and the insert result is still returned.
                Utils.Copy(filename, copy_as);
            }
            catch (Exception ex)
            {
                logger.Error("Failed to save hMailServere masseage. Id = {0}. Error: '{1}'.", _msg.ID, ex.Message);
            }
            return result;
        }

        protected bool IsValid(Message _msg)
        {
            long id = _msg.ID;
            string filename = _msg.Filename;
            // A missing file or an unlocked one returns false, which lets Handle go on.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                return false;

            if (!Utils.IsFileLocked(filename))
                return false;

            int count_file_locked = 0;
            if (lockedFiles.ContainsKey(filename))
            {
                count_file_locked = lockedFiles[filename];
                // First locked pass stores 1, and each later pass adds 1 until the count reaches
                // 21. The next locked pass sees 21 > 20, drops the entry and deletes the message.
                if (count_file_locked > MAX_FILE_LOCKED)
                {
                    logger.Warn("Email file locked MAX REACHED. DELETE MESSAGE. The message (ID = {0}) email file: {1} is locked.", _msg.ID, filename);
                    lockedFiles.Remove(filename);
                   HMailServer.Instance.DeleteMessage(id);
                }
                else
                {
                    count_file_locked++;
                    lockedFiles[filename] = count_file_locked;
                    logger.Warn("The message (ID = {0}) email file: {1} is locked. Counter = {2} Try in next loop.", id, filename, count_file_locked);
                }
            }
            else
            {
                lockedFiles.Add(filename, 1);
                logger.Warn("The message (ID = {0}) email file: {1} is locked. Try in next loop.", id, filename);
            }
            // Returns true on every locked pass, including the one that deletes the message.
            return true;
        }

        private static readonly MailFolder _instance = new MailFolder();
    }
}
