/*
 * Singleton that binds the base folder logic to the Unknown folder path. EmailSentListener
 * searches it last when looking up a fax by ID.
 */
using F2MHelper;
using NLog;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    internal class UnknownFolder : BaseFolder
    {
        #region Propperites

        public static UnknownFolder Instance { get { return _instance; } }

        #endregion        

        #region Fields

        protected static readonly UnknownFolder _instance = new UnknownFolder();

        #endregion  

        #region Ctor

        private UnknownFolder()
        {
            Init(Folders.Instance.Unknown);
            logger.Info("UnknownFolder instance started.");
        }
  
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
