/*
 * Singleton email queue folder. It configures the base queue with the email folder path and the
 * retry attempt count. It forwards each sent-email result through a static event to an
 * EmailSentListener, which records the fax status and cleans folders.
 */
using F2MHelper;
using System.Runtime.CompilerServices;

namespace Fax_To_Email
{
    //for single thread
    public class EmailFolder : AEmailFolder
    {
        #region Fields

        private static readonly EmailFolder _instance = new EmailFolder();

        #endregion 

        public static event EmailSentHandler EventEmailSent;

        #region Ctor

        private EmailFolder()
        {
            Init();
        }

        #endregion

        #region Public Properties

        public static EmailFolder Instance { get { return _instance; } }

        #endregion

        #region Protected Methods

        protected override void Init()
        {
            // The attempt count comes from the EMAIL_QUEUE_ATTEMPTS setting.
            Init(Folders.Instance.EmailFolder, Configurations.Instance.GetInt(ConfigOptionalNames.EMAIL_QUEUE_ATTEMPTS));

            // Called from the private constructor while the static instance is created; each call
            // subscribes one more listener.
            EmailSentListener lnr = new EmailSentListener();
            EventEmailSent += new EmailSentHandler(lnr.HandleEmailSent);           
        }

        protected override void RaiseEvent(EmailSentEventArgs e)
        {                       
            if (EventEmailSent != null)
            {
                // The sender is a fresh object, so handlers must take everything they need from
                // the event args.
                EventEmailSent(new object(), e);
            }
        }

        #endregion        
    }
}
