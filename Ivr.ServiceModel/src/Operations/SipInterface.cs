/*
 * Describes the SipInterface service contract: a list request inheriting PageOperation with an
 * optional IdList, single lookups by Id or Name, and batch create, modify and delete requests. The
 * list and single replies implement IHasResponseStatus, so ServiceStack can report errors in the
 * same object that carries the data.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    //GetAllSipInterfacesResponse
    public class GetAllSipInterfacesResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<SipInterface> SipInterfaces { get; set; }

        /// <summary>
        /// Initializing here keeps SipInterfaces non-null on a freshly constructed response, so a
        /// lookup that finds nothing returns [].
        /// </summary>
        public GetAllSipInterfacesResponse()
        {
            SipInterfaces = new List<SipInterface>();
        }
    }
    //GetSipInterfaceResponse
    public class GetSipInterfaceResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// Null unless the handler assigns a match.
        /// </summary>
        public SipInterface SipInterface { get; set; }
    }
    //GetAllSipInterfaces
    [Route("/sipInterfaces", "GET", Summary = "Get all SipInterfaces. Optional parameter: IdList")]
    public class GetAllSipInterfaces : PageOperation, IReturn<GetAllSipInterfacesResponse>
    {
        public List<long> IdList { get; set; }
    }
    //GetSipInterfaceById
    [Route("/sipInterfaces/id/{Id}", "GET", Summary = "Get a single SipInterface by Id")]
    public class GetSipInterfaceById : IReturn<GetSipInterfaceResponse>
    {
        public long Id { get; set; }
    }
    //GetSipInterfaceByName
    [Route("/sipInterfaces/name/{Name}", "GET", Summary = "Get a single SipInterface by Name")]
    public class GetSipInterfaceByName : IReturn<GetSipInterfaceResponse>
    {
        public string Name { get; set; }
    }
    //CreateSipInterfaces
    [Route("/sipInterfaces", "POST", Summary = "Create multiple SipInterfaces")]
    public class CreateSipInterfaces : IReturn<CreateResponse>
    {
        /// <summary>
        /// Each SipInterface in the list is one record to create. The reply is a CreateResponse
        /// carrying a list of ids.
        /// </summary>
        public List<SipInterface> SipInterfaces { get; set; }
    }
    //ModifySipInterfaces
    [Route("/sipInterfaces", "PUT", Summary = "Modify multiple SipInterfaces")]
    public class ModifySipInterfaces : IReturnVoid
    {
        public List<SipInterface> SipInterfaces { get; set; }
    }

    /// <summary>
    /// DELETE with the ids carried in the request body rather than in the URL.
    /// </summary>
    [Route("/sipInterfaces", "DELETE", Summary = "Delete multiple SipInterfaces by IdList")]
    public class DeleteSipInterfacesViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    [Route("/sipInterfaces/{IdList}", "DELETE", Summary = "Delete multiple SipInterfaces by IdList")]
    public class DeleteSipInterfacesViaUrl : IReturnVoid
    {
        /// <summary>
        /// Comma-separated ids in the path bind to this list, so /sipInterfaces/8,12 gives [8, 12].
        /// The body variant above carries the same property.
        /// </summary>
        public List<long> IdList { get; set; }
    }
}
