using System;

using MongoDB.Bson.Serialization.Attributes;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// A Data Structore to keep track of the phone calls of an agent
    /// </summary>
    [BsonIgnoreExtraElements]
    public class AgentCallsProcessedRecord
    {
        /// <summary>
        /// The SipUri of the Agent to which this record is connected to
        /// </summary>
        public string agent { get; set; }

        /// <summary>
        /// The date for which this data structure keeps track of the data (in "yy/mm/dd" format)
        /// </summary>
        public DateTime agentDate { get; set; }

        /// <summary>
        /// The total number of calls that this agent was in on that day
        /// </summary>
        public int numCalls { get; set; }

        /// <summary>
        /// The number of answered calls this agent answered on that day
        /// </summary>
        public int numAnswered { get; set; }

        /// <summary>
        /// The number of calls that were transferred by this agent on that day
        /// </summary>
        public int numTransferred { get; set; }

        /// <summary>
        /// The number of calls that were transferred divided by the total number of calls that this agent was in (percentage)
        /// </summary>
        public double ratioTransferredCalls { get; set; }

        /// <summary>
        /// The number of calls that this agent was in, and were not the agent that answered them
        /// (For example, still ringing, and suddenly the other agent answered it)
        /// This is actually the number of calls that were abandond while the agent was in them
        /// </summary>
        public int numAbandoned { get; set; }

        /// <summary>
        /// The number of calls that this agent was in divided by the numAbandoned (percentage)
        /// </summary>
        public double ratioAbandondedCalls { get; set; }

        /// <summary>
        /// The number of calls that this agent was called to, but not once did he answer them (because they were abandoned)
        /// </summary>
        public int numMissed { get; set; }

        /// <summary>
        /// The average time that it took this agent to answer calls
        /// </summary>
        public double avgAnswerTime { get; set; }

        /// <summary>
        /// The average time that this agent is talking while answering a call
        /// </summary>
        public double avgTalkTime { get; set; }

        /// <summary>
        /// The average time that it took this agent to abandoned a call from the time that the call was offered to him
        /// </summary>
        public double avgAbandondedTime { get; set; }

        /// <summary>
        /// The maximum time that it took this agent to answer a call
        /// </summary>
        public double maxAnswerTime { get; set; }
    }
}
