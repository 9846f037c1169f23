using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetQueueCountersResponse : IHasResponseStatus
    {
        // Constructor
        public GetQueueCountersResponse()
        {
            // The list starts empty, so an empty queue set without a filter returns an empty list.
            QueueCounters = new List<QueueCountersDto>();
        }

        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Counters of each queue
        public List<QueueCountersDto> QueueCounters { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }
}
