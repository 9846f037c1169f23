using System;
using System.Linq;
using System.Windows;

namespace fax_att_setup
{
    /// <summary>
    /// Starts the set-up: -ReInstall runs every installer even when its product is installed,
    /// -ignore lets the IVR install go on after a failed Lync/Skype check.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool reInstall = e.Args.Any(a => a.Equals("-ReInstall", StringComparison.OrdinalIgnoreCase));
            bool ignore = e.Args.Any(a => a.Equals("-ignore", StringComparison.OrdinalIgnoreCase));
            new fax_att_setup.MainWindow(reInstall, ignore).Show();
        }
    }
}
