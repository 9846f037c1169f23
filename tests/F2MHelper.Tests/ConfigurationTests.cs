/*
 * Checks where configuration values come from: the web admin answer first, then app settings, then
 * defaults. A loopback HttpListener plays the web admin under /webadmin/ and answers one request
 * with RETRY_COUNT. An app setting supplies EMAIL_FROM, and RETRY_TIMEOUT is left to its default.
 * TestConfigurations runs the web load from Init, so Load reaches the listener. The global app
 * settings are set for the test and cleared in finally.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace F2MHelper.Tests
{
    public class ConfigurationTests
    {
        class TestAppSettings : ConfigAppSettingsBase
        {
            public TestAppSettings(int port)
            {
                // Init runs before the assignments, so the web admin address set below replaces
                // whatever Init put there.
                Init();
                web_admin_api_ip = "127.0.0.1";
                web_admin_api_port = port;
                web_admin_sub_name = "webadmin";
            }
        }

        class TestConfigurations : ConfigurationsBase
        {
            public bool Loaded;
            readonly ConfigAppSettingsBase app;
            public TestConfigurations(ConfigAppSettingsBase app) { this.app = app; }
            protected override void Init()
            {
                base.Init();
                Loaded = WebLoadConfig(app, FaxServices.FaxWatchdog);
            }
        }

        [Fact]
        public void SettingsComeFromWebAdminThenAppSettingsThenDefaults()
        {
            int port = ProgramRun.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/webadmin/");
            listener.Start();
            try
            {
                // Handles a single request and returns its query string, so answered.Result blocks
                // until the configuration load has called the listener.
                var answered = Task.Run(() =>
                {
                    var context = listener.GetContext();
                    byte[] body = Encoding.UTF8.GetBytes("<rsp stat=\"ok\"><RETRY_COUNT>3</RETRY_COUNT></rsp>");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                    return context.Request.Url.Query;
                });
                var app = new TestAppSettings(port);
                ConfigAppSettingsBase.Global = app;
                app.AddOrUpdate(ConfigOptionalNames.EMAIL_FROM, "watchdog@localhost");
                var config = new TestConfigurations(app);
                Assert.True(config.Load());
                Assert.True(config.Loaded);

                // Only the method name is sent, here the one for the FaxWatchdog service.
                Assert.Equal("?method=getWatchServiceConfig", answered.Result);
                Assert.Equal(3, config.GetInt(ConfigOptionalNames.RETRY_COUNT));
                Assert.Equal("watchdog@localhost", config.GetString(ConfigOptionalNames.EMAIL_FROM));
                // Neither the web answer nor the app settings hold RETRY_TIMEOUT, so 30 must be
                // its default.
                Assert.Equal(30, config.GetInt(ConfigOptionalNames.RETRY_TIMEOUT));
            }
            finally
            {
                listener.Stop();
                ConfigAppSettingsBase.Global = null;
            }
        }
    }
}
