using System;
using System.Collections.Generic;

using Microsoft.Rtc.Collaboration;
using MongoDB.Bson.Serialization.Attributes;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// A holder of a single call in our Peer-to-Peer Controller
    /// </summary>
    [BsonIgnoreExtraElements]
    public class CallDetailedRecord
    {
        /// <summary>
        /// General constructor which assign the two boolean fields as false
        /// </summary>
        public CallDetailedRecord()
        {
            // A new record describes a call that entered no queue and was not transferred.
            // CalledAgents is not created here and stays null until assigned, and the DateTime
            // fields keep their default value until set.
            this.IsQueue = false;
            this.HasTransfered = false;
        }

        /// <summary>
        /// The SessionId of the call
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// The time that the call started
        /// </summary>
        public DateTime CallStartTime { get; set; }

        /// <summary>
        /// The time that the call ends
        /// </summary>
        public DateTime CallEndTime { get; set; }

        /// <summary>
        /// The time that the call entered a queue-based handling. usually
        /// means that the call was routed a group (and possibly to a queue)
        /// </summary>
        public DateTime Add2QueueTime { get; set; }

        /// <summary>
        /// The time that the agent started to ring for the call
        /// </summary>
        public DateTime AgentRingTime { get; set; }

        /// <summary>
        /// The time that the agent answered the call (and started to be engaged in it)
        /// </summary>
        public DateTime AgentAnswerTime { get; set; }

        /// <summary>
        /// The caller is the caller identification (Sip Uri) that started this call
        /// </summary>
        public string CallerUri { get; set; }

        /// <summary>
        /// The name of the queue that was involved in the call
        /// </summary>
        public string QueueName { get; set; }

        /// <summary>
        /// The acd agent is the agent in which answered the call
        /// </summary>
        public string AcdAgent { get; set; }

        /// <summary>
        /// A list of all the agents that the IVR invited for the call
        /// </summary>
        public List<string> CalledAgents { get; set; }

        /// <summary>
        /// True - if the call entered any queue
        /// </summary>
        public bool IsQueue { get; set; }

        /// <summary>
        /// True - if the call was transfered (by an agent) to another agent
        /// </summary>
        public bool HasTransfered { get; set; }

        /// <summary>
        /// The state of the call (as indicated by the <see cref="CallStateTransitionReason"/> enum)
        /// </summary>
        public CallStateTransitionReason TerminationReason { get; set; }
    }
}
