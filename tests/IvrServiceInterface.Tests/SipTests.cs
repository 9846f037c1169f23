/*
 * Watches the database's SIP-trunk change event while creating a proxy trunk and a SIP interface
 * that uses it. It checks the event payloads and that the trunk cannot be deleted while
 * referenced. It also finds an IVR by its user endpoint's SIP URI and, once the IVR is enabled, by
 * an inbound trunk number.
 */
using System.Collections.Generic;
using System.Linq;
using Ivr.DbServices;
using Ivr.ServiceInterface;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class SipTests
    {
        readonly IvrHost host;
        public SipTests(IvrHost host) { this.host = host; }

        [Fact]
        public void SipInterfacesOnAProxyTrunkRaiseChangeEventsAndKeepTheTrunk()
        {
            // Events are recorded in the order they are raised, so indexes match the order of the
            // requests below.
            var events = new List<SipTrunkDbChangeEventArgs>();
            System.EventHandler<SipTrunkDbChangeEventArgs> onChange = (s, e) => events.Add(e);
            // The handler is removed in finally because the DbContext is shared by all tests in
            // the collection.
            host.DbContext.SipTrunkDbChanged += onChange;
            try
            {
                var trunkId = (long)host.Ok("POST", "proxySipTrunks", new { ProxySipTrunks = new[] { new { Name = "pbx", ProxyAddress = "127.0.0.1", ProxyPort = 5060, CheckUri = "sip:check@127.0.0.1" } } })["IdList"][0];
                var ifId = (long)host.Ok("POST", "sipInterfaces", new { SipInterfaces = new[] { new { Name = "lan", ListeningIpAddressA = "127.0.0.1", ListeningPort = 5070, PrimaryProxyId = trunkId } } })["IdList"][0];

                // Each POST raises one Post event: the first for the trunk, the second for the
                // interface.
                Assert.Equal(new[] { EChangeType.Post, EChangeType.Post }, events.Select(e => e.SipTrunkChangeType).ToArray());
                Assert.Equal("lan", events[1].SipInterfaces.DataObjects.Single().SipInterface.Name);
                // The trunk is still referenced by the interface, so its delete is refused with
                // 400 naming the SipInterface table.
                var refused = host.Call("DELETE", "proxySipTrunks/" + trunkId);
                Assert.Equal(400, refused.Status);
                Assert.Contains("used in table SipInterface", refused.Text);

                host.Ok("DELETE", "sipInterfaces/" + ifId);
                // The delete event reports the removed interface id in DeletetedIds; once that
                // reference is gone, the trunk delete succeeds.
                Assert.Equal(new List<long> { ifId }, events.Last().SipInterfaces.DeletetedIds);
                host.Ok("DELETE", "proxySipTrunks/" + trunkId);
            }
            finally
            {
                host.DbContext.SipTrunkDbChanged -= onChange;
            }
        }

        [Fact]
        public void AnIvrIsFoundByItsUserEndpointAndByAnInboundTrunkNumber()
        {
            var endpointId = (long)host.Ok("POST", "IvrUserEndpoints", new { IvrUserEndpoints = new[] { new { SipUri = "sip:ivr@example.test" } } })["IdList"][0];
            var ivrId = (long)host.Ok("POST", "ivrs/modify", new { Ivr = new { Name = "reception", IvrUserEndpointId = endpointId } })["Id"];
            // The lookup URI differs in case from the stored one, so the match must ignore case.
            Assert.Equal("reception", (string)host.Ok("GET", "ivrs/sipUri/sip:IVR@example.test")["Ivr"]["Name"]);

            var mappingId = (long)host.Ok("POST", "inboundSipTrunks2Ivrs", new { InboundSipTrunk2IvrList = new[] { new { Uri = "+15551234", IvrId = ivrId } } })["IdList"][0];
            var mapping = host.Ok("GET", "inboundSipTrunks2Ivrs/" + mappingId);
            // The number was stored without a scheme and comes back with a "tel:" prefix.
            Assert.Equal("tel:+15551234", (string)mapping.SelectToken("$..Uri"));
            // GetIvrSipTrunk returns null while the IVR is disabled; after isEnable the same
            // number resolves to it.
            Assert.Null(host.DbContext.GetIvrSipTrunk(new[] { "tel:+15551234" }));
            host.Ok("PUT", "ivrs/isEnable", new { Name = "reception", IsEnabled = true });
            Assert.Equal("reception", host.DbContext.GetIvrSipTrunk(new[] { "tel:+15551234" }).Name);
        }
    }
}
