using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace F2MWatchDog
{
    /// <summary>
    /// InstallHelper (-i / -u) finds this class through RunInstaller(true). It installs "F2MW",
    /// the ServiceName of F2MW, as an automatic LocalSystem service.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "F2MW", Description = "Fax Watchdog Service", StartType = ServiceStartMode.Automatic });
        }
    }
}
