/*
 * Singleton page template for the preview page. Init loads it with the preview template path and
 * the same company name, company link, service name and image path settings used for the info
 * page. Rendering is left to the base Customization class.
 */
using hMailServer;
using F2MHelper;

namespace M2FHM
{
    public class PreviewPageCustomization : Customization
    {
        protected static readonly PreviewPageCustomization _instance = new PreviewPageCustomization();

        #region constructor

        private PreviewPageCustomization()
        {
            Init();
        }

        public static PreviewPageCustomization Instance
        {
            get { return _instance; }
        }

        #endregion

        protected override void Init()
        {
            var conf = Configurations.Instance;

            base.Load(
                conf.GetString(ConfigOptionalNames.PREVIEW_PAGE_PATH),
                conf.GetString(ConfigRequiredNames.COMPANY_NAME),
                conf.GetString(ConfigRequiredNames.COMPANY_HREF),
                conf.GetString(ConfigRequiredNames.SERVICE_NAME),
                conf.GetString(ConfigOptionalNames.IMAGE_PATH));
        }
    }
}
