/*
 * Checks the ACD overflow rule: a queue that holds at most one call, and whose agent is away, is
 * expected to forward its oldest call to a second queue once another call arrives. The test builds
 * both queues through the REST API, adds a workflow and a two-node IVR on the helpdesk URI, then
 * places two calls and watches which one reaches the overflow queue's agent.
 */
using System.Collections.Concurrent;
using System.Linq;
using Microsoft.Rtc.Collaboration.Presence;
using Xunit;

namespace Ivr.Tests
{
    /// <summary>Queue rules of the ACD.</summary>
    public partial class CallTests
    {
        [Fact]
        public void AFullQueueForwardsItsOldestCallToTheOverflowQueue()
        {
            var uri = ivr.CallsUri("helpdesk");
            // Creates one agent; a serial group with alert time 10 that holds that agent at
            // priority 1; and a queue with the given data, linked to that group at priority 1.
            // Returns the queue id. Each POST's first IdList entry is the id of the record it
            // created.
            long Queue(string name, string agentUri, bool ignorePresence, object data)
            {
                var agentId = (long)ivr.Ok("POST", "agents", new { Agents = new[] {
                    new { SipUri = agentUri, DisplayName = agentUri, AgentData = new { IgnorePresence = ignorePresence } } } })["IdList"][0];
                var groupId = (long)ivr.Ok("POST", "groups", new { Groups = new[] { new { Name = name + "-group", AlertTime = 10, RoutingMethod = "serial", GroupData = new { } } } })["IdList"][0];
                ivr.Ok("POST", "group2agents/" + groupId, new { AgentsIdsAndPriorities = new[] { new { AgentId = agentId, Priority = 1 } } });
                var id = (long)ivr.Ok("POST", "queues", new { Queues = new[] { new { Name = name, QueueData = data } } })["IdList"][0];
                ivr.Ok("POST", "queue2groups/" + id, new { GroupsIdsAndPriorities = new[] { new { GroupId = groupId, Priority = 1 } } });
                return id;
            }
            // The overflow agent ignores presence, so it can be offered calls whatever it
            // publishes.
            var overflowQueue = Queue("helpdesk-overflow", "sip:quinn@agents.test", true, new { });
            var queue = Queue("helpdesk", "sip:pete@agents.test", false, new {
                IsEnabledOverFlow = true, MaxNumOfCalls = 1, ForwardCall = "OldCall", OverFlowAction = "OtherQueue", OverflowQueueId = overflowQueue });
            ivr.Ok("POST", "workflows", new { WorkFlows = new[] { new { Name = "helpdesk-wf", WorkFlowData = new {
                QueueId = queue, Language = "en-US",
                WelcomePrompt = new { IsEnabled = false }, HolidaysPrompt = new { IsEnabled = false }, BuisnessHoursPrompt = new { IsEnabled = false } } } } });
            ivr.AddIvr("helpdesk", new[]
            {
                Node("answer", "Accept", new { NextId = Str("queue") }),
                Node("queue", "Rgs", new { RgsWorkflowDbName = Str("helpdesk-wf") }),
            }, uri);

            var heard = new ConcurrentQueue<string>();
            using (var pete = new Caller("sip:pete@agents.test"))
            using (var quinn = Agent("sip:quinn@agents.test", heard))
            using (var first = new Caller("sip:rita@far.test"))
            using (var second = new Caller("sip:sam@far.test"))
            {
                // The queue's own agent is away, so the first call waits and fills the queue.
                Publish(pete, PresenceAvailability.Away);
                first.Call(uri);
                // Waiting until rita's call is queued before sam calls fixes which call is the
                // oldest.
                first.WaitForEvent("AcdAddToQueue", "QueueName=helpdesk");
                second.Call(uri);
                Caller.WaitFor(() => heard.Contains("call from sip:rita@far.test"), "oldest call at the overflow queue's agent");
                // Only rita's call may have reached quinn; sam's must not.
                Assert.DoesNotContain("call from sip:sam@far.test", heard);
            }
        }
    }
}
