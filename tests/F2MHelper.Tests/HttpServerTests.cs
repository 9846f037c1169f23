/*
 * Checks HttpServerBase over loopback: the server is created under the path /test/ and queried
 * with ?method=NAME through Loopback.Get. One server returns an empty response, which must become
 * HTTP 500. The other uses the built-in log level and system info methods, which must report bad
 * input and unknown methods as a code attribute in a successful body, since Loopback.Get throws on
 * an error status.
 */
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace F2MHelper.Tests
{
    public class HttpServerTests
    {
        class TestHttpServer : HttpServerBase
        {
            public TestHttpServer(int port) { Create("test", "127.0.0.1", port); }
        }

        class SilentHttpServer : HttpServerBase
        {
            public SilentHttpServer(int port) { Create("test", "127.0.0.1", port); }
            /// <summary>
            /// The server is expected to turn an empty answer into 500 Internal Server Error.
            /// </summary>
            protected override string GetResponse(System.Net.HttpListenerRequest request) { return string.Empty; }
        }

        [Fact]
        public void AnswersServerErrorWhenAHandlerGivesNoResponse()
        {
            int port = ProgramRun.FreePort();
            var http = new SilentHttpServer(port);
            http.Start();
            try
            {
                var ex = Assert.Throws<System.Net.WebException>(() => Loopback.Get("http://127.0.0.1:" + port + "/test/?method=getStatus"));
                Assert.Equal(System.Net.HttpStatusCode.InternalServerError, Assert.IsType<System.Net.HttpWebResponse>(ex.Response).StatusCode);
            }
            finally
            {
                http.Stop();
            }
        }

        [Fact]
        public void AnswersLogLevelAndSystemInfoMethods()
        {
            // The rule of the log file target (log_file_target, "file" by default) holds the level.
            var config = new LoggingConfiguration();
            var target = new MemoryTarget { Name = "file", Layout = "${level}|${message}" };
            // A rule from Info to Fatal on the "file" target makes getLogLevel report Info at the
            // start.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, target);
            LogManager.Configuration = config;
            var existing = LogManager.GetLogger("HttpServerTests.Existing");
            int port = ProgramRun.FreePort();
            var http = new TestHttpServer(port);
            http.Start();
            string url = "http://127.0.0.1:" + port + "/test/?method=";
            try
            {
                Assert.Contains("<level>Info</level>", Loopback.Get(url + "getLogLevel"));
                Assert.Contains("stat=\"ok\"", Loopback.Get(url + "setLogLevel&logLevel=Debug"));
                Assert.Contains("<level>Debug</level>", Loopback.Get(url + "getLogLevel"));
                // This logger was created before setLogLevel, so these lines show the change also
                // applies to loggers that already exist.
                existing.Debug("at the new level");
                existing.Trace("below the new level");
                Assert.Contains("Debug|at the new level", target.Logs);
                Assert.DoesNotContain("Trace|below the new level", target.Logs);
                Assert.Contains("code=\"400\"", Loopback.Get(url + "setLogLevel&logLevel=Loud"));
                Assert.Contains("<machineName>", Loopback.Get(url + "getSystemInfo"));
                Assert.Contains("code=\"405\"", Loopback.Get(url + "noSuchMethod"));
            }
            finally
            {
                http.Stop();
                // LogManager is global; clearing its configuration stops this test's memory target
                // from catching other tests' logs.
                LogManager.Configuration = null;
            }
        }
    }
}
