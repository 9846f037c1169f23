using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace F2MWatchDog.Tests
{
    public class TestCallTests
    {
        static readonly Dictionary<string, string> Quick = new Dictionary<string, string>
        {
            { "TEST_SEND_TIMEOUT", "2" }, { "TEST_FAXSENDER_FOLDER_TIMEOUT", "1" }, { "WATCHDOG_SEND_TESTCALL_EMAIL", "1" },
        };

        /// <summary>
        /// The fax receiver's HTTP (another product): faxsendstart "sends" the fax waiting in the
        /// fax-sender folder when accept is set, as the fax sender would.
        /// </summary>
        static HttpListener FaxReceiver(WatchdogRun run, bool accept, List<string> requests)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + run.FaxReceiverPort + "/");
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        lock (requests) requests.Add(context.Request.Url.Query);
                        if (accept)
                        {
                            string send = Path.Combine(run.Root, "faxsender/send"), success = Path.Combine(run.Root, "faxsender/success");
                            string received = Path.Combine(run.Root, "F2M/test");
                            Directory.CreateDirectory(success);
                            Directory.CreateDirectory(received);
                            foreach (var file in Directory.GetFiles(send))
                            {
                                File.Copy(file, Path.Combine(received, Path.GetFileName(file)));
                                File.Move(file, Path.Combine(success, Path.GetFileName(file)));
                            }
                        }
                        byte[] body = Encoding.UTF8.GetBytes("<rsp stat=\"" + (accept ? "ok" : "fail") + "\"/>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (System.ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        string ResultLog(WatchdogRun run)
        {
            string log = Path.Combine(run.WebAdminData, "testSendFaxResult.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void AcceptedTestFaxIsCheckedAndMailedAsSucceeded()
        {
            var requests = new List<string>();
            using (var run = new WatchdogRun(Quick))
            {
                var receiver = FaxReceiver(run, true, requests);
                try
                {
                    WatchdogRun.WaitFor(() => run.Smtp.Messages.Count > 0 && ResultLog(run).Contains(" OK"), 60);

                    Assert.Equal("?method=faxsendstart", requests.First());
                    Assert.Contains("Subject: Fax Watchdog Service: Succeeded to test the fax.", run.Smtp.Messages[0]);
                    Assert.Empty(Directory.GetFiles(Path.Combine(run.Root, "faxsender/success")));
                }
                finally
                {
                    receiver.Stop();
                }
            }
        }

        [Fact]
        public void RefusedTestFaxRaisesAlarmAndMailsFailure()
        {
            var requests = new List<string>();
            using (var run = new WatchdogRun(Quick))
            {
                var receiver = FaxReceiver(run, false, requests);
                try
                {
                    WatchdogRun.WaitFor(() => run.Smtp.Messages.Count > 0 && ResultLog(run).Contains("FAX_SERVICE_DOWN"), 60);

                    Assert.Contains("Subject: Fax Watchdog Service: Fax test send is failed.", run.Smtp.Messages[0]);
                    string alarm = Path.Combine(run.Root, "bin/C:/F2MAdmin/faxreceiver.txt");
                    Assert.Contains("not responding", File.ReadAllText(alarm));
                    // The fax waits in the fax-sender folder for the retry.
                    Assert.True(File.Exists(Path.Combine(run.Root, "faxsender/send/testcall.tif")));
                }
                finally
                {
                    receiver.Stop();
                }
            }
        }
    }
}
