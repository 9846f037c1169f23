/*
 * Checks the watchdog's test-fax path end to end. Each test builds a WatchdogRun from the shared
 * Quick settings and starts a fake fax sender on the fax receiver's port. The test then polls
 * until an SMTP message has arrived and the result log holds the expected outcome.
 * StartFaxReceiver decides whether that sender accepts the faxsendstart request and, if it does,
 * moves each waiting fax the way a delivery would. ResultLog is read inside those polls, so it has
 * to tolerate the log not existing yet.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace F2MWatchDog.Tests
{
    public class TestCallTests
    {
        /// <summary>
        /// Settings shared by both tests: short values for the two timeout settings and the
        /// test-call email turned on, so a run reaches its result within the waits below. Tests
        /// copy this dictionary rather than adding to it, so the static instance stays the same for
        /// every test.
        /// </summary>
        static readonly Dictionary<string, string> Quick = new Dictionary<string, string>
        {
            { "TEST_SEND_TIMEOUT", "2" }, { "TEST_FAXSENDER_FOLDER_TIMEOUT", "1" }, { "WATCHDOG_SEND_TESTCALL_EMAIL", "1" },
        };

        /// <summary>The fax receiver's faxsendstart "sends" the fax waiting in the fax-sender folder when accept is set.</summary>
        static void StartFaxReceiver(WatchdogRun run, bool accept)
        {
            // The delegate finishes any file moves before it returns accept, so a fax is already
            // in place when the answer is given.
            run.StartFaxSender(run.FaxReceiverPort, () =>
            {
                if (accept)
                {
                    // A delivery is imitated by copying each waiting file into F2M/test as the
                    // received fax, then moving it to success. The copy must come first because
                    // the move removes the file from send.
                    string send = Path.Combine(run.Root, "faxsender/send"), success = Path.Combine(run.Root, "faxsender/success");
                    string received = Path.Combine(run.Root, "F2M/test");
                    Directory.CreateDirectory(success);
                    Directory.CreateDirectory(received);
                    // An empty send folder copies nothing, but accept is still returned.
                    foreach (var file in Directory.GetFiles(send))
                    {
                        File.Copy(file, Path.Combine(received, Path.GetFileName(file)));
                        File.Move(file, Path.Combine(success, Path.GetFileName(file)));
                    }
                }
                return accept;
            });
        }

        /// <summary>
        /// Returns "" until the watchdog has written the log, so the Contains checks in the waits
        /// evaluate to false instead of throwing.
        /// </summary>
        string ResultLog(WatchdogRun run)
        {
            string log = Path.Combine(run.WebAdminData, "testSendFaxResult.log");
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void AcceptedTestFaxIsCheckedAndMailedAsSucceeded()
        {
            // The two numbers are added to a copy of Quick and later looked for in the test fax's
            // XML.
            var settings = new Dictionary<string, string>(Quick) { { "TEST_FAXSENDER_FROM", "5550100" }, { "TEST_FAXSENDER_TO", "5550199" } };
            using (var run = new WatchdogRun(settings))
            {
                StartFaxReceiver(run, true);
                // Both conditions are required, because the mail and the " OK" line in the log are
                // written separately and either can come first.
                WatchdogRun.WaitFor(() => run.Smtp.Messages.Count > 0 && ResultLog(run).Contains(" OK"), 60);

                Assert.Equal("?method=faxsendstart", run.FaxSenderRequests.First());
                // The test fax's XML, written at the start, is dialed to the recipient from the sender.
                string xml = File.ReadAllText(Path.Combine(run.Root, "bin/test_fax.xml"));
                Assert.Contains("<callednum>5550199</callednum>", xml);
                Assert.Contains("<callingnum>5550100</callingnum>", xml);
                Assert.Contains("Subject: Fax Watchdog Service: Succeeded to test the fax.", run.Smtp.Messages[0]);
                // StartFaxReceiver moved the test fax into success, so this folder being empty
                // shows the watchdog has taken the fax out of it after checking.
                Assert.Empty(Directory.GetFiles(Path.Combine(run.Root, "faxsender/success")));
            }
        }

        [Fact]
        public void RefusedTestFaxRaisesAlarmAndMailsFailure()
        {
            using (var run = new WatchdogRun(Quick))
            {
                StartFaxReceiver(run, false);
                // A refused send must both log FAX_SERVICE_DOWN and send a mail before the
                // assertions run.
                WatchdogRun.WaitFor(() => run.Smtp.Messages.Count > 0 && ResultLog(run).Contains("FAX_SERVICE_DOWN"), 60);

                Assert.Contains("Subject: Fax Watchdog Service: Fax test send is failed.", run.Smtp.Messages[0]);
                // The alarm file's path is given under the run's bin folder, and the alarm must
                // say the receiver is not responding.
                string alarm = Path.Combine(run.Root, "bin/C:/F2MAdmin/faxreceiver.txt");
                Assert.Contains("not responding", File.ReadAllText(alarm));
                // The fax waits in the fax-sender folder for the retry.
                Assert.True(File.Exists(Path.Combine(run.Root, "faxsender/send/testcall.tif")));
            }
        }
    }
}
