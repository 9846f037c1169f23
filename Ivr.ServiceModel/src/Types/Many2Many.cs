/*
 * Defines two link tables, agents to groups and groups to queues. Their keys are strings computed
 * from their numeric ids, and equality compares the ids and priority before the computed keys.
 */
using System.ComponentModel.DataAnnotations;

using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class Agent2Group
    {
        /// <summary>
        /// With AgentId 5 and GroupId 2 this yields "5/2", so the unique index lets an agent join a
        /// given group only once.
        /// </summary>
        [Index(Unique = true)]
        public string Id
        {
            get
            {
                return AgentId + @"/" + GroupId;
            }
        }

        /// <summary>
        /// With GroupId 2 and Priority 1 this yields "2/1", so the unique index stops two agents
        /// from holding the same priority within one group.
        /// </summary>
        [Index(Unique = true)]
        public string GroupIdAndPriority
        {
            get
            {
                return GroupId + @"/" + Priority;
            }
        }

        [Index(Unique = false)]
        public long AgentId { get; set; }
        
        [Index(Unique = false)]
        public long GroupId { get; set; }

        [Index(Unique = false)]
        public int Priority { get; set; }

        #region New methods

        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as Agent2Group;
            if (other == null)
            {
                return false;
            }

            // GroupIdAndPriority is built from GroupId and Priority, so it matches whenever those
            // two already match.
            if (AgentId.Equals(other.AgentId) &&
                GroupId.Equals(other.GroupId) &&
                Priority.Equals(other.Priority) &&
                GroupIdAndPriority.Equals(other.GroupIdAndPriority))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Agent2Group;
            if (other == null)
            {
                return false;
            }

            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    public class Group2Queue
    {
        /// <summary>
        /// Follows the same scheme as Agent2Group: GroupId 3 and QueueId 7 give "3/7", so a group
        /// links to a given queue at most once.
        /// </summary>
        [Index(Unique = true)]
        public string Id
        {
            get { return GroupId + @"/" + QueueId; }
        }

        /// <summary>
        /// QueueId 7 with Priority 2 gives "7/2", so the unique index keeps priorities distinct
        /// among the groups of one queue.
        /// </summary>
        [Index(Unique = true)]
        public string QueueIdAndPriority
        {
            get
            {
                return QueueId + @"/" + Priority;
            }
        }

        [Index(Unique = false)]
        public long GroupId { get; set; }

        [Index(Unique = false)]
        public long QueueId { get; set; }

        [Index(Unique = false)]
        public int Priority { get; set; }        

        #region New methods

        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as Group2Queue;
            if (other == null)
            {
                return false;
            }

            if (GroupId.Equals(other.GroupId) &&
                QueueId.Equals(other.QueueId) &&
                Priority.Equals(other.Priority) &&
                QueueIdAndPriority.Equals(other.QueueIdAndPriority))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            var other = obj as Group2Queue;
            if (other == null)
            {
                return false;
            }            

            // Id is computed from GroupId and QueueId on every read and is never stored separately
            // in the object.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }
}
