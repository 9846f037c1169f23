/*
 * Holds one shared EmailAttachment instance. Its Init override runs from the private constructor
 * and sets the base properties from the Solvolia folder path.
 */
using F2MHelper;

namespace Fax_To_Email
{
    /// <summary>
    /// Singleton attachment helper tied to the Solvolia input folder.
    /// </summary>
    public class Attacments : EmailAttachment
    {
        protected static readonly Attacments _instance = new Attacments();
        public static Attacments Instance
        {
            get
            {
                return Attacments._instance;
            }
        }
        private Attacments()
        {
            this.Init();
        }
        protected override void Init()
        {
            base.InitProp(Folders.Instance.Solvolia);
        }
    }
}
