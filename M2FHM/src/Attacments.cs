/*
 * Singleton attachment loader whose base class is initialised on the configured sources folder
 * when the type is first used.
 */
using NLog;
using F2MHelper;

namespace M2FHM
{
	public class Attacments : EmailAttachment
	{
		protected static readonly Attacments _instance = new Attacments();

		private Attacments() 
		{
			Init ();
		}

		public static Attacments Instance 
		{
			get 
			{ 
				return _instance; 
			}
		}

		protected override void Init ()
		{
			base.InitProp (Folders.Instance.Sources);
		}
	}
}
