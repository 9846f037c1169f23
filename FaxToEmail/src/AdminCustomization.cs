/*
 * Holds the single shared admin email customization. Passing true to Init makes the base load the
 * admin template and the admin subject.
 */
using F2MHelper;

namespace Fax_To_Email
{
    public class AdminCustomization : EmailCustomizationBase
    {
        protected static readonly AdminCustomization _instance = new AdminCustomization();

        public static AdminCustomization Instance
        {
            get
            {
                return AdminCustomization._instance;
            }
        }

        private AdminCustomization()
        {
            base.Init(true);
        }
    }
}
