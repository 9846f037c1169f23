/*
 * Windows service host that creates one Application at construction and maps the service's start
 * and stop to Application.Start and Application.Stop.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;

namespace Ivr.WinService
{
    internal class IvrService : ServiceBase
    {
        private Application _app;
        private IContainer components = null;

        public IvrService()
        {
            InitializeComponent();

            _app = new Application();
        }

        /// <summary>
        /// Runs the service startup outside the service control manager. The args are not read by
        /// OnStart.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        protected override void OnStart(string[] args)
        {
            // Verify our current directory = service binaries location
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            AppDomain.CurrentDomain.UnhandledException += Program.UnhandledExceptionHandler;

            // Must be set before Start, which uses a non-empty ServiceName to drop console and
            // debugger logging.
            Application.ServiceName = this.ServiceName;
            _app.Start();
        }

        protected override void OnStop()
        {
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
            components = new Container();
            this.ServiceName = "Ivr";
        }
    }
}
