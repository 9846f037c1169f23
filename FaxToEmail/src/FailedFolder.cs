/*
 * Singleton that binds the base folder logic to the Failed folder path. Other code uses it for XML
 * lookups and status changes.
 */
using NLog;
using F2MHelper;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    internal class FailedFolder : BaseFolder
    {
        #region Fields

        protected static readonly FailedFolder _instance = new FailedFolder();
      
        #endregion        
 
        #region Ctor

        private FailedFolder()
        {
            Init(Folders.Instance.Failed);
            logger.Info("FailedFolder instance started.");
        }

        #endregion

        #region Propperites

        public static FailedFolder Instance { get { return _instance; } }

        #endregion

        #region Public Methods

        /// <summary>
        /// Processes nothing and always returns UNKNOWN, which ATimer reads as no SMTP error.
        /// </summary>
        public override ConfigOptionalNames HandleFiles()
        {
            return ConfigOptionalNames.UNKNOWN;
        }

        #endregion        
    }
}
