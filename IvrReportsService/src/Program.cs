using System;
using System.IO;
using System.Threading;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using IvrReportsService.Config;
using IvrReportsService.ServerLogic;
using Microsoft.Owin.Hosting;
using NLog;
using Owin;

namespace IvrReportsService
{
    /// <summary>
    /// Console start: the server logic, then the reports Web API on SystemConfig.listeningUrl, until the process is ended.
    /// </summary>
    class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(ServerLogicDefs.ReportCacheFolder);

            new ServerLogicComp().Start();

            string listeningUrl = AppConfig.Instance.SystemConfig.listeningUrl;
            using (WebApp.Start<Startup>(listeningUrl))
            {
                log.Info("Reports web server listening on '{0}'", listeningUrl);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Hosts the attribute-routed controllers of this assembly.
    /// </summary>
    class Startup
    {
        public void Configuration(IAppBuilder appBuilder)
        {
            HttpConfiguration config = new HttpConfiguration();
            // FaxAlarmsManager.exe is loaded for its shared filters: only the controllers of this assembly are served.
            config.Services.Replace(typeof(IHttpControllerTypeResolver), new DefaultHttpControllerTypeResolver(
                type => type.Assembly == typeof(Startup).Assembly && !type.IsAbstract && typeof(IHttpController).IsAssignableFrom(type)));
            config.MapHttpAttributeRoutes();
            appBuilder.UseWebApi(config);
        }
    }
}
