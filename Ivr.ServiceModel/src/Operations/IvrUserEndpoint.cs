/*
 * Request and response DTOs for IvrUserEndpoint records: a paged listing with an optional id
 * filter, a lookup by numeric id or by SIP URI, and batch create, modify and delete. Each request
 * class binds one route and verb. Both GET lookups answer with GetIvrUserEndpointResponse, while
 * batch writes return CreateResponse or nothing. The responses implement IHasResponseStatus, so
 * errors come back in ResponseStatus.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Operations
{

    public class GetAllIvrUserEndpointsResponse : IHasResponseStatus
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<IvrUserEndpoint> IvrUserEndpoints { get; set; }

        #endregion

        #region Constructors

        /// <summary>
        /// The list starts out empty, so a response with no matches serializes as an empty array
        /// rather than null, and callers can iterate it without a null check.
        /// </summary>
        public GetAllIvrUserEndpointsResponse()
        {
            this.IvrUserEndpoints = new List<IvrUserEndpoint>();
        }

        #endregion
    }

    public class GetIvrUserEndpointResponse : IHasResponseStatus
    {

        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public IvrUserEndpoint IvrUserEndpoint { get; set; }

        #endregion
    }

    [Route("/ivrUserEndpoints", "GET", Summary = "Get all IvrUserEndpoints. Optional parameter: IdList")]
    public class GetAllIvrUserEndpoints : PageOperation, IReturn<GetAllIvrUserEndpointsResponse>, IReturn
    {
        public List<Int64> IdList { get; set; }
    }

    [Route("/ivrUserEndpoints/id/{Id}", "GET", Summary = "Get a single ivrUserEndpoints by id")]
    public class GetIvrUserEndpointById : IReturn<GetIvrUserEndpointResponse>, IReturn
    {

        public Int64 Id { get; set; }
    }

    [Route("/IvrUserEndpoints/sipuri/{SipUri}", "GET", Summary = "Get a single IvrUserEndpoint by SipUri")]
    public class GetIvrUserEndpointBySipUri : IReturn<GetIvrUserEndpointResponse>, IReturn
    {

        public string SipUri { get; set; }
    }

    [Route("/IvrUserEndpoints", "POST", Summary = "Create multiple IvrUserEndpoints")]
    public class CreateIvrUserEndpoints : IReturn<CreateResponse>, IReturn
    {

        /// <summary>
        /// Create takes whole IvrUserEndpoint objects, while the two delete forms below take only
        /// their ids.
        /// </summary>
        public List<IvrUserEndpoint> IvrUserEndpoints { get; set; }
    }

    [Route("/IvrUserEndpoints", "PUT", Summary = "Modify multiple IvrUserEndpoints")]
    public class ModifyIvrUserEndpoints : IReturnVoid
    {

        public List<IvrUserEndpoint> IvrUserEndpoints { get; set; }
    }

    [Route("/IvrUserEndpoints/{IdList}", "DELETE", Summary = "Delete multiple IvrUserEndpoints by IdList")]
    public class DeleteIvrUserEndpointsViaUrl : IReturnVoid
    {

        /// <summary>
        /// The ids come from the path, as in /IvrUserEndpoints/4,9, whereas DeleteIvrsViaBody-style
        /// DeleteIvrUserEndpointsViaBody below reads the same list from the request body.
        /// </summary>
        public List<Int64> IdList { get; set; }
    }

    [Route("/IvrUserEndpoints", "DELETE", Summary = "Delete multiple IvrUserEndpoints by IdList")]
    public class DeleteIvrUserEndpointsViaBody : IReturnVoid
    {

        public List<Int64> IdList { get; set; }
    }
}
