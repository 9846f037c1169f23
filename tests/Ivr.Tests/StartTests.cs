/*
 * Runs the built Ivr.exe under mono as a child process with given switches and checks its exit
 * code and output; each Fact starts its own process, and Run tries a hung run once more.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ivr.Tests
{
    /// <summary>The program's switches, run as a user runs them: mono Ivr.exe ...</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Mono's Environment.Exit now and then deadlocks with its timer thread (about one run in a hundred
        /// under load, the thread dump shows the main thread in Exit): a run that hangs is tried once more.
        /// </summary>
        static (int ExitCode, string Output) Run(string args, bool retryIfHung = true)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ivr.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            // MONO_IOMAP=all asks mono to tolerate differences of case and path separators in file
            // paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // Both streams are read asynchronously before waiting for exit, so a child that
                // fills one pipe's buffer is not left blocked until the timeout.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    // The retry passes retryIfHung as false, so a second hang fails this assertion
                    // instead of recursing again.
                    Assert.True(retryIfHung, "Ivr.exe " + args + " did not stop");
                    return Run(args, false);
                }
                // The output is all of stdout followed by all of stderr, not interleaved as
                // written.
                return (process.ExitCode, stdout.Result + stderr.Result);
            }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            var (exitCode, output) = Run("-h");
            Assert.Equal(0, exitCode);
            Assert.Contains("Usage: Ivr.exe [-c|--console] [-i|--install] [-u|--uninstall]", output);
        }

        [Fact]
        public void AnUnknownSwitchExitsWithMinusTwo()
        {
            var (exitCode, output) = Run("--bogus");
            // Only the low byte is compared because an exit status keeps 8 bits: -2 & 0xFF is 254.
            Assert.Equal(-2 & 0xFF, exitCode & 0xFF);
            Assert.Contains("Invalid argument '--bogus'", output);
        }

        [Fact]
        public void PrintConfigMetadataListsActionsConfigValuesAndSessionVariables()
        {
            var (exitCode, output) = Run("--printConfigMetadata");
            Assert.Equal(0, exitCode);
            var actions = output.IndexOf("IVR Actions");
            var values = output.IndexOf("IVR Config Values");
            var session = output.IndexOf("Session Variables");
            // The three headings must all be present and appear in this order; the whole output is
            // the failure message.
            Assert.True(actions >= 0 && actions < values && values < session, output);
            Assert.Contains("Description: Answer incoming call", output.Substring(actions, values - actions));
        }

        [Fact]
        public void ConsoleModeStopsAtTheLicenceRefusal()
        {
            var (exitCode, output) = Run("-c");
            Assert.NotEqual(0, exitCode);
            Assert.Contains("No licence key found", output);
            Assert.Contains("Fatal Application License error", output);
            Assert.DoesNotContain("Started REST Services", output);
        }
    }
}
