/*
 * Hosts the REST server with OWIN self-hosting. Start builds the Startup configuration around the
 * shared Controller and begins listening on the configured base URL. Stop disposes the host handle
 * that Start stores, so Start must run first.
 */
using AlarmsAgent.Core.RestServer.Settings;
using Microsoft.Owin.Hosting;
using NLog;
using System;
using System.Diagnostics;
using System.ServiceProcess;
using AlarmsAgent.Common.Config;

namespace AlarmsAgent.Core.RestServer
{
    public class WebServiceStarter
    {
        private static readonly Logger  log = LogManager.GetCurrentClassLogger();        
        private IDisposable _webApp;
        private Controller _manager;
        /// <summary>
        /// Read from configuration when the object is created; Start may rewrite it before
        /// listening.
        /// </summary>
        public string ListeningUrl = AppConfig.Instance.SystemConfig.WebServiceBaseUrl;
        
        #region public functions
        public WebServiceStarter(Controller manager)
        {
            _manager = manager;
        }

        public void Start()
        {
            try
            {
                var _startup = new Startup(_manager);
                // When the manager is reached over plain http, an https listening URL is
                // downgraded by removing the character at index 4, the "s" of "https", which turns
                // a leading "https:" into "http:".
                if (AppConfig.Instance.SystemConfig.ManagerRestBaseUrl.StartsWith("http:") && ListeningUrl.StartsWith("https:"))
                {
                    ListeningUrl = ListeningUrl.Remove(4, 1);
                }

                _webApp = WebApp.Start(ListeningUrl, _startup.Configuration);
                
                log.Info("Rest Server started listening on '{0}'",ListeningUrl);
            }
            catch (Exception ex)
            {
                log.Fatal(ex, "error in StartWebService. Failed listening on '{0}'", ListeningUrl);
                // Rethrown after the fatal log so the caller learns that the server did not start.
                throw;                
            }
        }

        public void Stop()
        {
            try
            {
                log.Debug("stopping web service");
                // If Start never succeeded, _webApp is null; the exception this raises is caught
                // and logged below.
                _webApp.Dispose();
                log.Debug("web service stopped successfully");
            }
            catch (Exception ex)
            {
                log.Error(ex, "error in StopWebService");
            }
        }

        #endregion

        #region private functions
        
        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward and writes each
        /// message on its own line. For example, an exception "A" wrapping "B" gives "A", newline,
        /// "B", newline, and a null exception gives an empty string.
        /// </summary>
        public static string CreateErrorMessageFromException(Exception ex)
        {
            var sb = new System.Text.StringBuilder();
            if (ex != null)
            {
                do
                {
                    sb.Append(ex.Message);
                    sb.Append(Environment.NewLine);
                    ex = ex.InnerException;
                }
                while (ex != null);
            }

            return sb.ToString();
        }
        #endregion
    }
}
