/*
 * Lays out the virtual language contract. GET routes list all languages with an optional IdList or
 * look one up by Id or Name. POST creates a batch and answers with CreateResponse, PUT modifies a
 * batch, and DELETE removes by ids taken from the path or the body. The response types implement
 * IHasResponseStatus, so ServiceStack can place error details next to the data.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using System.ComponentModel.DataAnnotations;

namespace Ivr.ServiceModel.Operations
{
    public class GetAllVirtualLanguagesResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<VirtualLanguage> VirtualLanguages { get; set; }

        public GetAllVirtualLanguagesResponse()
        {
            // An empty list on construction keeps VirtualLanguages non-null in replies that add
            // nothing.
            VirtualLanguages = new List<VirtualLanguage>();
        }
    }

    public class GetVirtualLanguageResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        /// <summary>
        /// Null unless the handler assigns a match.
        /// </summary>
        public VirtualLanguage VirtualLanguage { get; set; }
    }

    [Route("/virtualLanguages", "GET", Summary = "Get all virtualLanguages. Optional parameter: IdList")]
    //GetAllVirtualLanguages
    public class GetAllVirtualLanguages  : PageOperation, IReturn<GetAllVirtualLanguagesResponse>
    {
        public List<long> IdList { get; set; }
    }
    
    [Route("/virtualLanguages/id/{Id}", "GET", Summary = "Get a virtualLanguage by ID")]
    //GetVirtualLanguageById
    public class GetVirtualLanguageById : IReturn<GetVirtualLanguageResponse>
    {
        public long Id { get; set; }
    }
    
    [Route("/virtualLanguages/name/{Name}", "GET", Summary = "Get a virtualLanguage by Name")]
    //GetVirtualLanguageByName
    public class GetVirtualLanguageByName : IReturn<GetVirtualLanguageResponse>
    {
        public string Name { get; set; }
    }


    [Route("/virtualLanguages", "POST", Summary = "Create multiple virtualLanguages")]
    //CreateVirtualLanguages
    public class CreateVirtualLanguages : IReturn<CreateResponse>
    {
        /// <summary>
        /// Batch create: every VirtualLanguage in the list travels in one request, and the reply is
        /// a CreateResponse.
        /// </summary>
        public List<VirtualLanguage> VirtualLanguages { get; set; }
    }

    [Route("/virtualLanguages", "PUT", Summary = "Modify multiple virtualLanguages")]
    //ModifyVirtualLanguages
    public class ModifyVirtualLanguages : IReturnVoid
    {
        public List<VirtualLanguage> VirtualLanguages { get; set; }
    }
    /// <summary>
    /// Ids come from a comma-separated segment, so /virtualLanguages/5,6 gives [5, 6].
    /// </summary>
    [Route("/virtualLanguages/{IdList}", "DELETE", Summary = "Delete multiple virtualLanguages by IdList")]
    public class DeleteVirtualLanguagesViaUrl : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }

    /// <summary>
    /// Same IdList as the URL form, but read from the request body.
    /// </summary>
    [Route("/virtualLanguages", "DELETE", Summary = "Delete multiple virtualLanguages by IdList")]
    public class DeleteVirtualLanguagesViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
}
