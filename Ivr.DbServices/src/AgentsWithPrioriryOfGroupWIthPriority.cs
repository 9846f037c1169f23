/*
 * Holds one group and its priority together with that group's agents and their priorities.
 */
using Ivr.ServiceModel.Operations;
using System.Collections.Generic;

namespace Ivr.DbServices
{
    public class AgentsWithPrioriryOfGroupWIthPriority
    {
        public GroupAndPriority GroupPriority { get; set; }
        public List<AgentPriority> AgentsAndPriorities { get; set; }
        public AgentsWithPrioriryOfGroupWIthPriority()
        {
            // Starts as an empty list, so agents can be added without a null check.
            AgentsAndPriorities = new List<AgentPriority>();
        }
    }
}
