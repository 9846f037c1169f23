/*
 * Posts the agent's SystemInformation as JSON to the manager's api/systemInfo, with the base URL
 * and timeout taken from RestConfig.
 */
using Newtonsoft.Json;
using NLog;
using RestModel.Model;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace AlarmsAgent.Core.RestClient
{
    public class RestConfig
    {
        public string BaseUrl { get; set; }
        public int RestClientTimeoutMiliseconds { get; set; }
    }

    /// <summary>
    /// Calls the manager's REST API. A failed call throws.
    /// </summary>
    public class ManagerRestClient
    {
        private const string c_SystemInfoPath = "api/systemInfo";
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly RestConfig _config;

        public ManagerRestClient(RestConfig config)
        {
            _config = config;
        }

        public async Task PostSystemInfo(SystemInformation systemInformation)
        {
            // A new HttpClient is made for each call and disposed afterwards; with 10000 ms, the
            // SystemConfig default, the call throws TaskCanceledException after 10 s.
            using (var client = new HttpClient { BaseAddress = new Uri(_config.BaseUrl), Timeout = TimeSpan.FromMilliseconds(_config.RestClientTimeoutMiliseconds) })
            {
                log.Info("Posting system information to '{0}{1}'", _config.BaseUrl, c_SystemInfoPath);
                // Newtonsoft keeps the property names as declared, such as ComponentType.
                var content = new StringContent(JsonConvert.SerializeObject(systemInformation), Encoding.UTF8, "application/json");
                HttpResponseMessage response = await client.PostAsync(c_SystemInfoPath, content);
                // Turns any non-2xx answer into an HttpRequestException for the caller.
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
