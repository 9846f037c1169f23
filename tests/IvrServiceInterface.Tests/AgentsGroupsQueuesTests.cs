/*
 * Runs against the shared IvrHost fixture, so it talks to the same running REST host and database
 * as every other class in the "ivr" collection. It creates two agents, a group and a queue. It
 * links the agents to the group and the group to the queue by priority, then reads the links back.
 * Finally it deletes one agent and checks that the agent is gone from the group as well.
 */
using System.Linq;
using Xunit;

namespace IvrServiceInterface.Tests
{
    [Collection("ivr")]
    public class AgentsGroupsQueuesTests
    {
        /// <summary>
        /// One IvrHost instance is injected by xUnit and reused by all tests in the collection, so
        /// created rows persist between tests.
        /// </summary>
        readonly IvrHost host;
        public AgentsGroupsQueuesTests(IvrHost host) { this.host = host; }

        [Fact]
        public void AgentsGroupsAndQueuesAreLinkedWithPriorities()
        {
            // ChangeDbCount is compared before and after the batch POST; two agents in one request
            // raise it by exactly 1, not 2.
            var changes = Ivr.DbServices.AppHost.ChangeDbCount;
            var agentIds = host.Ok("POST", "agents", new { Agents = new[] {
                new { SipUri = "sip:alice@example.test", DisplayName = "Alice", AgentData = new { IgnorePresence = false } },
                new { SipUri = "sip:bob@example.test", DisplayName = "Bob", AgentData = new { IgnorePresence = false } } } })["IdList"].Select(t => (long)t).ToList();
            Assert.Equal(changes + 1, Ivr.DbServices.AppHost.ChangeDbCount);
            var groupId = (long)host.Ok("POST", "groups", new { Groups = new[] { new { Name = "support", AlertTime = 20, RoutingMethod = "serial", GroupData = new { } } } })["IdList"][0];
            var queueId = (long)host.Ok("POST", "queues", new { Queues = new[] { new { Name = "sales", QueueData = new { } } } })["IdList"][0];

            // Priorities are given inverted against creation order: the first agent gets 2, the
            // second gets 1.
            host.Ok("POST", "group2agents/" + groupId, new { AgentsIdsAndPriorities = new[] { new { AgentId = agentIds[0], Priority = 2 }, new { AgentId = agentIds[1], Priority = 1 } } });
            host.Ok("POST", "queue2groups/" + queueId, new { GroupsIdsAndPriorities = new[] { new { GroupId = groupId, Priority = 1 } } });

            // The reply is expected in ascending priority, so the priority-1 agent is listed first
            // even though it was created second.
            Assert.Equal(new[] { "Bob", "Alice" }, host.Ok("GET", "agentsOfGroup/" + groupId)["AgentsWithPriorities"].Select(a => (string)a["DisplayName"]));
            Assert.Equal("support", (string)host.Ok("GET", "groupsOfQueue/" + queueId)["GroupsPriorities"][0]["Name"]);
            // The URI is sent with its user part in capitals, so this passes only if the sipuri
            // lookup ignores case.
            Assert.Equal("Alice", (string)host.Ok("GET", "agents/sipuri/sip:ALICE@example.test")["Agent"]["DisplayName"]);

            // Deleting an agent must also drop its group membership: afterwards the id lookup is
            // 404 and the group lists only the remaining agent.
            host.Ok("DELETE", "agents/" + agentIds[0]);
            Assert.Equal(404, host.Call("GET", "agents/id/" + agentIds[0]).Status);
            Assert.Equal(new[] { "Bob" }, host.Ok("GET", "agentsOfGroup/" + groupId)["AgentsWithPriorities"].Select(a => (string)a["DisplayName"]));
        }
    }
}
