using ServiceStack.ServiceInterface.ServiceModel;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    // Class definition
    class GetAllIvrEndpointsStatusResponse : IHasResponseStatus
    {
        // Constructor
        public GetAllIvrEndpointsStatusResponse()
        {
            // The list starts empty, so a null endpoint manager or endpoint collection still
            // returns an empty list.
            IvrEndpoints = new List<IvrEndpointsStatusDto>();
        }

        // Always include a ResponseStatus in Response DTO's
        public ResponseStatus ResponseStatus { get; set; }

        // Status of each endpoint
        public List<IvrEndpointsStatusDto> IvrEndpoints { get; set; }

        // Metadata
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    /// <summary>
    /// Get status of all IVR endpoints
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/ivrEndpoints", "GET", Summary = "Get all IVR endpoints status")]
    class GetAllIvrEndpointsStatus : ServiceStack.ServiceHost.IReturn<GetAllIvrEndpointsStatusResponse>
    {
    }
}
