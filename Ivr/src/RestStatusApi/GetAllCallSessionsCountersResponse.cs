using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetAllCallSessionsCountersResponse : IHasResponseStatus
    {
        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Call session counters
        public TotalCallSessionCountersDto TotalCallSessionCounters { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    /// <summary>
    /// Get total call session counters for all endpoints
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/sessionTotalCounters", "GET", Summary = "Get sum of all call session counters of all endpoints")]
    class GetAllCallSessionCountersRequest : ServiceStack.ServiceHost.IReturn<GetAllCallSessionsCountersResponse>
    {
    }
}
