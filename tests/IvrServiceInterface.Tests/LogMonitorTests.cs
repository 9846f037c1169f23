/*
 * Registers a UDP log target on the REST host with a form-encoded POST, as a log monitor does. It
 * then waits for one datagram on a local socket and removes the target again.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class LogMonitorTests
    {
        readonly IvrHost host;
        public LogMonitorTests(IvrHost host) { this.host = host; }

        [Fact]
        public void ARegisteredLogMonitorReceivesLogLinesOverUdp()
        {
            // Port 0 lets the OS choose a free loopback port; the chosen port is then sent to the
            // host as the target.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                // Receive throws after 10 seconds instead of blocking forever if no log line
                // arrives.
                udp.Client.ReceiveTimeout = 10000;
                // The form IvrLogMonitor posts.
                host.Ok("POST", "ivrs/addUdpLogTarget/?format=json", "Port=" + port + "&Layout=CopyFromTarget:console&level=Debug", "application/x-www-form-urlencoded");

                var from = new IPEndPoint(IPAddress.Any, 0);
                // Any log line at Debug level contains " Debug '" in the copied console layout;
                // one received datagram is enough.
                Assert.Contains(" Debug '", Encoding.UTF8.GetString(udp.Receive(ref from)));

                host.Ok("POST", "ivrs/removeUdpLogTarget", new { Port = port });
            }
        }
    }
}
