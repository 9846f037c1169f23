/*
 * Singleton holder of the web fax sender settings. They are read from appSettings once, when the
 * instance is created, after the base settings have been loaded.
 */
using System;
using System.Text;
using F2MHelper;

namespace M2FHM
{
	/// <summary>
	/// Web Config Data settings.
	/// </summary>
	public class ConfigAppSettings : ConfigAppSettingsBase
	{
		private static readonly ConfigAppSettings _instance = new ConfigAppSettings();

		private ConfigAppSettings()
		{
			this.Init();
		}

		public static ConfigAppSettings Instance 
		{ 
			get 
			{
				return _instance; 
			}
		}

		protected override void Init()
		{
			base.Init();

			// Missing keys fall back to the defaults passed here: localhost, 9433 and an empty
			// subname. If an exception occurs, it is logged, and properties not yet reached keep
			// their type defaults, null or 0.
			try
			{
				web_fax_sender_ip			= Utils.GetString (System.Configuration.ConfigurationSettings.AppSettings["web_fax_sender_ip"], "localhost");
				web_fax_sender_port			= Utils.GetInt (System.Configuration.ConfigurationSettings.AppSettings["web_fax_sender_port"], 9433);

				web_fax_sender_subname		= Utils.GetString (System.Configuration.ConfigurationSettings.AppSettings["web_fax_sender_subname"], "");

				logger.Trace ("Finished to load configuration APP Settings fields.");
			}
			catch (Exception ex)
			{
				logger.Error ("Failed to init app settings. Error: '{0}'.", ex.Message);
			}
		}

		public override bool Dispose()
		{
			return base.Dispose();
		}




		public string web_fax_sender_ip { get; protected set; } // default localhost
		public int web_fax_sender_port { get; protected set; } // default :9433
		public string web_fax_sender_subname { get; protected set; } // default = "";
	}
}
