/*
 * Returns a queue with its groups, each group carrying its priority and its agents' priorities.
 * The list starts empty.
 */
using Ivr.ServiceModel.Types;
using System.Collections.Generic;

namespace Ivr.DbServices
{
    public class QueueResponse
    {
        public Queue Queue { get; set; }
        public List<AgentsWithPrioriryOfGroupWIthPriority> AgentsOfGroupsList { get; set; }
        public QueueResponse()
        {
            AgentsOfGroupsList = new List<AgentsWithPrioriryOfGroupWIthPriority>( );
        }
    }
}
