using F2MHelper;
using System;
using System.IO;

namespace Fax_To_Email {
    public class ReadyFolder : BaseFolder {
        protected static readonly ReadyFolder _instance = new ReadyFolder();
        private ReadyFolder() {
            Init();
        }
        public static ReadyFolder Instance { get { return _instance; } }
        protected void Init() {
            Init(Folders.Instance.Ready);
        }
        /// <summary>
        /// Each subfolder of the ready folder holds one fax, and the subfolder is removed only
        /// after its email is sent. A folder still present, or one whose files are locked, is
        /// picked up again on a later pass. The result is UNKNOWN (no error), or EMAIL_IN_SEND when a
        /// mail could not be sent now: the pass ends there and ATimer starts SMTP recovery.
        /// </summary>
        public override ConfigOptionalNames HandleFiles() {            
            DirectoryInfo[] dirInfos = F2MHelper.Utils.GetDirectoriesInfo(this.Folder, null);
            ConfigOptionalNames OK = ConfigOptionalNames.UNKNOWN;
            try {
                if(null == dirInfos || dirInfos.Length == 0) {
                    return OK;
                }
                FileInfo fInfo;
                FaxXml faxXml;
                Email email;
                foreach(DirectoryInfo dirInfo in dirInfos) {
                    fInfo = GetXml(dirInfo);
                    if (null != fInfo) {
                        faxXml = new FaxXml(fInfo.FullName);
                        if (!F2MHelper.Utils.IsFilesLocked(faxXml.ID, this.Folder, faxXml.FileUrl)) {
                            email = Fax_To_Email.F2MCustomize.Instance.GetEmail(faxXml, false);
                            // If Send throws, the catch ends the whole pass and the remaining
                            // folders wait for the next call.
                            ConfigOptionalNames sent = email.Send();
                            F2MHelper.Utils.RemoveDirectory(dirInfo.FullName);
                            if (sent == ConfigOptionalNames.EMAIL_IN_SEND) {
                                return sent;
                            }
                        }
                        else {
                            logger.Warn("Imposible to send the fax: '{0}'. One of the files is locked. Try again in next timer elapsed evavnt.", faxXml.FileUrl);
                        }
                    }
                }
            }
            catch (Exception e) {
                logger.Error("Failed to handle to send files. Error: '{0}'.", e.Message);
            }
            return OK;
        }
    }
}
