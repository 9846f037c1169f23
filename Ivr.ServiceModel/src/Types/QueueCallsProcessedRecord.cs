/*
 * Holds one record of per-queue call statistics for a call date and hour, read through the MongoDB
 * driver. BsonIgnoreExtraElements makes the driver skip stored fields that have no matching
 * property instead of failing deserialization.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Ivr.ServiceModel.Types
{
    [BsonIgnoreExtraElements]
    public class QueueCallsProcessedRecord
    {
        public string queue { get; set; }
        public DateTime callDate { get; set; }
        public int hour { get; set; }
        public int numCalls { get; set; }
        public int numAnswer { get; set; }
        public int numAbandoned { get; set; }
        public double ratioAbandoned { get; set; }
        public int numTransferred { get; set; }
        public double ratioTransferred { get; set; }
        public double avgTotalCall { get; set; }
        public double avgWaitTime { get; set; }
        public double avgAnswerTime { get; set; }
        public double avgTalkTime { get; set; }
        public double avgAbandonedTime { get; set; }
        public double maxAnswerTime { get; set; }


    }
}
