using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using F2MHelper.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace F2MWatchDog.Tests
{
    /// <summary>
    /// Runs the watchdog as a user does: the web admin stand-in and `mono F2MWatchDog.exe -c` as
    /// child processes on free loopback ports, with the folders under a temp root, and an SMTP
    /// receiver in the test.
    /// </summary>
    sealed class WatchdogRun : IDisposable
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly List<Process> processes = new List<Process>();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "f2mw-" + Guid.NewGuid().ToString("N"));
        public readonly SmtpSink Smtp = new SmtpSink();
        public readonly int WebAdminPort = FreePort(), HttpPort = FreePort();
        public string Api { get { return "http://127.0.0.1:" + HttpPort + "/watchdog/?method="; } }
        public string WebAdminData { get { return Path.Combine(Root, "webadmin"); } }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>The shipped settings with this run's ports and folders, plus overrides.</summary>
        public WatchdogRun(IDictionary<string, string> settings = null)
        {
            Directory.CreateDirectory(WebAdminData);
            var config = XDocument.Load(Path.Combine(Repo, "stubs/WebAdmin/data/getWatchServiceConfig.xml"));
            var values = new Dictionary<string, string>
            {
                { "HTTP_LISTENER_PORT", HttpPort.ToString() }, { "SMTP_SERVER_PORT", Smtp.Port.ToString() },
                { "FAX_RECEIVER_HTTP_PORT", FreePort().ToString() }, { "TEST_SEND_TIMEOUT", "0" },
            };
            foreach (var pair in settings ?? new Dictionary<string, string>()) values[pair.Key] = pair.Value;
            foreach (var element in config.Root.Elements())
                if (element.Value.StartsWith("/tmp/F2MAdmin")) element.Value = Root + element.Value.Substring("/tmp/F2MAdmin".Length);
            foreach (var pair in values) config.Root.SetElementValue(pair.Key, pair.Value);
            config.Save(Path.Combine(WebAdminData, "getWatchServiceConfig.xml"));
            FaxReceiverPort = int.Parse(config.Root.Element("FAX_RECEIVER_HTTP_PORT").Value);

            string bin = Path.Combine(Root, "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in Directory.GetFiles(Path.Combine(Repo, "004_F2MWatchDog/bin/Debug")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            string exeConfig = Path.Combine(bin, "F2MWatchDog.exe.config");
            var app = XDocument.Load(exeConfig);
            foreach (var add in app.Descendants("add"))
            {
                string key = (string)add.Attribute("key");
                if (key == "web_admin_api_port") add.SetAttributeValue("value", WebAdminPort);
                if (key == "run_folder") add.SetAttributeValue("value", RunFolder + "/");
            }
            app.Save(exeConfig);
            Directory.CreateDirectory(RunFolder);

            Start(Path.Combine(Repo, "stubs/WebAdmin/bin/Debug/WebAdmin.exe"), "--port " + WebAdminPort + " --data " + WebAdminData);
            Start(Path.Combine(bin, "F2MWatchDog.exe"), "-c");
            WaitFor(() => { try { return Get("getStatus").Contains("ok"); } catch (WebException) { return false; } }, 60);
        }

        public int FaxReceiverPort { get; }
        public string RunFolder { get { return Path.Combine(Root, "run"); } }

        void Start(string exe, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            process.OutputDataReceived += (o, e) => { };
            process.ErrorDataReceived += (o, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        public string Get(string method)
        {
            using (var client = new WebClient()) return client.DownloadString(Api + method);
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(250);
            }
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
            Smtp.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
