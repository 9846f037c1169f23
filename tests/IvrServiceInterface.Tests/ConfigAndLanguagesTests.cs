/*
 * Runs on the shared IvrHost and covers several request types. It reads and changes system
 * settings, which are plain strings, and global settings, which are typed value triples. It adds a
 * virtual language beside the installed ones. It lists OVOC alarms put into a static list. It also
 * covers the status and message the host returns for bad input and unknown routes.
 */
using System.Collections.Generic;
using System.Linq;
using Ivr.ServiceInterface;
using Ivr.ServiceModel.Operations;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class ConfigAndLanguagesTests
    {
        readonly IvrHost host;
        public ConfigAndLanguagesTests(IvrHost host) { this.host = host; }

        [Fact]
        public void SystemAndGlobalConfigValuesAreReadAndChanged()
        {
            // SystemConfig values travel as plain strings, so "5" is written and read back as
            // text.
            host.Ok("PUT", "configs/SystemConfig", new { Name = "numOfBackupsSave", Value = "5" });
            Assert.Equal("5", (string)host.Ok("GET", "configs/SystemConfig")["ConfigItems"].Single(i => (string)i["Name"] == "numOfBackupsSave")["Value"]);

            // IvrGlobalConfig values carry a ValueType tag naming which member holds the value;
            // here IntVal carries 6000.
            host.Ok("PUT", "configs/IvrGlobalConfig", new { Name = "InterToneTimeout", Value = new { ValueType = "IntVal", IntVal = 6000 } });
            var triple = host.Ok("GET", "configs/IvrGlobalConfig")["ConfigTriples"].Single(t => (string)t["Name"] == "InterToneTimeout");
            Assert.Equal(6000, (int)triple["Value"]["IntVal"]);
        }

        [Fact]
        public void VirtualLanguagesAreAddedBesideTheInstalledOnes()
        {
            // The installed languages sit one level deeper, under Languages.Languages.
            Assert.Contains("en-US", host.Ok("GET", "languages")["Languages"]["Languages"].Select(l => (string)l));
            var id = (long)host.Ok("POST", "virtualLanguages", new { VirtualLanguages = new[] { new { Name = "xx-Klingon", Description = "test" } } })["IdList"][0];
            Assert.Equal("xx-Klingon", (string)host.Ok("GET", "virtualLanguages/id/" + id)["VirtualLanguage"]["Name"]);
            // A virtual language may not reuse an installed language's name; the request is
            // refused with 400 before anything is stored.
            Assert.Equal(400, host.Call("POST", "virtualLanguages", new { VirtualLanguages = new[] { new { Name = "en-US" } } }).Status);
            host.Ok("DELETE", "virtualLanguages/" + id);
        }

        [Fact]
        public void OvocActiveAlarmsAreListed()
        {
            // ActiveAlarms is static, so the route returns whatever was assigned last; the test
            // replaces the list rather than adding to it.
            OvocService.ActiveAlarms = new List<ActiveAlarm> { new ActiveAlarm { Name = "SipInterfaceDown", Text = "lan is down" } };
            Assert.Equal("lan is down", (string)host.Ok("GET", "ovoc/activeAlarms")["Alarms"][0]["Text"]);
        }

        [Fact]
        public void ABadRequestGetsTheValidatorMessageAndAnUnknownRouteA404()
        {
            var changes = Ivr.DbServices.AppHost.ChangeDbCount;
            // The SipUri lacks the "sip:" prefix, so validation stops the request: 400, the
            // validator's text in ResponseStatus.Message, and ChangeDbCount unchanged.
            var bad = host.Call("POST", "agents", new { Agents = new[] { new { SipUri = "alice@example.test", AgentData = new { } } } });
            Assert.Equal(400, bad.Status);
            Assert.Equal(changes, Ivr.DbServices.AppHost.ChangeDbCount);
            Assert.Equal("Sip Uri should start with 'sip:'", (string)bad.Body["ResponseStatus"]["Message"]);

            // Truncated JSON is also a 400, but its detail appears in ResponseStatus.Errors rather
            // than being checked for a specific message.
            var malformed = host.Call("POST", "agents", "{\"Agents\": [{");
            Assert.Equal(400, malformed.Status);
            Assert.NotNull(malformed.Body["ResponseStatus"]["Errors"][0]["Message"]);

            var missing = host.Call("GET", "nosuchroute");
            Assert.Equal(404, missing.Status);
            Assert.Contains("method not found", missing.Text);
        }

        [Fact]
        public void AnUnknownIdOrNameIsA404()
        {
            // Each path is passed as the assertion message, so a failure names the route that did
            // not give 404.
            foreach (var path in new[] { "holidays/id/999999", "holidays/name/nosuch", "buisnessHours/id/999999", "buisnessHours/name/nosuch",
                                         "inboundSipTrunks2Ivrs/999999", "queues/id/999999", "queues/name/nosuch", "agentsOfGroup/999999", "groupsOfAgent/999999" })
                Assert.True(404 == host.Call("GET", path).Status, path);
        }
    }
}
