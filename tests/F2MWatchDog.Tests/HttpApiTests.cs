/*
 * Drives the watchdog's HTTP control API through a WatchdogRun child process. It covers status,
 * the SMTP check against both a listening sink and a closed port, running a batch script from the
 * run folder, and setting and then reading the log level.
 */
using System.IO;
using Xunit;

namespace F2MWatchDog.Tests
{
    public class HttpApiTests
    {
        [Fact]
        public void ControlApiAnswersStatusSmtpBatchAndLogLevel()
        {
            using (var run = new WatchdogRun())
            {
                Assert.Contains("<state>", run.Get("getStatus"));

                string listening = run.Get("isValidSmtp&host=127.0.0.1&port=" + run.Smtp.Port + "&timeout=5");
                Assert.Contains("<result>200</result>", listening);
                // A port just returned by FreePort has no listener, so the check reports -1
                // instead of 200.
                string closed = run.Get("isValidSmtp&host=127.0.0.1&port=" + WatchdogRun.FreePort() + "&timeout=5");
                Assert.Contains("<result>-1</result>", closed);

                string script = Path.Combine(run.RunFolder, "touch.sh");
                // The script writes done.txt into the run folder, and the check right after the
                // response expects the file to be there already. It uses /bin/sh and chmod.
                File.WriteAllText(script, "#!/bin/sh\necho done > \"" + run.RunFolder + "/done.txt\"\n");
                System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
                Assert.Contains("<rsp stat=\"ok\" />", run.Get("runBatch&fileName=touch.sh"));
                Assert.True(File.Exists(Path.Combine(run.RunFolder, "done.txt")));
                Assert.Contains("code=\"400\"", run.Get("runBatch&fileName=missing.sh"));

                Assert.Contains("stat=\"ok\"", run.Get("setLogLevel&logLevel=Debug"));
                Assert.Contains("<level>Debug</level>", run.Get("getLogLevel"));
            }
        }
    }
}
