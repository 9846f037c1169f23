/*
 * Starts IvrReportsService.exe under mono from a temp copy of its build output, with its exe
 * config rewritten to a free loopback port, the given schedule time and a MongoWireServer
 * connection string. Db is a MongoDbService on the same database, so tests can seed or read
 * records, while Http, Post and PostRange call the service. The constructor returns once the
 * service answers an HTTP request; Dispose kills the process, stops Db and the Mongo server only
 * if it started it, and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Ivr.Common.Config;
using Ivr.MongoDbServices;
using MongoServer;

namespace IvrReportsService.Tests
{
    /// <summary>
    /// The reports service as a user starts it: its build folder copied aside, its App.config pointed at a free
    /// port and at an in-process Mongo replacement, then `mono IvrReportsService.exe`.
    /// </summary>
    public sealed class ReportsService : IDisposable
    {
        private readonly MongoWireServer _mongo;
        /// <summary>
        /// True only when this instance created the MongoWireServer; a server passed in is left
        /// running for its owner.
        /// </summary>
        private readonly bool _ownsMongo;
        private readonly Process _process;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "IvrReports" + Guid.NewGuid().ToString("N"));
        public readonly HttpClient Http = new HttpClient();
        public readonly MongoDbService Db;

        /// <summary>
        /// The default schedule time is "00:05".
        /// </summary>
        public ReportsService() : this("00:05")
        {
        }

        /// <param name="mongo">A running Mongo replacement that other programs write to; one of its own by default.</param>
        internal ReportsService(string scheduleTaskTime, MongoWireServer mongo = null)
        {
            _ownsMongo = mongo == null;
            _mongo = mongo ?? new MongoWireServer();
            if (_ownsMongo)
            {
                _mongo.Start();
            }
            var mongoConfig = new MongoDBConfig { connectionString = "mongodb://127.0.0.1:" + _mongo.Port, databaseName = "ivr" };
            Db = new MongoDbService(mongoConfig);
            Db.Start();

            string testFolder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
            // The build folder is four levels above the test folder, then IvrReportsService/bin
            // and the test folder's last segment; a test folder ending in Debug copies from
            // IvrReportsService/bin/Debug. TrimEnd keeps GetFileName from returning an empty name
            // for a trailing slash.
            string buildFolder = Path.Combine(testFolder, "../../../../IvrReportsService/bin", Path.GetFileName(testFolder));
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(buildFolder))
            {
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            }

            // Binding port 0 lets the OS pick a free port, released at once for the service to
            // bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Http.BaseAddress = new Uri("http://127.0.0.1:" + port + "/");

            string configFile = Path.Combine(Folder, "IvrReportsService.exe.config");
            var config = new XmlDocument();
            // SelectSingleNode returns null if the config lacks a System or MongoDB element, and
            // the cast call then throws NullReferenceException.
            config.Load(configFile);
            ((XmlElement)config.SelectSingleNode("/configuration/System")).SetAttribute("listeningUrl", Http.BaseAddress.ToString());
            ((XmlElement)config.SelectSingleNode("/configuration/System")).SetAttribute("scheduleTaskTime", scheduleTaskTime);
            ((XmlElement)config.SelectSingleNode("/configuration/MongoDB")).SetAttribute("connectionString", mongoConfig.connectionString);
            config.Save(configFile);

            var start = new ProcessStartInfo("mono", "IvrReportsService.exe") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(start);
            // Reading stdout asynchronously keeps the child from blocking on a full pipe.
            _process.BeginOutputReadLine();
            // Any HTTP reply, even an error status, ends the loop, since only a failed connection
            // throws; the filter retries every 200 ms up to 150 times, about 30 s, and lets the
            // exception out sooner if the process has exited.
            for (int i = 0; ; i++)
            {
                try
                {
                    Http.GetAsync("api/reports/cdr").Wait();
                    break;
                }
                catch (AggregateException) when (i < 150 && !_process.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public HttpResponseMessage Post(string path, string json)
        {
            return Http.PostAsync(path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        /// <summary>
        /// A request with a day's range; returns the body, a JSON string for the file routes.
        /// </summary>
        public string PostRange(string path, DateTime start, DateTime end)
        {
            // Dates use the "s" pattern, yyyy-MM-ddTHH:mm:ss with no time zone.
            var response = Post(path, "{\"StartDate\":\"" + start.ToString("s") + "\",\"EndDate\":\"" + end.ToString("s") + "\"}");
            string body = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode)
            {
                // A failed status throws with the status code and body, so the test shows the
                // service's reply.
                throw new HttpRequestException((int)response.StatusCode + " " + body);
            }
            return body;
        }

        /// <summary>
        /// The path that a file route answers, as a JSON string.
        /// </summary>
        public string FilePath(string body)
        {
            // The file routes reply with a JSON string; deserialising removes its quotes and
            // escapes, so a body of "\"report.csv\"" gives report.csv.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<string>(body);
        }

        public string ReadFile(string body)
        {
            return File.ReadAllText(FilePath(body));
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }
            // Waiting for the exit after Kill lets the process release its files before the folder
            // is deleted.
            _process.WaitForExit();
            Db.Stop();
            if (_ownsMongo)
            {
                _mongo.Stop();
            }
            Http.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
