using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace M2FHM
{
    /// <summary>
    /// InstallHelper (-i / -u) finds this class through RunInstaller(true). It installs "M2FHM",
    /// the ServiceName of M2FHM, as an automatic LocalSystem service.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "M2FHM", Description = "Mail To Fax Service", StartType = ServiceStartMode.Automatic });
        }
    }
}
