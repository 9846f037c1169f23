using System;

using Microsoft.Rtc.Collaboration.Presence;

using MongoDB.Bson.Serialization.Attributes;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// Holds a data structure that keeps track for a single agent
    /// (which is identified by the AgentUri) for the times when had presence change
    /// </summary>
    [BsonIgnoreExtraElements]
    public class AgentPresenceRecord
    {
        /// <summary>
        /// The time when the presence took a change
        /// </summary>
        public DateTime ChangedStateTime { get; set; }

        /// <summary>
        /// The SipUri of the Agent
        /// </summary>
        public string AgentUri { get; set; }

        /// <summary>
        /// The new State that the Agent had after the change
        /// </summary>
        public PresenceAvailability NewState { get; set; }

        /// <summary>
        /// The duration that the Agent had in the previous state (seconds)
        /// </summary>
        public double TimeInState { get; set; }
    }
}
