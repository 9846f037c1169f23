/*
 * Defines the ServiceStack contracts for the many-to-many link between agents and groups, with a
 * priority on each link. Reads go through a group (all its agents with priorities, or just their
 * ids), through an agent (its groups, or their ids), or return the whole link table. The add,
 * update and delete writes all target /group2agents/{GroupId}, where POST, PUT and DELETE each
 * select a different DTO for that one group, while DeleteAllAgents2Groups removes links by id.
 * AgentIdAndPriority is the pair sent in add and update bodies, and AgentPriority is the richer
 * form returned for each agent of a group.
 */
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Carries an agent's identity and URIs alongside the priority of its membership in one group;
    /// GetAgentsOfGroupResponse returns a sequence of these.
    /// </summary>
    public class AgentPriority
    {
        public long Id { get; set; }

        /// <summary>Agent's SIP URI.</summary>
        public string SipUri { get; set; }

        /// <summary>Agent's TEL URI.</summary>
        public string TelUri { get; set; }

        /// <summary>Agent's DisplayName.</summary>
        public string DisplayName { get; set; }

        public AgentData AgentData { get; set; }

        //from agent2group table
        public int Priority { get; set; }

        /// <summary>
        /// Prefers the SIP URI and falls back to TelUri only when SipUri is null, so an empty
        /// SipUri is still returned; for example, SipUri null and TelUri "tel:+100" give
        /// "tel:+100".
        /// </summary>
        public string GetUri()
        {
            return SipUri ?? TelUri;
        }
    }

    public class GetAllAgent2GroupResponse : IHasResponseStatus
    {
        public List<Agent2Group> Agents2Groups { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public GetAllAgent2GroupResponse()
        {
            Agents2Groups = new List<Agent2Group>();
        }
    }

    public class GetIdsResponse : IHasResponseStatus
    {
        public List<long> Ids { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public GetIdsResponse()
        {
            Ids = new List<long>();
        }
    }

    public class GetAgentsOfGroupResponse : IHasResponseStatus
    {
        public TableGroup Group { get; set; }

        /// <summary>
        /// Typed as IEnumerable but set to an empty List, so it is not null after construction
        /// unless it is reassigned.
        /// </summary>
        public IEnumerable<AgentPriority> AgentsWithPriorities { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public GetAgentsOfGroupResponse()
        {
            AgentsWithPriorities = new List<AgentPriority>();
        }
    }

    public class GetGroupsOfAgentResponse : IHasResponseStatus
    {
        public Agent agent { get; set; }

        public List<TableGroup> groups { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public GetGroupsOfAgentResponse()
        {
            groups = new List<TableGroup>();
        }
    }


    // GetAll Agent2Group by group
    [Route("/agents2groups", "GET", Summary = "Get all agent2group table content.")]
    public class GetAllAgent2Group : IReturn<GetAllAgent2GroupResponse>
    {
    }

    // Get all agents of one group.
    [Route("/agentsOfGroup/{GroupId}", "GET", Summary = "Get all agents of secific group.")]
    public class GetAgentsOfGroup : IReturn<GetAgentsOfGroupResponse>
    {
        public long GroupId { get; set; }
    }

    // Get all group2Agents of one grouP
    [Route("/group2agents/{GroupId}", "GET", Summary = "Get all agents Ids of secific group.")]
    public class GetAllAgentsIdsOfGroup : IReturn<GetIdsResponse>
    {
        public long GroupId { get; set; }
    }

    // Add agents to a group
    [Route("/group2agents/{GroupId}", "POST", Summary = "Add agents with priorities to group")]
    public class AddAgentsToGroup : IReturnVoid
    {
        public long GroupId { get; set; }

        /// <summary>
        /// Each entry pairs an agent id with the priority to store on that agent's link to GroupId.
        /// </summary>
        public List<AgentIdAndPriority> AgentsIdsAndPriorities { get; set; }
    }

    // Update the agents of a group
    [Route("/group2agents/{GroupId}", "PUT", Summary = "Update group with agents and priorities")]
    public class UpdateGroupWithAgents : IReturnVoid
    {
        public long GroupId { get; set; }

        /// <summary>
        /// Same shape as AddAgentsToGroup; the PUT verb on the same path selects this DTO instead.
        /// </summary>
        public List<AgentIdAndPriority> AgentsIdsAndPriorities { get; set; }
    }

    // Delete agents from a group
    [Route("/group2agents/{GroupId}", "DELETE", Summary = "Delete agents from group")]
    public class DeleteAgentsFromGroup : IReturnVoid
    {
        public long GroupId { get; set; }
        /// <summary>
        /// Ids of the agents whose links to GroupId are to be removed.
        /// </summary>
        public List<long> AgentsIds { get; set; }
    }

    // Get all groups of one agent.
    [Route("/groupsOfAgent/{AgentId}", "GET", Summary = "Get all groups of secific agent.")]
    public class GetGroupsOfAgent : IReturn<GetGroupsOfAgentResponse>
    {
        public long AgentId { get; set; }
    }

    // Get all group Ids of one agent
    [Route("/agent2Groups/{AgentId}", "GET", Summary = "Get all groups Ids of secific agent.")]
    public class GetAllGroupsIdsOfAgent : IReturn<GetIdsResponse>
    {
        public long AgentId { get; set; }
    }

    // Delete multiple by id
    [Route("/agents2groups", "DELETE", Summary = "Delete multiple Agents2Groups by IdList")]
    public class DeleteAllAgents2Groups : IReturnVoid
    {
        /// <summary>
        /// Ids here are strings, unlike the long ids used by every other operation in this file.
        /// </summary>
        public List<string> IdList { get; set; }
    }


    /// <summary>
    /// Minimal pair used in the add and update request bodies; unlike AgentPriority it carries no
    /// URIs or names.
    /// </summary>
    public class AgentIdAndPriority
    {
        public long AgentId { get; set; }

        public int Priority { get; set; }
    }
}
