using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Fax_To_Email
{
    /// <summary>
    /// Found by InstallHelper for -i and -u: installs the service "F2M" (ACService) to start
    /// automatically as LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = "F2M", Description = "Fax to email service", StartType = ServiceStartMode.Automatic });
        }
    }
}
