using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using F2MHelper.Tests;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace M2FHM.Tests
{
    /// <summary>
    /// Runs the mail-to-fax service as a user does: the web admin and the converter stand-ins and
    /// `mono M2FHM.exe -c` as child processes on free loopback ports, the folders and the mail store
    /// under a temp root; the SMTP server and the fax sender's HTTP are the test's own.
    /// </summary>
    sealed class M2FRun : ProgramRun
    {
        public readonly int WebAdminPort = FreePort(), HttpPort = FreePort(), FaxSenderPort = FreePort();

        /// <param name="sendFaxes">The fax sender answers a kick by "sending" the waiting faxes: their XML goes to its success folder,
        /// or, for a number ending in 9, to its failed folder with the sender's failure code 5 in requestState.</param>
        public M2FRun(bool sendFaxes) : base("m2f-")
        {
            try { Run(sendFaxes); }
            catch { Dispose(); throw; }
        }

        void Run(bool sendFaxes)
        {
            Directory.CreateDirectory(WebAdminData);
            var config = XDocument.Load(Path.Combine(Repo, "stubs/WebAdmin/data/getHMailServerConfig.xml"));
            foreach (var element in config.Root.Elements())
                if (element.Value.StartsWith("/tmp/F2MAdmin")) element.Value = Root + element.Value.Substring("/tmp/F2MAdmin".Length);
            config.Root.SetElementValue("HTTP_LISTENER_PORT", HttpPort);
            config.Root.SetElementValue("SMTP_SERVER_PORT", Smtp.Port);
            config.Root.SetElementValue("FAX_RECEIVER_HTTP_PORT", FaxSenderPort);
            config.Save(Path.Combine(WebAdminData, "getHMailServerConfig.xml"));
            File.Copy(Path.Combine(Repo, "stubs/WebAdmin/data/faxUsers.xml"), Path.Combine(WebAdminData, "faxUsers.xml"));

            string bin = Path.Combine(Root, "bin");
            CopyFolder(Path.Combine(Repo, "M2FHM/bin/Debug"), bin);
            string exeConfig = Path.Combine(bin, "M2FHM.exe.config");
            var app = XDocument.Load(exeConfig);
            foreach (var add in app.Descendants("add"))
            {
                string key = (string)add.Attribute("key");
                if (key == "web_admin_api_port") add.SetAttributeValue("value", WebAdminPort);
                if (key == "hMailServer.DataDirectory") add.SetAttributeValue("value", Path.Combine(Root, "MailStore"));
                if (key == "alarm_file_name") add.SetAttributeValue("value", Path.Combine(Root, "starting.txt"));
            }
            app.Save(exeConfig);
            Directory.CreateDirectory(Inbox);

            StartFaxSender(FaxSenderPort, () =>
            {
                if (sendFaxes)
                    foreach (var xml in Directory.GetFiles(FaxSenderFolder, "*.xml"))
                    {
                        File.Delete(Path.ChangeExtension(xml, "tif"));
                        bool fails = Path.GetFileNameWithoutExtension(xml).EndsWith("9");
                        if (fails)
                        {
                            var doc = XDocument.Load(xml);
                            doc.Root.SetElementValue("requestState", 5);
                            doc.Save(xml);
                        }
                        File.Move(xml, Path.Combine(Root, fails ? "faxsender/failed" : "faxsender/success", Path.GetFileName(xml)));
                    }
                return true;
            });
            Start(Path.Combine(Repo, "stubs/WebAdmin/bin/Debug/WebAdmin.exe"), "--port " + WebAdminPort + " --data " + WebAdminData);
            Start(Path.Combine(Repo, "stubs/NeeviaHotFolders/bin/Debug/NeeviaHotFolders.exe"), "--root " + Path.Combine(Root, "Neevia"));
            WaitFor(() => File.Exists(Path.Combine(Root, "Neevia/configs/2.cfg")), 30);
            Start(Path.Combine(bin, "M2FHM.exe"), "-c");
            WaitFor(() => { try { return Get("getStatus").Contains("<STATE>"); } catch (WebException) { return false; } }, 90);
        }

        public string WebAdminData { get { return Path.Combine(Root, "webadmin"); } }
        public string Inbox { get { return Path.Combine(Root, "MailStore/fax.local/fax"); } }
        public string FaxSenderFolder { get { return Path.Combine(Root, "faxsender/send"); } }

        /// <summary>The web admin's M2F call records, one request a line.</summary>
        public string Cdr
        {
            get
            {
                string file = Path.Combine(WebAdminData, "m2fcdr.txt");
                return File.Exists(file) ? File.ReadAllText(file) : "";
            }
        }

        /// <summary>Puts an e-mail into the fax account, as the mail server does on delivery.</summary>
        public void Deliver(string from, string to, string subject, string body, params string[] attachments)
        {
            var text = new StringBuilder();
            text.Append("From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\n");
            text.Append("Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/plain\r\n\r\n" + body + "\r\n");
            foreach (var file in attachments)
            {
                text.Append("--b1\r\nContent-Type: application/octet-stream\r\nContent-Transfer-Encoding: base64\r\n");
                text.Append("Content-Disposition: attachment; filename=\"" + Path.GetFileName(file) + "\"\r\n\r\n");
                text.Append(Convert.ToBase64String(File.ReadAllBytes(file), Base64FormattingOptions.InsertLineBreaks) + "\r\n");
            }
            text.Append("--b1--\r\n");
            string temp = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            File.WriteAllText(temp, text.ToString());
            File.Move(temp, Path.Combine(Inbox, Guid.NewGuid().ToString("N") + ".eml"));
        }

        /// <summary>A small attachment file of the given name: text, or a PNG image for .png.</summary>
        public string Attachment(string name)
        {
            string path = Path.Combine(Root, name);
            if (name.EndsWith(".png"))
                using (var bmp = new System.Drawing.Bitmap(120, 60))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp)) g.Clear(System.Drawing.Color.Black);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            else File.WriteAllText(path, "Order 4711\nItem A x 2\n");
            return path;
        }

        static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from)) CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        public string Get(string method)
        {
            using (var client = new WebClient()) return client.DownloadString("http://127.0.0.1:" + HttpPort + "/m2f/?method=" + method);
        }

        /// <summary>The e-mail the SMTP server received for the address, or null.</summary>
        public string MailTo(string address)
        {
            lock (Smtp.Messages) return Smtp.Messages.FirstOrDefault(m => m.Contains("To: ") && m.Contains("<" + address + ">"));
        }
    }
}
