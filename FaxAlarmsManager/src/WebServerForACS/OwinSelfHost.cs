/*
 * Exposes the OWIN web server as an application component, the second one Application starts.
 * Start reads the listening URL from the AppConfig singleton and starts a self-hosted server
 * configured by Startup. Stop disposes the handle that WebApp.Start returned, which shuts the
 * server down.
 */
using FaxAlarmsManager.WebServerForACS.Authentication;
using Microsoft.Owin.Hosting;
using NLog;
using System;
using System.Threading;

namespace FaxAlarmsManager.WebServerForACS
{
    /// <summary>
    /// OwinSelfHost
    /// </summary>
    class OwinSelfHost : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the running server. It stays null until Start succeeds, and that lets Stop tell
        /// whether anything needs shutting down.
        /// </summary>
        private IDisposable _webServer = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public OwinSelfHost()
        {
        }

        /// <summary>
        /// Name of application component
        /// </summary>
        public string Name { get { return "Web Server for Fax and Alarms Monitor"; } }

        /// <summary>
        /// Start application component
        /// </summary>
        public void Start()
        {
            var listeningUrl = FaxAlarmsManager.Config.AppConfig.Instance.SystemConfig.listeningUrl;
            log.Info("Starting web server on '{0}'...", listeningUrl);

            // WebApp.Start throws if the URL cannot be listened on. Application then logs the
            // failure as Fatal and rethrows it.
            _webServer = WebApp.Start<Startup>(listeningUrl);
        }

        /// <summary>
        /// Stop application component
        /// </summary>
        public void Stop()
        {
            // Stop before Start, or after a failed Start, does nothing.
            if (_webServer != null)
            {
                _webServer.Dispose();
            }

        }
    }
}
