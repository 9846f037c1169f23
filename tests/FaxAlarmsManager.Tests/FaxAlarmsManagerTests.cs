/*
 * Tests the alarm manager service in process. One shared fixture starts Application on a free
 * loopback URL with an HttpListener playing the monitor agent, and the tests post fax-server
 * events to the REST API, read the active alarms back and check what the service sent to the
 * agent. Every request the agent gets is queued with its path and body, and AgentGot searches that
 * queue. Because xUnit shares the fixture across the class, the queue and the service's alarms
 * carry over from test to test, so the tests look for the presence of entries rather than counts.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using FaxAlarmsManager.Config;
using FaxAlarmsManager.ServerLogic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FaxAlarmsManager.Tests
{
    /// <summary>
    /// Starts the service once through Application, as "-c" does, with a listener standing in for
    /// the App Monitor Agent.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private readonly HttpListener _agent = new HttpListener();
        private readonly Application _app = new Application();

        /// <summary>
        /// Filled by AgentLoop while the tests poll it from other threads, hence the concurrent
        /// queue. Entries are only ever added, never removed.
        /// </summary>
        public ConcurrentQueue<Tuple<string, string>> AgentRequests { get; } = new ConcurrentQueue<Tuple<string, string>>();
        public HttpClient Client { get; }

        public ServiceFixture()
        {
            string agentUrl = $"http://127.0.0.1:{FreePort()}/";
            _agent.Prefixes.Add(agentUrl);
            _agent.Start();
            // Started before the service so the agent URL already answers when the first alarm
            // goes out. The task is not awaited and ends when the listener closes.
            Task.Run(AgentLoop);

            string url = $"http://127.0.0.1:{FreePort()}/";
            // Set on the AppConfig singleton before Start so the service listens and reports where
            // the fixture expects.
            AppConfig.Instance.SystemConfig.listeningUrl = url;
            AppConfig.Instance.SystemConfig.monitorAgentUrl = agentUrl;
            // Shortens the keep-alive check period so watchdog alarms show up within the Until
            // polling window.
            ServerLogicDefs.KeepAliveCheckInterval = 200;
            // Removes alarms persisted by an earlier run so the service starts with none.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServerLogicDefs.AlarmsPersistantFileName));
            _app.Start();

            Client = new HttpClient { BaseAddress = new Uri(url) };
            // Requests that throw before the host is listening count as not ready.
            Until(() => { try { return Client.GetAsync("api/activeAlarms").Result.IsSuccessStatusCode; } catch (Exception) { return false; } });
        }

        private async Task AgentLoop()
        {
            while (_agent.IsListening)
            {
                HttpListenerContext context;
                // Close in Dispose makes the pending GetContextAsync throw, which ends the loop.
                try { context = await _agent.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                AgentRequests.Enqueue(Tuple.Create(context.Request.Url.AbsolutePath, body));
                // Closing without writing a body answers with the default status 200; only what
                // was sent is of interest here.
                context.Response.Close();
            }
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the OS pick a free port. The listener is stopped right away so the
            // caller can bind that port itself.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Until(Func<bool> condition)
        {
            // Makes up to 100 checks 100 ms apart, about 10 s in all. The final Assert checks once
            // more, so a condition that turns true after the last sleep still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        public void Dispose()
        {
            // Stops the service first, then closes the listener, which also ends AgentLoop.
            _app.Stop();
            _agent.Close();
        }
    }

    public class FaxAlarmsManagerTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture _service;

        public FaxAlarmsManagerTests(ServiceFixture service)
        {
            _service = service;
        }

        private HttpResponseMessage Post(string path) => _service.Client.PostAsync("api/faxServer/" + path, new StringContent("")).Result;

        private JArray ActiveAlarms() => (JArray)JObject.Parse(_service.Client.GetStringAsync("api/activeAlarms").Result)["Alarms"];

        /// <summary>
        /// When alarmName is null, a request matches on its path alone. Otherwise its body must be
        /// JSON whose Alarms array holds an entry with that Name and that numeric Severity. The
        /// search covers every request since the fixture started, including those from earlier
        /// tests.
        /// </summary>
        private bool AgentGot(string path, string alarmName, int severity) => _service.AgentRequests.Any(r => r.Item1 == path
            && (alarmName == null || JObject.Parse(r.Item2)["Alarms"].Any(a => (string)a["Name"] == alarmName && (int)a["Severity"] == severity)));

        [Fact]
        public void AdminInfo_ReportsSerialNumberOfLastKeepAlive()
        {
            Assert.Equal(HttpStatusCode.OK, Post("keepAlive/SN-4711").StatusCode);

            JObject info = JObject.Parse(_service.Client.GetStringAsync("api/adminInfo").Result);
            Assert.Equal("Fax", (string)info["ProductType"]);
            Assert.Equal("SN-4711", (string)info["SerialNum"]);
        }

        [Fact]
        public void Watchdog_RaisesFaxServerDownWithoutKeepAlive_AndKeepAliveClearsIt()
        {
            // A zero timeout makes the next keep-alive check find the server silent. The value
            // goes back to 180 once the Critical alarm has reached the agent, before the
            // keep-alive below is posted.
            ServerLogicDefs.KeepAliveTimeoutSec = 0;
            ServiceFixture.Until(() => AgentGot("/api/alarms", "faxServerDown", (int)Model.Rest.ESeverityType.Critical));
            ServerLogicDefs.KeepAliveTimeoutSec = 180;
            // The active-alarm list gives Severity as a name, while the agent body carries the
            // enum as a number.
            Assert.Contains(ActiveAlarms(), a => (string)a["Name"] == "faxServerDown" && (string)a["Severity"] == "Critical");

            Post("keepAlive/SN-1");

            ServiceFixture.Until(() => AgentGot("/api/alarms", "faxServerDown", (int)Model.Rest.ESeverityType.Cleared));
            Assert.DoesNotContain(ActiveAlarms(), a => (string)a["Name"] == "faxServerDown");
        }

        [Fact]
        public void HandleRestart_ClearsAllAlarmsAndTellsTheAgent()
        {
            // Ensures there is at least one alarm for the restart to clear.
            Post("handleLicenseViolation");
            Assert.NotEmpty(ActiveAlarms());

            Assert.Equal(HttpStatusCode.OK, Post("handleRestart").StatusCode);

            Assert.Empty(ActiveAlarms());
            Assert.False(File.Exists(ServerLogicDefs.AlarmsPersistantFileName));
            // Null as alarmName matches any request to the restart path, whatever its body.
            ServiceFixture.Until(() => AgentGot("/api/adminInfo/restart", null, 0));
        }

        [Fact]
        public void FaxServerEvents_RaiseAndClearByThresholds_AndActiveAlarmsArePersisted()
        {
            // An expiry date five days ahead is expected to raise faxLicenseExpiration as Major.
            Post("handleLicenseExpiration/" + DateTime.Now.AddDays(5).ToString("yyyy-MM-dd"));
            Post("handleFaxResult/false");
            Post("handleFaxChannelTimeout/3");

            JArray alarms = ActiveAlarms();
            Assert.Contains(alarms, a => (string)a["Name"] == "faxLicenseExpiration" && (string)a["Severity"] == "Major");
            Assert.Contains(alarms, a => (string)a["Name"] == "faxSendFailure" && (string)a["Severity"] == "Minor");
            // A channel timeout of 3 is expected to reach the agent as a Warning without being
            // kept among the active alarms.
            Assert.DoesNotContain(alarms, a => (string)a["Name"] == "faxChannelTimeout");
            ServiceFixture.Until(() => AgentGot("/api/alarms", "faxChannelTimeout", (int)Model.Rest.ESeverityType.Warning));
            // The alarms file must name the licence alarm by this point.
            Assert.Contains("faxLicenseExpiration", File.ReadAllText(ServerLogicDefs.AlarmsPersistantFileName));

            // A successful fax result is expected to clear the send failure raised above.
            Post("handleFaxResult/true");
            Assert.DoesNotContain(ActiveAlarms(), a => (string)a["Name"] == "faxSendFailure");
        }

        [Fact]
        public void BadPathValue_GetsBadRequest()
        {
            // "maybe" is not a boolean, so the route value is rejected with 400 and a body that
            // mentions isSucceed.
            HttpResponseMessage response = Post("handleFaxResult/maybe");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("isSucceed", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void SwaggerDocument_DescribesTheApi()
        {
            // Reads the generated Swagger document rather than calling the API itself.
            JObject doc = JObject.Parse(_service.Client.GetStringAsync("swagger/docs/v1").Result);

            Assert.Equal("FaxAlarmsManager API", (string)doc["info"]["title"]);
            JToken keepAlive = doc["paths"]["/api/faxServer/keepAlive/{serialNumber}"]["post"];
            Assert.Equal("path", (string)keepAlive["parameters"][0]["in"]);
            Assert.NotNull(doc["paths"]["/api/activeAlarms"]["get"]["responses"]["200"]["schema"]);
        }
    }
}
