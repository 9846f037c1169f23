using System;
using F2MHelper;

namespace M2FHM
{
    /// <summary>
    /// The e-mail queue folder. Once an e-mail of a message has gone (or failed for good) the
    /// message leaves the e-mail list; after its final e-mail it is queued for clean-up.
    /// </summary>
    public class EmailFolder : AEmailFolder
    {
        private static readonly EmailFolder _instance = new EmailFolder();

        private EmailFolder()
        {
            Init();
        }

        public static EmailFolder Instance { get { return _instance; } }

        protected override void Init()
        {
            Init(Folders.Instance.EmailFolder, Configurations.Instance.GetInt(ConfigOptionalNames.EMAIL_QUEUE_ATTEMPTS));
        }

        /// <summary>Sends the queued e-mails now.</summary>
        public void test()
        {
            Handle();
        }

        protected override void RaiseEvent(EmailSentEventArgs e)
        {
            if (e.Result == EmailEventState.RETRYING) { return; }
            long id = Utils.GetLong(e.Data.JsonEmail.Id, 0);
            EmailArray.Instance.Delete(id);
            if (e.Data.JsonEmail.Level.Equals(SendLevel.Final.ToString()))
            {
                Email.Instance.CleanResources(id);
            }
        }
    }
}
