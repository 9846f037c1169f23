/*
 * Checks the log monitor's Logger against a local HttpListener and its UDP port: Run posts a
 * registration naming the UDP port, Clean posts its removal, and each line received by UDP is
 * logged again through NLog at the level it names. Ports are found free by binding port 0 and
 * releasing it. The second test swaps the global NLog configuration for a memory target to read
 * what was logged.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace IvrLogMonitor.Tests
{
    public class LoggerTests
    {
        static int FreeTcpPort()
        {
            // Binding port 0 lets the OS choose; the listener is stopped at once so the port is
            // free for the caller to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static int FreeUdpPort()
        {
            // The using disposes the UdpClient before the port is returned, so the port is unbound
            // again.
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)u.Client.LocalEndPoint).Port;
        }

        [Fact]
        public void RegistersOnStartAndRemovesItselfOnQuit()
        {
            int httpPort = FreeTcpPort(), udpPort = FreeUdpPort();
            // Carries each request's path and body from the listener task to the test thread,
            // which takes them with a 10 s timeout.
            var requests = new BlockingCollection<Tuple<string, string>>();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            listener.Start();
            // Serves requests until listener.Stop in finally, at which point GetContext throws and
            // the catch ends the task.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    // The body is read before the 200 reply is sent.
                    string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                    requests.Add(Tuple.Create(ctx.Request.Url.AbsolutePath, body));
                    ctx.Response.StatusCode = 200;
                    ctx.Response.Close();
                }
            });
            try
            {
                var logger = new Logger("http://127.0.0.1:" + httpPort + "/", udpPort);
                // Run blocks, so it is given its own thread through LongRunning.
                Task.Factory.StartNew(() => logger.Run(), TaskCreationOptions.LongRunning);

                Assert.True(requests.TryTake(out var add, 10000), "no registration request");
                Assert.Equal("/ivrs/addUdpLogTarget/", add.Item1);
                Assert.Contains("Port=" + udpPort, add.Item2);
                Assert.Contains("level=Debug", add.Item2);

                // Clean makes the Logger post its removal request.
                logger.Clean();

                Assert.True(requests.TryTake(out var remove, 10000), "no removal request");
                Assert.Equal("/ivrs/removeUdpLogTarget/", remove.Item1);
                // Equal rather than Contains: the removal body holds only the port.
                Assert.Equal("Port=" + udpPort, remove.Item2);
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ReceivedLinesAreLoggedAtTheirOwnLevel()
        {
            var memory = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRule(LogLevel.Trace, LogLevel.Fatal, memory);
            // Every level from Trace to Fatal goes to memory.Logs as "level|message", replacing
            // any global NLog configuration.
            LogManager.Configuration = config;

            // A line in the console layout that Ivr ships, which IvrLogMonitor asks for ("CopyFromTarget:console").
            var ivrLayout = new XmlLoggingConfiguration(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ivr.NLog.config")).FindTargetByName<ConsoleTarget>("console").Layout;
            // The rendered line carries Info in Ivr's own console layout, and the assert expects
            // it logged at Info.
            string ivrLine = ivrLayout.Render(LogEventInfo.Create(LogLevel.Info, "Ivr.CdrHandler", "cdr written"));
            int udpPort = FreeUdpPort();
            // No log server listens here: registration fails and is only logged.
            var logger = new Logger("http://127.0.0.1:" + FreeTcpPort() + "/", udpPort);
            Task.Factory.StartNew(() => logger.Run(), TaskCreationOptions.LongRunning);
            try
            {
                var listening = DateTime.UtcNow.AddSeconds(10);
                // Waits up to 10 s for the Logger to report it is listening, so datagrams are not
                // sent before its socket is bound; after the deadline it goes on regardless.
                while (!memory.Logs.Any(l => l.Contains("Listening for messages")) && DateTime.UtcNow < listening)
                    Thread.Sleep(50);
                using (var sender = new UdpClient())
                {
                    foreach (var line in new[] { "0012 Warn disk low", "0013 Error link down", "no level here", ivrLine })
                    {
                        byte[] bytes = Encoding.ASCII.GetBytes(line);
                        sender.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, udpPort));
                    }
                }
                var deadline = DateTime.UtcNow.AddSeconds(10);
                // Waits for all four lines or 10 s, so the asserts below report whichever line is
                // missing.
                while (memory.Logs.Count(l => l.Contains("disk low") || l.Contains("link down") || l.Contains("no level here") || l.Contains("cdr written")) < 4
                       && DateTime.UtcNow < deadline)
                    Thread.Sleep(50);

                Assert.Contains("Warn|0012 Warn disk low", memory.Logs);
                Assert.Contains("Error|0013 Error link down", memory.Logs);
                // A line with no level the Logger recognises is logged at Error with "Unknown
                // level " put in front.
                Assert.Contains("Error|Unknown level no level here", memory.Logs);
                Assert.Contains("Info|" + ivrLine, memory.Logs);
            }
            finally
            {
                // Clean runs even when an assertion fails.
                logger.Clean();
            }
        }
    }
}
