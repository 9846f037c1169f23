/*
 * Declares ServiceStack DTOs for the link between groups and queues, where each link carries an
 * integer priority. Reads can list the whole Group2Queue table, the queues of one group, the
 * groups of one queue together with their priorities, or only the ids on either side through
 * GetIdsResponse. The writes on /queue2groups/{QueueId} differ only by verb: POST adds groups, PUT
 * updates the queue and DELETE removes groups. Each takes the queue from the path and the groups
 * from the rest of the request. A separate DELETE on /groups2queues removes links by id.
 */
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Operations
{
    //----------------------------------------------
	// Response classes
	//----------------------------------------------
	public class GetAllGroup2QueueResponse : IHasResponseStatus 
	{
        public ResponseStatus ResponseStatus { get; set; }
        public List<Group2Queue> Groups2Queues { get; set; }

        public GetAllGroup2QueueResponse()
        {
            this.Groups2Queues = new List<Group2Queue>();
        }
	}

    public class GetQueuesOfGroupResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// Returns the group itself alongside its queues, so one request yields both.
        /// </summary>
        public TableGroup Group { get; set; }
        public List<Queue> Queues { get; set; }

        public GetQueuesOfGroupResponse()
        {
            this.Queues = new List<Queue>();
        }
    }

    public class GetGroupsOfQueueResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public Queue Queue { get; set; }
        /// <summary>
        /// Starts empty in the constructor, so a queue with no linked groups answers with an empty
        /// list rather than null.
        /// </summary>
        public List<GroupAndPriority> GroupsPriorities { get; set; }

        public GetGroupsOfQueueResponse()
        {
            this.GroupsPriorities = new List<GroupAndPriority>();
        }
    }

    /// <summary>
    /// Flattens a group's own fields and the priority of its link into one object, so
    /// GetGroupsOfQueueResponse needs no separate priority list.
    /// </summary>
    public class GroupAndPriority
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int AlertTime { get; set; }
        public RoutingMethod RoutingMethod { get; set; }
        public GroupData GroupData { get; set; }

        //For Group2Queue
        public int Priority { get; set; }
    }
	
    //----------------------------------------------
	// Request classes
	//----------------------------------------------
    [Route("/groupsOfQueue/{QueueId}", "GET", Summary = "Get all groups of specific queue.")]
    public class GetGroupsOfQueue : IReturn<GetGroupsOfQueueResponse>
    {
        public long QueueId { get; set; }
    }

    [Route("/queuesOfGroup/{GroupId}", "GET", Summary = "Get all queues of specific group.")]
    public class GetQueuesOfGroup : IReturn<GetQueuesOfGroupResponse>
    {
        public long GroupId { get; set; }
    }

    [Route("/groups2queues", "GET", Summary = "Get all group2queue table content.")]
    public class GetAllGroup2Queue : IReturn<GetAllGroup2QueueResponse>
    {
    }

    /// <summary>
    /// Shares its path with AddGroupsToQueue, UpdateQueue and DeleteGroupsFromQueue; ServiceStack
    /// picks the class by HTTP verb, which is GET here.
    /// </summary>
    [Route("/queue2groups/{QueueId}", "GET", Summary = "Get all groups Ids of secific queue.")]
    public class GetAllGroupsIdsOfQueue : IReturn<GetIdsResponse>
    {
        public long QueueId { get; set; }
    }

    [Route("/queue2groups/{QueueId}", "POST", Summary = "Add groups with priorities to queue")]
    public class AddGroupsToQueue : IReturnVoid
    {
        public long QueueId { get; set; }
        /// <summary>
        /// Each entry pairs a group id with the priority of its link to QueueId.
        /// </summary>
        public List<GroupIdAndPriority> GroupsIdsAndPriorities { get; set; }
    }

    [Route("/queue2groups/{QueueId}", "PUT", Summary = "Update queue with groups and priorities")]
    public class UpdateQueue : IReturnVoid
    {
        public long QueueId { get; set; }
        /// <summary>
        /// Same payload shape as AddGroupsToQueue; only the PUT verb tells this request apart.
        /// </summary>
        public List<GroupIdAndPriority> GroupsIdsAndPriorities { get; set; }
    }

    [Route("/queue2groups/{QueueId}", "DELETE", Summary = "Delete groups from queue")]
    public class DeleteGroupsFromQueue : IReturnVoid
    {
        public long QueueId { get; set; }
        /// <summary>
        /// Only group ids are sent, with no priorities, to name the links to remove from QueueId.
        /// </summary>
        public List<long> GroupsIds { get; set; }
    }

    /// <summary>
    /// Uses the singular /group2queues prefix, distinct from the /groups2queues path used by
    /// GetAllGroup2Queue and DeleteAllGroups2Queues.
    /// </summary>
    [Route("/group2queues/{GroupId}", "GET", Summary = "Get all queues Ids of secific group.")]
    public class GetAllQueuesIdsOfGroup : IReturn<GetIdsResponse>
    {
        public long GroupId { get; set; }
    }

    [Route("/groups2queues", "DELETE", Summary = "Delete multiple Groups2Queues by IdList")]
    public class DeleteAllGroups2Queues : IReturnVoid
    {
        /// <summary>
        /// Unlike the other delete requests in these files, the ids here are strings rather than
        /// longs.
        /// </summary>
        public List<string> IdList { get; set; }
    }

    /// <summary>
    /// Request-side counterpart of GroupAndPriority, carrying only the group id and the priority of
    /// its link.
    /// </summary>
    public class GroupIdAndPriority
    {
        public long GroupId { get; set; }
        public int Priority { get; set; }
    }
}
