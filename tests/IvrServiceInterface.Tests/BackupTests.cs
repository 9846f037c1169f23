/*
 * Tests the IVR's backup handling through its REST interface, using the IvrHost shared by the
 * "ivr" test collection. One test backs up, lists, downloads and restores data, then restarts a
 * backup handler to apply the restore. The other test runs the private timer handler while the
 * static IsRestoreRunning flag is set and checks that the timer keeps running.
 */
using System.Linq;
using System.Threading;
using Ivr.DbServices;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class BackupTests
    {
        readonly IvrHost host;
        public BackupTests(IvrHost host) { this.host = host; }

        object Agent(string name) => new { Agents = new[] { new { SipUri = "sip:" + name + "@backup.test", DisplayName = name, AgentData = new { } } } };

        [Fact]
        public void ABackupIsListedDownloadedAndRestoredAtTheNextStart()
        {
            host.Ok("POST", "agents", Agent("before"));
            var key = (string)host.Ok("POST", "backups")["Key"];
            // Polls every 200 ms, up to 100 times, until the backup started above reports it has
            // finished.
            for (int i = 0; i < 100 && !(bool)host.Ok("GET", "backups/finished/" + key)["FinishedProcess"]; i++)
                Thread.Sleep(200);
            Assert.Contains(key, host.Ok("GET", "backups")["Backups"]["Backups"].Select(b => (string)b));
            var zip = host.Call("GET", "backups/download/" + key);
            Assert.Equal(200, zip.Status);
            // The download must be a ZIP archive, whose content starts with the "PK" signature.
            Assert.StartsWith("PK", zip.Text);

            host.Ok("POST", "agents", Agent("after"));
            host.Ok("POST", "restore/" + key);
            // Ivr restarts after a restore; the backup handler's start puts the restored data in place.
            new BackupHandler("IvrTests").Start();

            var recovery = host.Ok("GET", "recovery/isFinished");
            Assert.True((bool)recovery["IsFinished"] && (bool)recovery["Success"], recovery.ToString());
            var names = host.Ok("GET", "agents")["Agents"].Select(a => (string)a["DisplayName"]).ToList();
            Assert.Contains("before", names);
            Assert.DoesNotContain("after", names);
        }

        [Fact]
        public void AScheduledBackupThatFailsLeavesTheTimerRunning()
        {
            var handler = new BackupHandler("IvrTests");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var timer = (System.Timers.Timer)typeof(BackupHandler).GetField("_timer", flags).GetValue(handler);
            // A restore in progress makes the backup throw.
            BackupHandler.IsRestoreRunning = 1;
            try
            {
                // Invoking the private handler by reflection wraps the exception the backup throws
                // in a TargetInvocationException. The timer must stay enabled after the failed
                // run.
                Assert.Throws<System.Reflection.TargetInvocationException>(() => typeof(BackupHandler).GetMethod("_timer_Elapsed", flags).Invoke(handler, new object[] { timer, null }));
                Assert.True(timer.Enabled);
            }
            finally
            {
                // IsRestoreRunning is static, so it is reset here, and the handler stopped, even
                // if an assertion fails. Otherwise the shared state would carry into later tests.
                BackupHandler.IsRestoreRunning = 0;
                handler.Stop();
            }
        }
    }
}
