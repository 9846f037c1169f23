/*
 * Singleton page template for the info page. Init loads the template path, company name and link,
 * service name and image path from Configurations. GetBody first appends a message's sender, date,
 * subject and fax recipients as placeholder values, then renders the body through the base class.
 */
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class InfoPageCustomization : Customization
    {
        protected static readonly InfoPageCustomization _instance = new InfoPageCustomization();

        #region constructor

        private InfoPageCustomization()
        {
            Init();
        }

        public static InfoPageCustomization Instance
        {
            get { return _instance; }
        }

        #endregion

        protected override void Init()
        {
            var conf = Configurations.Instance;

            base.Load(
                conf.GetString(ConfigOptionalNames.INFO_PAGE_PATH),
                conf.GetString(ConfigRequiredNames.COMPANY_NAME),
                conf.GetString(ConfigRequiredNames.COMPANY_HREF),
                conf.GetString(ConfigRequiredNames.SERVICE_NAME),
                conf.GetString(ConfigOptionalNames.IMAGE_PATH));
        }

        public string GetBody(Message source)
        {
            InitHolders(source);
            return GetBody();
        }

        public void InitHolders(Message source)
        {
            // A null message appends nothing, and the body is then rendered without these values.
            if (source != null)
            {
                try
                {
                    this.Append(PlaceHolders.FROM, source.From);
                    this.Append(PlaceHolders.DATETIME, source.Date.ToString());

                    string subject = HMailServer.Instance.GetSubject(source);
                    this.Append(PlaceHolders.SUBJECT, subject);
                    this.Append(PlaceHolders.TO, MailUtils.FaxTo2String(source));
                }
                catch (System.Exception ex)
                {
                    // An exception ends the appends where it occurred, so earlier placeholders
                    // stay and later ones are missing; the error is logged, not thrown.
                    logger.Error("Failed to add place holders. Error: {0}.", ex.Message);
                }
            }
        }

    }
}
