/*
 * Runs against the shared IvrApp of the ivr collection, where the licence is refused but the REST
 * host, DB context and SIP platform are up. The tests call every status route, check that the
 * licence routes answer 400, and add a proxy trunk and a SIP interface. They then follow the
 * interface's trusted domains as the trunk's address changes. WaitFor polls a probe until it
 * returns a value, for changes that do not show at once.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ivr.Tests
{
    /// <summary>What follows the licence check in Application.Start: DB context, SIP platform and REST host.</summary>
    [Collection("ivr")]
    public class BehindLicenceTests
    {
        readonly IvrApp ivr;

        public BehindLicenceTests(IvrApp ivr)
        {
            this.ivr = ivr;
        }

        [Fact]
        public void TheRestHostServesTheStatusRoutesOfTheIvr()
        {
            foreach (var route in new[] { "status/agents", "status/calls", "status/sessionTotalCounters", "status/queueCounters",
                "status/queueDetails", "status/ivrEndpoints", "status/sipIf", "status/sipProxy", "status/history",
                "status/scriptErr", "status/liveref", "testCall" })
            {
                ivr.Ok("GET", route);
            }
            // The location profile of the Lync application endpoint holds no rules here.
            var rules = ivr.Call("GET", "normalizationRules");
            // normalizationRules answers 400 with this message here, which is why it is checked
            // apart from the routes above.
            Assert.Equal(400, rules.Status);
            Assert.Contains("NormalizationRules is null or empty", rules.Text);
        }

        [Fact]
        public void TheLicenceRoutesReportTheRefusal()
        {
            var info = ivr.Call("GET", "license");
            Assert.Equal(400, info.Status);
            Assert.Contains("error in GetLicenseInfo", info.Text);
            // A licence text holding only an empty element is refused as well.
            var set = ivr.Call("POST", "license", new { LicenseStr = "<License/>" });
            Assert.Equal(400, set.Status);
        }

        [Fact]
        public void ASipInterfaceStartsWithItsProxyTrunksAndFollowsTheirChanges()
        {
            var proxyId = (long)ivr.Ok("POST", "proxySipTrunks", new { ProxySipTrunks = new[] {
                new { Name = "proxy-a", ProxyAddress = "proxy-a.example.test", ProxyPort = 5060 } } })["IdList"][0];
            ivr.Ok("POST", "sipInterfaces", new { SipInterfaces = new[] {
                new { Name = "trunk", IsEnabled = true, ListeningPort = 5070, MediaEncryption = "Supported", PrimaryProxyId = proxyId } } });

            // Waits until status/sipIf lists the interface; Trunk returns null until then.
            var sipIf = WaitFor(() => Trunk());
            Assert.Contains("proxy-a.example.test", sipIf["TrustedDomains"].Values<string>());
            Assert.NotNull(ivr.Ok("GET", "status/sessionTotalCounters")["TotalCallSessionCounters"]["TotalInCallsReceived"]);

            ivr.Ok("PUT", "ProxySipTrunks", new { ProxySipTrunks = new[] {
                new { Id = proxyId, Name = "proxy-a", ProxyAddress = "proxy-b.example.test", ProxyPort = 5060 } } });
            // WaitFor accepts only reference results, so the bool is mapped to an empty string or
            // null.
            WaitFor(() => Trunk()["TrustedDomains"].Values<string>().Contains("proxy-b.example.test") ? "" : null);
            // The old address must be gone after the change, not just joined by the new one.
            Assert.DoesNotContain("proxy-a.example.test", Trunk()["TrustedDomains"].Values<string>());
        }

        JToken Trunk()
        {
            // FirstOrDefault gives null when no interface named trunk is listed yet, which WaitFor
            // treats as not reached.
            return ivr.Ok("GET", "status/sipIf")["SipInterfaces"].FirstOrDefault(i => (string)i["SipInterfaceName"] == "trunk");
        }

        static T WaitFor<T>(Func<T> probe) where T : class
        {
            // Makes up to 100 probes 100 ms apart, about 10 s in all, before throwing
            // TimeoutException.
            for (int i = 0; i < 100; i++)
            {
                var value = probe();
                if (value != null) return value;
                Thread.Sleep(100);
            }
            throw new TimeoutException("condition not reached");
        }
    }
}
