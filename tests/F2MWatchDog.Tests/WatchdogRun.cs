/*
 * Launches the web admin stub and the built watchdog as child processes for each run, with every
 * port free on loopback and every folder under the run's temp root. The constructor writes the
 * watchdog's configuration into the stub's data folder, copies the build output into its own bin
 * folder and patches its app settings to point at the stub and the run folder. It then starts both
 * processes and waits for getStatus. After that, Get calls any API method through the watchdog's
 * HTTP listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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
    sealed class WatchdogRun : ProgramRun
    {
        public readonly int WebAdminPort = FreePort(), HttpPort = FreePort();
        public string Api { get { return "http://127.0.0.1:" + HttpPort + "/watchdog/?method="; } }
        public string WebAdminData { get { return Path.Combine(Root, "webadmin"); } }

        /// <summary>The shipped settings with this run's ports and folders, plus overrides.</summary>
        public WatchdogRun(IDictionary<string, string> settings = null) : base("f2mw-")
        {
            Directory.CreateDirectory(WebAdminData);
            var config = XDocument.Load(Path.Combine(Repo, "stubs/WebAdmin/data/getWatchServiceConfig.xml"));
            var values = new Dictionary<string, string>
            {
                { "HTTP_LISTENER_PORT", HttpPort.ToString() }, { "SMTP_SERVER_PORT", Smtp.Port.ToString() },
                { "FAX_RECEIVER_HTTP_PORT", FreePort().ToString() }, { "TEST_SEND_TIMEOUT", "0" },
            };
            // Caller settings are applied after the defaults, so they replace any default with the
            // same key. For example, a FAX_RECEIVER_HTTP_PORT override beats the free port chosen
            // above.
            foreach (var pair in settings ?? new Dictionary<string, string>()) values[pair.Key] = pair.Value;
            foreach (var element in config.Root.Elements())
                if (element.Value.StartsWith("/tmp/F2MAdmin")) element.Value = Root + element.Value.Substring("/tmp/F2MAdmin".Length);
            // SetElementValue replaces an element's text, or adds the element when the shipped
            // file lacks it.
            foreach (var pair in values) config.Root.SetElementValue(pair.Key, pair.Value);
            config.Save(Path.Combine(WebAdminData, "getWatchServiceConfig.xml"));
            // Read back from the saved document so the property matches whatever value the
            // watchdog will see, default or override.
            FaxReceiverPort = int.Parse(config.Root.Element("FAX_RECEIVER_HTTP_PORT").Value);

            string bin = Path.Combine(Root, "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in Directory.GetFiles(Path.Combine(Repo, "F2MWatchDog/bin/Debug")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            string exeConfig = Path.Combine(bin, "F2MWatchDog.exe.config");
            var app = XDocument.Load(exeConfig);
            foreach (var add in app.Descendants("add"))
            {
                string key = (string)add.Attribute("key");
                if (key == "web_admin_api_port") add.SetAttributeValue("value", WebAdminPort);
                // The trailing slash goes into the setting value only; RunFolder itself has none.
                if (key == "run_folder") add.SetAttributeValue("value", RunFolder + "/");
            }
            app.Save(exeConfig);
            Directory.CreateDirectory(RunFolder);

            Start(Path.Combine(Repo, "stubs/WebAdmin/bin/Debug/WebAdmin.exe"), "--port " + WebAdminPort + " --data " + WebAdminData);
            Start(Path.Combine(bin, "F2MWatchDog.exe"), "-c");
            // Connection failures before the listener is up count as not ready rather than ending
            // the wait.
            WaitFor(() => { try { return Get("getStatus").Contains("ok"); } catch (WebException) { return false; } }, 60);
        }

        public int FaxReceiverPort { get; }
        public string RunFolder { get { return Path.Combine(Root, "run"); } }

        public string Get(string method)
        {
            // Creates a new WebClient per call. The method text may carry further &name=value
            // parameters, as the tests pass them.
            using (var client = new WebClient()) return client.DownloadString(Api + method);
        }
    }
}
