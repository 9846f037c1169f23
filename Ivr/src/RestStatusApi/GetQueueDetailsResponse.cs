using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetQueueDetailsResponse : IHasResponseStatus
    {
        // Constructor
        public GetQueueDetailsResponse()
        {
            // The list starts empty. A matched queue with no waiting calls adds nothing and raises
            // no error.
            QueueDetails = new List<QueueDetailsDto>();
        }

        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Details of each queued call
        public List<QueueDetailsDto> QueueDetails { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }
}
