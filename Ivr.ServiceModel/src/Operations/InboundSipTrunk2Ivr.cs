/*
 * Request DTOs for reading, creating, changing and deleting InboundSipTrunk2Ivr records over
 * ServiceStack routes. Each class binds one path and HTTP verb, and through IReturn<T> it tells
 * typed clients which response type to expect. The list read also takes Start and Count paging
 * fields from PageOperation. Deletion comes in two forms, with the ids either in the request body
 * or in the path.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Operations
{
    [Route("/inboundSipTrunks2Ivrs", "GET", Summary = "Get all InboundSipTrunk2Ivr table. Optional parameter: IdList")]
    public class GetAllInboundSipTrunk2Ivr: PageOperation, IReturn<GetAllInboundSipTrunk2IvrResponse>, IReturn
    {
        public List<Int64> IdList { get; set; }
    }
    [Route("/inboundSipTrunks2Ivrs/{Id}", "GET", Summary = "Get a single InboundSipTrunk2Ivr by Id")]
    public class GetInboundSipTrunk2IvrById : IReturn<GetInboundSipTrunk2IvrResponse>, IReturn
    {
        public Int64 Id { get; set; }
    }
    [Route("/inboundSipTrunks2Ivrs", "POST", Summary = "Create multiple inboundSipTrunk2Ivr")]
    public class CreateInboundSipTrunks2Ivrs : IReturn<CreateResponse>, IReturn
    {
        public List<InboundSipTrunk2Ivr> InboundSipTrunk2IvrList { get; set; }
    }
    [Route("/inboundSipTrunks2Ivrs", "PUT", Summary = "Modify multiple inboundSipTrunk2Ivr")]
    public class ModifyInboundSipTrunks2Ivrs : IReturnVoid
    {
        public List<InboundSipTrunk2Ivr> InboundSipTrunk2IvrList { get; set; }
    }

    [Route("/inboundSipTrunks2Ivrs", "DELETE", Summary = "Delete multiple inboundSipTrunk2Ivr by IdList")]
    public class DeleteInboundSipTrunk2IvrViaBody : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }
    /// <summary>
    /// The {IdList} path segment is bound to the list, so several ids can go in one segment, as in
    /// /inboundSipTrunks2Ivrs/3,7.
    /// </summary>
    [Route("/inboundSipTrunks2Ivrs/{IdList}", "DELETE", Summary = "Delete multiple inboundSipTrunk2Ivr by IdList")]
    public class DeleteInboundSipTrunk2IvrViaUrl : IReturnVoid
    {
        public List<Int64> IdList { get; set; }
    }
}
