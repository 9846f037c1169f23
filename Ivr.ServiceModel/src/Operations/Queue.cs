/*
 * Declares the queue endpoints in the same CRUD pattern as the other operation files. It covers a
 * list with an optional IdList, a fetch by Id or Name, a batch create returning CreateResponse, a
 * batch modify, and deletes by id list from the body or the path. Unlike the proxy trunk contract,
 * reads and writes both use the full Queue type.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Queues starts as an empty list so an empty result serializes as [] instead of null.
    /// </summary>
    public class GetAllQueuesResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<Queue> Queues { get; set; }

        public GetAllQueuesResponse()
        {
            Queues = new List<Queue>();
        }
    }

    /// <summary>
    /// Queue stays null unless the handler assigns one, so callers must check it before use.
    /// </summary>
    public class GetQueueResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public Queue Queue { get; set; }
    }

    [Route("/queues", "GET", Summary = "Get all queues. Optional parameter: IdList")]
    public class GetAllQueues : PageOperation, IReturn<GetAllQueuesResponse>
    {
        public List<long> IdList { get; set; }
    }

    [Route("/queues/id/{Id}", "GET", Summary = "Get a single queue by Id")]
    public class GetQueueById : IReturn<GetQueueResponse>
    {
        public long Id { get; set; }
    }

    [Route("/queues/name/{Name}", "GET", Summary = "Get a single queue by Name")]
    public class GetQueueByName : IReturn<GetQueueResponse>
    {
        public string Name { get; set; }
    }

    [Route("/queues", "POST", Summary = "Create multiple queues")]
    public class CreateQueues : IReturn<CreateResponse>
    {
        public List<Queue> Queues { get; set; }
    }

    [Route("/queues", "PUT", Summary = "Modify multiple queues")]
    public class ModifyQueues : IReturnVoid
    {
        public List<Queue> Queues { get; set; }
    }

    [Route("/queues", "DELETE", Summary = "Delete multiple queues by IdList")]
    public class DeleteQueuesViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    /// <summary>
    /// The {IdList} segment takes comma-separated ids, so /queues/1,3 binds [1, 3].
    /// </summary>
    [Route("/queues/{IdList}", "DELETE", Summary = "Delete multiple queues by IdList")]
    public class DeleteQueuesViaUrl : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
}
