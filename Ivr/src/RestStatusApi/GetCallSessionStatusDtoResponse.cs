using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetCallSessionStatusDtoResponse : IHasResponseStatus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public GetCallSessionStatusDtoResponse()
        {
            // The list starts empty. An Id that matches no session, or a missing Lync endpoint
            // manager, returns an empty list instead of an error.
            CallSessionStatus = new List<CallSessionStatusDto>();
        }

        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Call session status list
        public List<CallSessionStatusDto> CallSessionStatus { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    /// <summary>
    /// Get call session status. Optional parameters: endpoint, id
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/calls", "GET", Summary = "Get call session status. Optional arguments: 'endpoint', 'id'")]
    class GetCallSessionStatusDtoRequest : ServiceStack.ServiceHost.IReturn<GetCallSessionStatusDtoResponse>
    {
        /// <summary>
        /// Session endpoint SIP URI, optional
        /// </summary>
        public string Endpoint { get; set; }

        /// <summary>
        /// Session ID, optional
        /// </summary>
        public string Id { get; set; }
    }
}
