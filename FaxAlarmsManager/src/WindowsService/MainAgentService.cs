/*
 * Hosts the Application as the Windows service "MainAgent", which must match the name in
 * ProjectInstaller. The Application is built in the constructor, started in OnStart and stopped in
 * OnStop. OnStart returns quickly because Application.Start starts its components on a background
 * task.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace FaxAlarmsManager.WindowsService
{
    class MainAgentService : ServiceBase
    {
        Application _app;

        private IContainer components = null;

        public MainAgentService()
        {
            InitializeComponent();

            _app = new Application();
        }

        protected override void OnStart(string[] args)
        {
            // Under service the default is "System32", change it to the 'exe' location
            Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            // The handler is attached here as well, so exceptions on service threads are logged as
            // Fatal.
            AppDomain.CurrentDomain.UnhandledException += Application.UnhandledExceptionHandler;
            _app.Start();
        }

        protected override void OnStop()
        {
            // Stops components in reverse start order. A stop failure is only logged, so OnStop
            // itself does not throw.
            _app.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "MainAgent";
        }
    }
}
