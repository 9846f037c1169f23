/*
 * Singleton cover page configuration, read once from Configurations when the type is first used,
 * together with the converter's input folder. IsValidData becomes true only when adding cover
 * pages is enabled and the template file exists on disk at that moment. CoverPage.LoadPage checks
 * it before rendering the template itself.
 */
using System;
using System.Text;
using NLog;
using F2MHelper;
using System.ComponentModel;
using System.IO;

namespace M2FHM
{
	public class CoverPageData
	{
		protected static Logger logger = LogManager.GetCurrentClassLogger();
	    protected static readonly CoverPageData _instance = new CoverPageData();

		private CoverPageData () 
		{
			this.Init ();
		}

		public static CoverPageData Instance 
		{
			get 
			{ 
				return _instance; 
			}
		}

		protected void Init () 
		{
			// An empty or missing configured name falls back to coverpage.
			CoverPageName	= Utils.GetString (Configurations.Instance.GetString (ConfigOptionalNames.COVERPAGE_NAME), "coverpage");

			IsAddCoverPage	= Configurations.Instance.GetBool (ConfigOptionalNames.COVERPAGE_ISADD);

			TemplatePath	= Configurations.Instance.GetString (ConfigRequiredNames.COVERPAGE_PATH);

			ConverterInFolder = Converter.Instance.FolderIn;

			this.BodyPath	= Configurations.Instance.GetString (ConfigRequiredNames.BODYPAGE_PATH);

			// The template file is checked only here, so a template added or removed after
			// start-up does not change IsValidData.
			if (IsAddCoverPage)
			{
				if (!File.Exists(TemplatePath))
				{
					logger.Warn ("COVERPAGE template file: '{0}' is not found !!!!!!!!!!!!!!!!!!!!", TemplatePath);
				}
				else
				{
					IsValidData	= true;
				}
			}
		}

		[DefaultValueAttribute(false)]
		public bool IsAddCoverPage { get; protected set; }

		[DefaultValueAttribute(false)]
		public bool IsValidData { get; protected set; }

		[DefaultValueAttribute("")]
		public string TemplatePath { get; protected set; }

		[DefaultValueAttribute("coverpage")]
		public string CoverPageName { get; protected set; }

		[DefaultValueAttribute("")]
		public string ConverterInFolder { get; protected set; }

		/// <summary>
		/// Template Body path find.
		/// </summary>
		[DefaultValueAttribute("")]
		public string BodyPath { get; protected set; }
		
	}
}
