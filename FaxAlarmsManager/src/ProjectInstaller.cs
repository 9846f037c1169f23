/*
 * Defines what "--install" registers with the service controller: a service named "MainAgent" that
 * starts automatically and runs under the LocalSystem account. The service name has to match the
 * one MainAgentService sets for itself, or the controller cannot start it.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FaxAlarmsManager
{
    /// <summary>
    /// RunInstaller(true) is what lets ManagedInstallerClass.InstallHelper find and run this class
    /// when Program installs or uninstalls.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private IContainer components = null;

        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Disposes the designer container if one exists; it is null here, so only the base
        /// installer is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;

            serviceInstaller1.Description = "MainAgent Manager Service";
            serviceInstaller1.ServiceName = "MainAgent";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;

            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller1, this.serviceInstaller1 });
        }

        #endregion

    }
}
