/*
 * Exercises the alarms agent core against loopback endpoints. A plain HttpListener plays the
 * manager that receives system information, and the alarms file decides which monitors start.
 * WebServiceStarter hosts the agent's REST API together with ProbeController, so the key checks
 * can be seen from outside. The HTTP tests take a free port from FreeUrl and set the shared
 * AppConfig manager URL before they construct a Controller. Every test disposes its controller,
 * and the web service tests stop the starter in finally so the port is released even when an
 * assertion fails.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Web.Http;
using AlarmsAgent.Common.Config;
using AlarmsAgent.Core;
using AlarmsAgent.Core.RestServer;
using Newtonsoft.Json.Linq;
using RestModel.Model;
using Xunit;

namespace AlarmsAgentCore.Tests
{
    /// <summary>The host program's own API, as the agent service adds it.</summary>
    public class ProbeController : ApiController
    {
        private readonly Controller _controller;

        public ProbeController(Controller controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Answers the number of the controller's system alarms. The key test expects the body "5",
        /// so a 200 with that body shows the request got through the key check and reached this
        /// action.
        /// </summary>
        [HttpGet]
        [Route("api/probe")]
        public int Get() => _controller.SystemAlarms.Count;
    }

    public class AlarmsAgentCoreTests
    {
        /// <summary>
        /// Relative file paths resolve against the current directory; setting it to the test output
        /// folder makes them independent of where the test runner was started.
        /// </summary>
        public AlarmsAgentCoreTests()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string FreeUrl(string scheme)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"{scheme}://127.0.0.1:{port}/";
        }

        [Fact]
        public async Task SystemInformation_IsPostedToTheManager_AndRetriedUntilItSucceeds()
        {
            string managerUrl = FreeUrl("http");
            var bodies = new ConcurrentQueue<string>();
            using (var manager = new HttpListener())
            {
                manager.Prefixes.Add(managerUrl);
                manager.Start();
                // Serves exactly two requests: the first gets 500 and the second 200, so the agent
                // must retry once to finish. A failed path assertion in here only surfaces when
                // serve is awaited.
                Task serve = Task.Run(async () =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        HttpListenerContext context = await manager.GetContextAsync();
                        Assert.Equal("/api/systemInfo", context.Request.Url.AbsolutePath);
                        bodies.Enqueue(new StreamReader(context.Request.InputStream).ReadToEnd());
                        context.Response.StatusCode = i == 0 ? 500 : 200;
                        context.Response.Close();
                    }
                });
                // AppConfig.Instance is shared across tests, so each HTTP test sets its own
                // manager URL.
                AppConfig.Instance.SystemConfig.ManagerRestBaseUrl = managerUrl;

                using (var controller = new Controller())
                {
                    Task send = controller.SendInfoToMainAgent();
                    // WhenAny returns whichever task finishes first; Assert.Same passes only if
                    // the send, both attempts included, completed within the 10 s delay.
                    Assert.Same(send, await Task.WhenAny(send, Task.Delay(10000)));
                }
                await serve;
            }

            Assert.Equal(2, bodies.Count);
            // The first body belongs to the attempt that got 500; only the retried one, which the
            // manager accepted, is checked.
            bodies.TryDequeue(out _);
            bodies.TryDequeue(out string body);
            JObject info = JObject.Parse(body);
            Assert.Equal("Virtual", (string)info["ComponentType"]);
            Assert.False(string.IsNullOrEmpty((string)info["MachineFqdn"]));
            Assert.False(string.IsNullOrEmpty((string)info["OsVersion"]));
            Assert.NotNull(info["IpAddresses"]);
            Assert.True(DateTime.TryParse((string)info["UpTime"], out _));
        }

        [Fact]
        public void MonitorsOnInTheAlarmsFile_Start_AndCanBeSwitchedOffAndOn()
        {
            using (var controller = new Controller())
            {
                // The test expects the states set in the alarms file: Service starts off, and the
                // other three monitors start on.
                controller.StartAlarms();

                Assert.True(controller.SystemAlarms[EAlarams.EventViewer].IsOn());
                Assert.True(controller.SystemAlarms[EAlarams.PerformanceCounter].IsOn());
                Assert.True(controller.SystemAlarms[EAlarams.GeneralAlarmManager].IsOn());
                Assert.False(controller.SystemAlarms[EAlarams.Service].IsOn());

                // A remote stop or start must change both the running monitor and the static
                // Controller.AlarmsConfig flags; the asserts below check both.
                controller.StopAlarmRemote(EAlarams.EventViewer, controller.SystemAlarms[EAlarams.EventViewer]);
                controller.StartAlarmRemote(EAlarams.Service, controller.SystemAlarms[EAlarams.Service]);

                Assert.False(controller.SystemAlarms[EAlarams.EventViewer].IsOn());
                Assert.False(Controller.AlarmsConfig.eventViewer.isOn);
                Assert.True(controller.SystemAlarms[EAlarams.Service].IsOn());
                Assert.True(Controller.AlarmsConfig.services.isOn);
            }
        }

        [Fact]
        public async Task WebService_ChecksTheApiKeyOnRequests()
        {
            // Loopback port 1, where nothing listens in these tests, keeps the manager out of
            // reach.
            AppConfig.Instance.SystemConfig.ManagerRestBaseUrl = "http://127.0.0.1:1/";
            using (var controller = new Controller())
            {
                // The starter is given an https URL, and the StartsWith check below expects it to
                // be listening on http after Start.
                var starter = new WebServiceStarter(controller) { ListeningUrl = FreeUrl("https") };
                starter.Start();
                try
                {
                    string url = starter.ListeningUrl;
                    Assert.StartsWith("http://", url);
                    using (var client = new HttpClient { BaseAddress = new Uri(url) })
                    {
                        // A request with no key or with a wrong api_key must get 401. The right
                        // key in the query string, or a bearer Authorization header, must get 200.
                        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/probe")).StatusCode);
                        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/probe?api_key=wrong")).StatusCode);

                        HttpResponseMessage withKey = await client.GetAsync("api/probe?api_key=YOUR_API_KEY");
                        Assert.Equal(HttpStatusCode.OK, withKey.StatusCode);
                        Assert.Equal("5", await withKey.Content.ReadAsStringAsync());

                        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("bearer", "YOUR_AUTHORIZATION_KEY");
                        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/probe")).StatusCode);
                    }
                }
                finally
                {
                    starter.Stop();
                }
            }
        }

        [Fact]
        public async Task WebService_StartsOnAnHttpUrl()
        {
            AppConfig.Instance.SystemConfig.ManagerRestBaseUrl = "http://127.0.0.1:1/";
            using (var controller = new Controller())
            {
                string url = FreeUrl("http");
                var starter = new WebServiceStarter(controller) { ListeningUrl = url };
                starter.Start();
                try
                {
                    // Given an http URL, the starter is expected to keep it unchanged.
                    Assert.Equal(url, starter.ListeningUrl);
                    using (var client = new HttpClient { BaseAddress = new Uri(url) })
                    {
                        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/probe?api_key=YOUR_API_KEY")).StatusCode);
                    }
                }
                finally
                {
                    starter.Stop();
                }
            }
        }
    }
}
