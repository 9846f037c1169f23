using System;

using MongoDB.Bson.Serialization.Attributes;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// A Data Structure to keep track of the presence of an agent
    /// </summary>
    [BsonIgnoreExtraElements]
    public class AgentPresenceProcessedRecord
    {
        /// <summary>
        /// The SipUri of the agent to which this data structure keeps track of
        /// </summary>
        public string agent { get; set; }

        /// <summary>
        /// The date for which this data structure keeps track of the data (in "yy/mm/dd" format)
        /// </summary>
        public DateTime presenceDate { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was offline on that day
        /// </summary>
        public double totalTimeOffline { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was away on that day
        /// </summary>
        public double totalTimeAway { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was online on that day
        /// </summary>
        public double totalTimeOnline { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was busy on that day
        /// </summary>
        public double totalTimeBusy { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was 'do not disturb' on that day
        /// </summary>
        public double totalTimeDnd { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was 'Be Right Back' on that day
        /// </summary>
        public double totalTimeBeRightBack { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was in idle - online state
        /// </summary>
        public double totalTimeIdleOnline { get; set; }

        /// <summary>
        /// The total amount of time (in seconds) that the agent was in idle - busy state
        /// </summary>
        public double totalTimeIdleBusy { get; set; }
    }
}
