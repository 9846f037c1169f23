/*
 * Reacts to each finished email send. It finds the fax metadata by ID and decides which status to
 * record from the send result and the email's own error code. It can write that status and remove
 * the fax from leftover folders.
 */
using System;
using NLog;
using F2MHelper;
using System.IO;

namespace Fax_To_Email
{    
    //for single thread
    public class EmailSentListener
    {
        #region Logging

        protected static Logger logger = LogManager.GetCurrentClassLogger();

        #endregion 

        #region Ctor

        public EmailSentListener()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Looks for the fax XML by ID in Failed, then Solvolia, then Unknown. The first folder
        /// that holds it is the one whose status changes.
        /// </summary>
        public void HandleEmailSent(object o, EmailSentEventArgs e)
        {
            string ID = e.Data.JsonEmail.Id;

            BaseFolder fldr = FailedFolder.Instance;
            FileInfo xmlFile = fldr.GetXml(ID);
            JsonEmailData dataEmail = e.Data.JsonEmail;

            if (xmlFile == null)
            {
                fldr = Solvolia.Instance;
                xmlFile = fldr.GetXml(ID);
            }

            if (xmlFile == null)
            {
                fldr = UnknownFolder.Instance;
                xmlFile = fldr.GetXml(ID);
            }

            // An empty string means no folder held the file, which later skips the status change.
            string xmlFileUrl = xmlFile != null ? (xmlFile.Exists ? xmlFile.FullName : "") : "";
                                   
            ErrorItem errorOk = Errors.Instance.ErrorOk;
            ErrorItem errorFailed = Errors.Instance.ErrorFailed;

            int errorCode = dataEmail.ErrorCode;
            // The default status is the one mapped from the email's error code; the branches below
            // may replace it.
            ErrorItem errorSource = Errors.Instance.GetErrorItem(errorCode);
            ConfigOptionalNames errorName = errorSource.Name;

            bool cleanMissedFolders = false;
            bool cleanOtherFolders = false;

            // An aborted send only records ABORTED and cleans no folders.
            if (e.Result == EmailEventState.ABORTED)
            {
                errorName = ConfigOptionalNames.ABORTED;
            }
            else
            {
                logger.Info("Sent email result id: {0} = {1}", ID, e.Result);
                cleanOtherFolders = true;
                // For INBOX_ONLY mails, an OK result whose error code equals the OK code clears
                // the Failed and Unknown copies. Any other non-aborted result records the generic
                // failed status instead of the email's code.
                if (dataEmail.SendTo.Equals(Send2.INBOX_ONLY.ToString()))
                {                    
                    if (e.Result == EmailEventState.OK)
                    {
                        cleanMissedFolders = errorCode == errorOk.Error;
                    }
                    else
                    {
                        errorName = errorFailed.Name;
                    }
                }
            }
            
            // Status is written only when the email requests a CDR update and an XML file was
            // found, using the folder where it was found.
            if (dataEmail.UpdateCDR == 1 && fldr != null && !string.IsNullOrEmpty(xmlFileUrl))
            {
                fldr.ChangeStatus(xmlFileUrl, errorName);
            }

            if (cleanMissedFolders)
            {
                Utils.RemoveFromFolder(FailedFolder.Instance.Folder,ID);
                Utils.RemoveFromFolder(UnknownFolder.Instance.Folder, ID);
            }

            // Runs for every result except ABORTED. It passes on whether the Failed and Unknown
            // copies were just removed above.
            if (cleanOtherFolders)
            {
                Utils.CleanFolders(ID, cleanMissedFolders);
            }                
        }
        #endregion 
    }
}
