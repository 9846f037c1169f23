/*
 * Sets up one FaxToEmail run per test class. It rebases the shipped service configuration onto a
 * temp root, shortens its timers, starts the web admin stub with that data, copies the service
 * build into its own folder and starts it with -c, waiting for each process to answer before going
 * on. Child processes run directly on Windows and through mono elsewhere, and their standard
 * output is collected so tests can count lines. Tests drop faxes into the input folder and wait
 * for mails or files; Dispose then kills both processes, closes the sink and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using BitMiracle.LibTiff.Classic;
using F2MHelper.Tests;

namespace FaxToEmail.Tests
{
    /// <summary>
    /// Runs FaxToEmail.exe -c as a user does (MONO_IOMAP=all under Mono), against the web admin
    /// stand-in (a child process with its own data folder) and an SMTP sink, with every folder
    /// under a temp root.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps the roots of separate runs apart.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "f2m-tests-" + Guid.NewGuid().ToString("N"));
        public string WebAdminData { get; }
        /// <summary>
        /// Settable so a test can dispose the sink and put a new one on the same port. Its port is
        /// written into the config before either process starts.
        /// </summary>
        public SmtpSink Smtp { get; set; } = new SmtpSink();
        /// <summary>
        /// Guarded by locking the list itself, since the output handlers of both processes add to
        /// it on their own threads while tests read it.
        /// </summary>
        private readonly List<string> _output = new List<string>();
        private readonly Process _webAdmin;
        private readonly Process _service;

        public ServiceFixture()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            WebAdminData = Path.Combine(Root, "webadmin");
            Directory.CreateDirectory(WebAdminData);
            File.Copy(Path.Combine(bin, "data", "users.xml"), Path.Combine(WebAdminData, "users.xml"));
            XDocument config = XDocument.Load(Path.Combine(bin, "data", "faxServiceGetConfig.xml"));
            // A setting "/tmp/F2MAdmin/Services/F2M" becomes Root + "/Services/F2M", which is
            // where the folder properties below look.
            foreach (XElement setting in config.Root.Elements().Where(e => e.Value.StartsWith("/tmp/F2MAdmin")))
                setting.Value = Root + setting.Value.Substring("/tmp/F2MAdmin".Length);
            config.Root.SetElementValue("SMTP_SERVER_PORT", Smtp.Port);
            // The service's own HTTP port; it is read back from the config below to build the
            // status URL.
            config.Root.SetElementValue("HTTP_LISTENER_PORT", ProgramRun.FreePort());
            // Small timer values and two queue attempts make the jobs run often enough to finish
            // within the tests' waits.
            config.Root.SetElementValue("TIMER_TIMEOUT", 1);
            config.Root.SetElementValue("EMAIL_QUEUE_ATIMER", 1);
            config.Root.SetElementValue("EMAIL_QUEUE_ATTEMPTS", 2);
            config.Root.SetElementValue("SMTP_RECOVERY_TIMER_TIMEOUT", 1);
            config.Save(Path.Combine(WebAdminData, "faxServiceGetConfig.xml"));

            int port = ProgramRun.FreePort();
            _webAdmin = Start(bin, "WebAdmin.exe", string.Format("--port {0} --data \"{1}\"", port, WebAdminData));
            // The stub counts as ready once a TCP connection to its port succeeds.
            WaitFor(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });

            string app = Path.Combine(Root, "app");
            Directory.CreateDirectory(Path.Combine(app, "templates"));
            // Copies every DLL plus the named files, keeping each path relative to bin. For
            // example, bin + "templates/email.htm" lands at app/templates/email.htm, which is why
            // the templates folder is created first.
            foreach (string file in Directory.GetFiles(bin, "*.dll").Concat(new[] { "FaxToEmail.exe", "NLog.config", "appSettings.config", "templates/email.htm", "templates/email2admin.htm" }.Select(f => Path.Combine(bin, f))))
                File.Copy(file, Path.Combine(app, file.Substring(bin.Length).TrimStart('/', '\\')));
            // Rewrites the config text: the web admin port literal 9435 becomes the stub's port,
            // and every /tmp/F2MAdmin becomes Root. The first replace matches the exact attribute
            // text.
            File.WriteAllText(Path.Combine(app, "FaxToEmail.exe.config"),
                File.ReadAllText(Path.Combine(bin, "FaxToEmail.exe.config")).Replace("\"web_admin_api_port\" value=\"9435\"", "\"web_admin_api_port\" value=\"" + port + "\"").Replace("/tmp/F2MAdmin", Root));
            _service = Start(app, "FaxToEmail.exe", "-c");
            string status = string.Format("http://127.0.0.1:{0}/f2m/?method=getStatus", config.Root.Element("HTTP_LISTENER_PORT").Value);
            // The service is up once getStatus on its HTTP listener answers with stat="ok";
            // connection errors before that count as not ready.
            WaitFor(() => { try { return new WebClient().DownloadString(status).Contains("stat=\"ok\""); } catch (WebException) { return false; } });
        }

        private Process Start(string folder, string exe, string args)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            // On Windows the exe runs directly with args. Elsewhere mono runs it with the exe name
            // placed before args, for example: mono FaxToEmail.exe -c.
            ProcessStartInfo start = new ProcessStartInfo(windows ? Path.Combine(folder, exe) : "mono", windows ? args : exe + " " + args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(start);
            // Lines are stored under the list lock. The null Data that arrives at the end of the
            // stream is stored too, and OutputCount skips it.
            process.OutputDataReceived += (o, e) => { lock (_output) _output.Add(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        public string Service { get { return Path.Combine(Root, "Services", "F2M"); } }
        public string Failed { get { return Path.Combine(Service, "service", "Faxes", "Failed"); } }
        public string Unknown { get { return Path.Combine(Service, "service", "Faxes", "Unknown"); } }
        public string Ready { get { return Path.Combine(Service, "service", "Faxes", "Ready"); } }
        public string EmailQueue { get { return Path.Combine(Service, "service", "faxes", "email"); } }
        public string Archive { get { return Path.Combine(Root, "ARCHIVE", "F2M"); } }

        public string Solvolia { get { return Path.Combine(Service, "solvolia"); } }
        public string AlarmFile { get { return Path.Combine(Root, "f2m_starting.txt"); } }

        /// <summary>How many lines the programs have printed that hold the text.</summary>
        public int OutputCount(string text)
        {
            // Counts lines, not occurrences: a line that holds the text twice counts once.
            lock (_output) return _output.Count(line => line != null && line.Contains(text));
        }

        /// <summary>Writes the fax image, then its XML, as the fax receiver does.</summary>
        public void DropFax(string id, string calledNumber, bool brokenImage, string error = "")
        {
            // The image is written before the XML so it already exists when the service sees the
            // XML.
            string tif = Path.Combine(Solvolia, id + ".tif");
            if (brokenImage)
                File.WriteAllBytes(tif, new byte[] { 0x49, 0x49, 0x2A, 0, 1, 2, 3, 4, 5, 6, 7, 8 });
            else
                WriteTiff(tif);
            string xml = new XElement("faxinfo",
                new XElement("RECEIVER", calledNumber),
                new XElement("ORIGINATING_ADDRESS", "555" + id),
                new XElement("ORIGINATING_NAME", "Sender " + id),
                new XElement("remoteid", "555" + id),
                new XElement("PAGES", 1),
                new XElement("Error", error)).ToString();
            // Written under .tmp and then renamed, so an .XML file with this id only appears once
            // its content is complete.
            File.WriteAllText(Path.Combine(Solvolia, id + ".tmp"), xml);
            File.Move(Path.Combine(Solvolia, id + ".tmp"), Path.Combine(Solvolia, id + ".XML"));
        }

        public string WaitForMail(string text)
        {
            string mail = null;
            // Assigns inside the condition so the method returns the matching mail found by the
            // last check.
            WaitFor(() => (mail = Mails().FirstOrDefault(m => m.Contains(text))) != null);
            return mail;
        }

        public string[] Mails()
        {
            // Locks the sink's list while copying, since it fills as mails arrive. After Smtp is
            // replaced, only the new sink's mails are seen.
            lock (Smtp.Messages) return Smtp.Messages.ToArray();
        }

        /// <summary>
        /// Polls every 200 ms and throws TimeoutException once the deadline passes. A condition
        /// that is already true returns at once without sleeping.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("Condition not met in " + seconds + " s.");
                Thread.Sleep(200);
            }
        }

        private static void WriteTiff(string path)
        {
            // Writes a 64 x 32, 8-bit grey image in one strip at 200 dpi.
            const int width = 64, height = 32;
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.ROWSPERSTRIP, height);
                tiff.SetField(TiffTag.XRESOLUTION, 200.0);
                tiff.SetField(TiffTag.YRESOLUTION, 200.0);
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                byte[] row = new byte[width];
                for (int y = 0; y < height; y++)
                {
                    for (int x = 0; x < width; x++)
                        row[x] = (byte)((x / 8 + y / 8) % 2 == 0 ? 0 : 255);
                    tiff.WriteScanline(row, y);
                }
            }
        }

        public void Dispose()
        {
            // Skips processes that never started or have already exited.
            foreach (Process process in new[] { _service, _webAdmin })
                if (process != null && !process.HasExited)
                    process.Kill();
            Smtp.Dispose();
            // An IOException while deleting is ignored so cleanup does not fail the run.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
