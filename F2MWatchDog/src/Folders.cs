using System.Linq;
using System.Text;
using System.IO;
using NLog;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// Define watchdog main folders: fwd, files2email, logs/ouput.
    /// </summary>
    public class Folders : FoldersBase
    {
        #region Singelton
        /// <summary>
        /// Built on first use of the type, so configuration must already be readable then.
        /// </summary>
        private static readonly Folders _instance = new Folders();
        public static Folders Instance { get { return Folders._instance; } }
        #endregion

        #region Creta from config file.
        public Folders()
        {
            this.Init();
        }
  
        protected override void Init()
        {
            Configurations config = Configurations.Instance;
            // The base folders are set up from the F2E and logs roots before the email folder.
            base.Init(config.GetString(ConfigRequiredNames.F2E_ROOT), config.GetString(ConfigRequiredNames.LOGS_ROOT));

            //Path of the email files copyed from fax sender (to name, to tif, to xml).
            string fwd = config.GetString(ConfigRequiredNames.FWD_ROOT);
            //Email folder under the fwd root
            EmailFolder = F2MHelper.FoldersBase.GetPath(fwd, ServiceFolders.email);
            // The email folder under the fwd root is created at startup.
            FoldersBase.CreateDir(EmailFolder);
        }

        #endregion
    }
}
