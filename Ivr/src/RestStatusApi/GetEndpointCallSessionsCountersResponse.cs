using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetEndpointCallSessionsCountersResponse : IHasResponseStatus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GetEndpointCallSessionsCountersResponse()
        {
            // The list starts empty so the handler can only append to it. With no endpoint
            // manager, or no endpoints and no filter, the client gets an empty list, never null.
            EndpointCallSessionCounters = new List<EndpointCallSessionCountersDto>();
        }

        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Call session counters
        public List<EndpointCallSessionCountersDto> EndpointCallSessionCounters { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    /// <summary>
    /// Get call session counters per endpoint. Optional argument: endpoint
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/sessionEndpointCounters/{Endpoint*}", "GET", Summary = "Get call session counters by endpoint. Optional argument: 'endpoint'")]
    class GetEndpointCallSessionCountersRequest : ServiceStack.ServiceHost.IReturn<GetEndpointCallSessionsCountersResponse>
    {
        // SIP URI of endpoint, optional
        public string Endpoint { get; set; }
    }
}
