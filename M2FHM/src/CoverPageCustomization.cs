/*
 * Provides one shared cover page customization built from configuration. The static field creates
 * the instance on first use, and the constructor's Init passes the cover page path, company name
 * and link, service name and optional support mail to the base Load.
 */
using System.Text;
using hMailServer;
using F2MHelper;

namespace M2FHM
{
	public class CoverPageCustomization : Customization
	{
		#region Instance

		protected static readonly CoverPageCustomization _instance = new CoverPageCustomization();

		#endregion

		#region Ctor

		private CoverPageCustomization()
		{
			Init();
		}

		#endregion

		#region GetInstance

		public static CoverPageCustomization Instance
		{
			get
			{
				return _instance;
			}
		}

		#endregion

		#region Init

		/// <summary>
		/// Init
		/// </summary>
		protected override void Init()
		{
			Configurations config = Configurations.Instance;
			base.Load(
				config.GetString(ConfigRequiredNames.COVERPAGE_PATH),
				config.GetString(ConfigRequiredNames.COMPANY_NAME),
				config.GetString(ConfigRequiredNames.COMPANY_HREF),
				config.GetString(ConfigRequiredNames.SERVICE_NAME),
				config.GetString(ConfigOptionalNames.SUPPORT_MAIL)
			);
		}

		#endregion
	}
}
