/*
 * Defines the ServiceStack contract for proxy SIP trunks. GET routes list all trunks, optionally
 * filtered by IdList, or fetch one by Id or Name, and they reply with the reduced
 * ProxySipTrunkLimited shape. Create and modify take full ProxySipTrunk objects. Create replies
 * with a CreateResponse, while modify and both delete forms reply with no body.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using System.ComponentModel.DataAnnotations;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Because the type implements IHasResponseStatus, ServiceStack can fill ResponseStatus with
    /// error details when a handler throws. The constructor starts the list empty, so a reply with
    /// no trunks serializes as [] rather than null.
    /// </summary>
    public class GetAllProxySipTrunksResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<ProxySipTrunkLimited> ProxySipTrunks { get; set; }

        public GetAllProxySipTrunksResponse()
        {
            ProxySipTrunks = new List<ProxySipTrunkLimited>();
        }
    }

    public class GetProxySipTrunkResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public ProxySipTrunkLimited ProxySipTrunk { get; set; }
    }

    /// <summary>
    /// Read-side projection carrying only these six fields, so GET replies expose name, display
    /// name, proxy address, port and CheckUri but nothing else of a ProxySipTrunk.
    /// </summary>
    public class ProxySipTrunkLimited
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public string CheckUri { get; set; }
    }

    [Route("/proxySipTrunks", "GET", Summary = "Get all ProxySipTrunks. Optional parameter: IdList")]
    public class GetAllProxySipTrunks  : PageOperation, IReturn<GetAllProxySipTrunksResponse>
    {
        public List<long> IdList { get; set; }
    }

    [Route("/ProxySipTrunks/id/{Id}", "GET", Summary = "Get a single ProxySipTrunk by ID")]
    public class GetProxySipTrunkById : IReturn<GetProxySipTrunkResponse>
    {
        public long Id { get; set; }
    }

    [Route("/proxySipTrunks/name/{Name}", "GET", Summary = "Get a single ProxySipTrunk by Name")]
    public class GetProxySipTrunkByName : IReturn<GetProxySipTrunkResponse>
    {
        public string Name { get; set; }
    }

    [Route("/proxySipTrunks", "POST", Summary = "Create multiple ProxySipTrunks")]
    public class CreateProxySipTrunks : IReturn<CreateResponse>
    {
        public List<ProxySipTrunk> ProxySipTrunks { get; set; }
    }

    [Route("/ProxySipTrunks", "PUT", Summary = "Modify multiple ProxySipTrunks")]
    public class ModifyProxySipTrunks : IReturnVoid
    {
        public List<ProxySipTrunk> ProxySipTrunks { get; set; }
    }

    /// <summary>
    /// IdList is parsed from a comma-separated path segment, so /proxySipTrunks/2,5 yields [2, 5].
    /// The body variant below uses the same property.
    /// </summary>
    [Route("/proxySipTrunks/{IdList}", "DELETE", Summary = "Delete multiple ProxySipTrunks by IdList")]
    public class DeleteProxySipTrunksViaUrl : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    [Route("/proxySipTrunks", "DELETE", Summary = "Delete multiple ProxySipTrunks by IdList")]
    public class DeleteProxySipTrunksViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
}
