/*
 * Holds the single shared user email customization. Passing false to Init selects the user
 * template and the SUBJECT setting.
 */
using F2MHelper;

namespace Fax_To_Email
{
    public class EmailCustomization : EmailCustomizationBase
    {
        protected static readonly EmailCustomization _instance = new EmailCustomization();

        public static EmailCustomization Instance
        {
            get
            {
                return EmailCustomization._instance;
            }
        }

        private EmailCustomization()
        {
            base.Init(false);
        }
    }
}
