/*
 * Defines the workflow endpoints, and also CreateResponse, the reply declared by the batch create
 * requests in the other operation files. Lists, single lookups by Id or Name, batch create and
 * modify, and deletes by id list follow the same pattern as queues and SIP interfaces.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{

    public class GetAllWorkFlowsResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<WorkFlow> WorkFlows { get; set; }

        public GetAllWorkFlowsResponse()
        { 
            // An empty list by default, so a lookup with no matches serializes as [] instead of
            // null.
            WorkFlows = new List<WorkFlow>();
        }
    }

    public class GetWorkFlowResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public WorkFlow WorkFlow { get; set; }
    }

    /// <summary>
    /// Declared as the reply of CreateWorkFlows, CreateQueues, CreateSipInterfaces,
    /// CreateVirtualLanguages and CreateProxySipTrunks. IdList starts empty, so a create that adds
    /// nothing still replies with [].
    /// </summary>
    public class CreateResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<long> IdList { get; set; }

        public CreateResponse()
        {
            IdList = new List<long>();
        }
    }

    [Route("/workflows", "GET", Summary = "Get all workflows. Optional parameter: IdList")]
    public class GetAllWorkFlows  : PageOperation, IReturn<GetAllWorkFlowsResponse>
    {
        public List<long> IdList { get; set; }
    }
    
    [Route("/workflows/id/{Id}", "GET", Summary = "Get a single workflow by Id")]
    public class GetWorkFlowById : IReturn<GetWorkFlowResponse>
    {
        public long Id { get; set; }
    }

    [Route("/workflows/name/{Name}", "GET", Summary = "Get a single workflow by Name")]
    public class GetWorkFlowByName : IReturn<GetWorkFlowResponse>
    {
        public string Name { get; set; }
    }

    [Route("/workflows", "POST", Summary = "Create multiple workflows")]
    public class CreateWorkFlows : IReturn<CreateResponse>
    {
        public List<WorkFlow> WorkFlows { get; set; }
    }

    [Route("/workflows", "PUT", Summary = "Modify multiple workflows")]
    public class ModifyWorkFlows : IReturnVoid
    {
        public List<WorkFlow> WorkFlows { get; set; }
    }

    [Route("/workflows", "DELETE", Summary = "Delete multiple workflows by IdList")]
    public class DeleteWorkFlowsViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
    /// <summary>
    /// Comma-separated ids in the path, such as 3,4, bind to IdList as [3, 4].
    /// </summary>
    [Route("/workFlows/{IdList}", "DELETE", Summary = "Delete multiple workflow by IdList")]
    public class DeleteWorkFlowsViaUrl : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
}
