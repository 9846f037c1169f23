// Example host of the AlarmsAgentCore library: creates the Controller and the WebServiceStarter and
// starts them, as an agent service does. The ping route below is the agent's own API in small.
using System;
using System.Web.Http;
using AlarmsAgent.Core;
using AlarmsAgent.Core.RestServer;

namespace AlarmsAgentExample
{
    public static class Program
    {
        public static void Main()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            using (var controller = new Controller())
            {
                controller.StartAlarms();
                var webService = new WebServiceStarter(controller);
                webService.Start();
                controller.SendInfoToMainAgent();

                Console.WriteLine("Alarms agent listening on {0}. Press Enter to stop", webService.ListeningUrl);
                Console.ReadLine();
                webService.Stop();
            }
        }
    }

    [RoutePrefix("api/status")]
    public class StatusController : ApiController
    {
        private readonly Controller _controller;

        public StatusController(Controller controller)
        {
            _controller = controller;
        }

        [HttpGet]
        [Route("ping")]
        public object Ping()
        {
            return new { status = "ok", alarms = _controller.SystemAlarms.Keys };
        }
    }
}
