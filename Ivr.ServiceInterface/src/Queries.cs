/*
 * Holds SQL text as public static strings. Two of them contain a {0} placeholder that must be
 * filled with an id before the text is run.
 */
namespace Ivr.ServiceInterface
{
    public class Queries
    {
        public Queries() { }

        /// <summary>
        /// Joins groups to one queue through Group2Queue. {0} is the queue id, and the rows come
        /// back sorted by the link's Priority, lowest first.
        /// </summary>
        public static string GroupsWithPrioritiesOfQueue =
                    @"
                    select TableGroup.Id as Id, TableGroup.Name as Name, TableGroup.Description as Description,
                           TableGroup.AlertTime as AlertTime,TableGroup.RoutingMethod as RoutingMethod,TableGroup.GroupData as GroupData ,Group2Queue.Priority as Priority
                    from TableGroup, Group2Queue
                    where Group2Queue.GroupId=TableGroup.Id and Group2Queue.QueueId={0}
                    ORDER BY Priority";

        /// <summary>
        /// Has the same shape for the agents of one group. {0} is the group id, and the rows are
        /// ordered by Agent2Group.Priority.
        /// </summary>
        public static string AgentsWithPrioritiesOfGroup =
                    @"
            select Agent.Id as Id, Agent.SipUri as SipUri, Agent.TelUri as TelUri, Agent.DisplayName as DisplayName,Agent.AgentData as AgentData,
                   Agent2Group.Priority as Priority
            from Agent, Agent2Group
            where Agent2Group.AgentId = Agent.Id and Agent2Group.GroupId = {0}
            ORDER BY Priority";

        /// <summary>
        /// Has no placeholder and returns only SipUri values that are neither NULL nor empty.
        /// </summary>
        public static string IvrSipUris =
            "select SipUri from TableIvr WHERE SipUri IS NOT NULL and SipUri <> ''";
    }
}
