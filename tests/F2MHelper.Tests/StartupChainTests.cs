/*
 * Checks the startup chain of AServiceBase. A subclass records each load step in the order the
 * base class calls it, and its Load hands a loopback HTTP server to DllHelper and starts it. The
 * test then asserts that order and checks that the server answers a status request on its free
 * port.
 */
using System.Collections.Generic;
using Xunit;

namespace F2MHelper.Tests
{
    public class StartupChainTests
    {
        class TestHttpServer : HttpServerBase
        {
            /// <summary>
            /// Registers the server under the path name "test" on loopback, which is why the status
            /// request below goes to /test/.
            /// </summary>
            public TestHttpServer(int port) { Create("test", "127.0.0.1", port); }
        }

        /// <summary>A service as F2MWatchDog/FaxToEmail/M2FHM build one: it reports each load step it runs.</summary>
        class ChainService : AServiceBase
        {
            /// <summary>
            /// Each override adds its name before calling base, so the list shows the order in
            /// which the base class runs the steps, ending with Load.
            /// </summary>
            public readonly List<string> Steps = new List<string>();
            readonly HttpServerBase http;

            public ChainService(HttpServerBase http)
            {
                this.http = http;
                Init();
                _debug_state = true;
            }

            public override void StartLoadHttp(bool r) { Steps.Add("HTTP"); base.StartLoadHttp(r); }
            public override void StartLoadConfig(bool r) { Steps.Add("CONFIG"); base.StartLoadConfig(r); }
            public override void StartLoadSmtp(bool r) { Steps.Add("SMTP"); base.StartLoadSmtp(r); }
            public override void StartLoadConverter(bool r) { Steps.Add("CONVERTER"); base.StartLoadConverter(r); }
            public override void StartLoadFinished(bool r) { Steps.Add("FINISHED"); base.StartLoadFinished(r); }

            public override void Load()
            {
                Steps.Add("Load");
                // Hands the server from the constructor to DllHelper before Start. The status
                // assertion in the test relies on this server being the one that gets started.
                DllHelper.SetGlobals(SocketDataBase.Global, http);
                DllHelper.Start();
            }
        }

        [Fact]
        public void StartRunsTheStepsInOrderAndStartsTheHttpServer()
        {
            int port = ProgramRun.FreePort();
            var http = new TestHttpServer(port);
            var service = new ChainService(http);
            try
            {
                service.Start();

                Assert.Equal(new[] { "HTTP", "CONFIG", "SMTP", "CONVERTER", "FINISHED", "Load" }, service.Steps);
                Assert.Contains("<rsp stat=\"ok\">", Loopback.Get("http://127.0.0.1:" + port + "/test/?method=getStatus"));
            }
            finally
            {
                // Stops the server even when an assertion fails, so the port is released.
                http.Stop();
            }
        }
    }
}
