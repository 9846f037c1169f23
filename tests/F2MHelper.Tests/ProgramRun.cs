/*
 * Test harness that runs built programs as separate Mono processes, each with its own temp root,
 * next to an SMTP sink and an optional fake fax sender over HTTP. A subclass starts processes with
 * Start and waits on results with WaitFor. Dispose kills every started process, closes both
 * servers and deletes the root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace F2MHelper.Tests
{
    /// <summary>
    /// A program run as a user runs it: `mono X.exe ...` child processes with their folders under a
    /// temp root, and an SMTP receiver in the test. Disposing stops them and deletes the root.
    /// </summary>
    abstract class ProgramRun : IDisposable
    {
        /// <summary>
        /// Four folders above the test binary's folder.
        /// </summary>
        protected static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        readonly List<Process> processes = new List<Process>();
        public readonly string Root;
        public readonly SmtpSink Smtp = new SmtpSink();
        readonly HttpListener faxSender = new HttpListener();
        public readonly List<string> FaxSenderRequests = new List<string>();

        protected ProgramRun(string rootPrefix)
        {
            // The Guid in "N" form is 32 hex digits without hyphens, so each run gets a fresh
            // folder.
            Root = Path.Combine(Path.GetTempPath(), rootPrefix + Guid.NewGuid().ToString("N"));
        }

        public static int FreePort()
        {
            // Binding port 0 lets the system pick a free port. The listener is stopped before
            // return, so the caller can bind that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        protected void Start(string exe, string args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            };
            // Makes Mono ignore case and slash differences in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // Empty handlers with asynchronous reads keep both pipes drained, so a child that
            // writes a lot never blocks.
            process.OutputDataReceived += (o, e) => { };
            process.ErrorDataReceived += (o, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
        }

        /// <summary>
        /// The fax sender's HTTP (another product) on the port: each request's query is kept and
        /// send runs ("sends" the waiting faxes, as the fax sender does); it answers ok when send is true.
        /// </summary>
        public void StartFaxSender(int port, Func<bool> send)
        {
            faxSender.Prefixes.Add("http://127.0.0.1:" + port + "/");
            faxSender.Start();
            // A background thread, so it never keeps the test process alive. The loop ends when
            // Dispose closes the listener and GetContext throws one of the two caught exceptions.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = faxSender.GetContext();
                        // The list is locked because this loop runs on its own thread.
                        lock (FaxSenderRequests) FaxSenderRequests.Add(context.Request.Url.Query);
                        // For example, <rsp stat="ok"/> when send returns true.
                        byte[] body = Encoding.UTF8.GetBytes("<rsp stat=\"" + (send() ? "ok" : "fail") + "\"/>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            // The condition is checked first, so a true condition returns at once. After that it
            // polls every 250 ms, and with 5 seconds that is about 20 checks before the assert
            // fails.
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(250);
            }
        }

        public virtual void Dispose()
        {
            foreach (var process in processes)
            {
                // Kill throws InvalidOperationException for a process that has already exited.
                // Such a process is skipped, and each one gets up to 5 seconds to exit.
                try { process.Kill(); process.WaitForExit(5000); } catch (InvalidOperationException) { }
            }
            Smtp.Dispose();
            faxSender.Close();
            // An IOException leaves the root in place rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
