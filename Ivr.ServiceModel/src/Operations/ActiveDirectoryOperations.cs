/*
 * Declares the ServiceStack request and response contracts for reading directory data. A GET to
 * /activeDirectoryEntries sends a filter, a search root, an attribute list and several
 * string-valued options in ActiveDirectoryEntries. The answer nests entries, each holding a Dn and
 * a list of named attributes whose values are wrapped in Value objects. A GET to
 * /applicationEndpoints takes no parameters and returns SIP URI, TEL URI and display name triples.
 * Both responses expose ResponseStatus so the framework can report errors, and every list property
 * here starts empty rather than null.
 */
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Wraps one attribute value in an object with a single data string, so each value serializes
    /// as an object rather than a bare string.
    /// </summary>
    public class Value
    {
        public string data { get; set; }
    }

    public class AdAttribute
    {
        public string Name { get; set; }
        public List<Value> Values { get; set; }

        public AdAttribute()
        {
            Values = new List<Value>();
        }
    }

    public class ActiveDirectoryEntry
    {
        public List<AdAttribute> AdAttributes { get; set; }
        public string Dn;

        public ActiveDirectoryEntry()
        {
            AdAttributes = new List<AdAttribute>();
        }
    }


    public class ActiveDirectoryEntriesResponse : IHasResponseStatus
    {
       public ResponseStatus ResponseStatus { get; set; }

       public List<ActiveDirectoryEntry> AdEntries { get; set; }

        public ActiveDirectoryEntriesResponse()
        {
            AdEntries = new List<ActiveDirectoryEntry>();
        }
    }


    /// <summary>
    /// The Route attribute binds GET /activeDirectoryEntries to this DTO, and IReturn ties it to
    /// ActiveDirectoryEntriesResponse for typed clients.
    /// </summary>
    [Route("/activeDirectoryEntries", "GET", Summary = "Get entries from Active Directory.")]
    public class ActiveDirectoryEntries : IReturn<ActiveDirectoryEntriesResponse>
    {
        public string Filter { get; set; }

        public string SearchRoot { get; set; }

        /// <summary>
        /// The scope, the page size and the size limit arrive as strings and stay unparsed in this
        /// type.
        /// </summary>
        public string ScoperStr { get; set; }

        public List<string> Attrs { get; set; }

        public string PageSizeStr { get; set; }

        public string SizeLimitStr { get; set; }

        public ActiveDirectoryEntries()
        {
            Attrs = new List<string>();
        }

    }

    public class ApplicationEndpointDetails
    {
        public string SipUri { get; set; }

        public string TelUri { get; set; }

        public string DisplayName { get; set; }
    }

    public class ApplicationEndpointsResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }

        public List<ApplicationEndpointDetails> ApplicationEndpointDetailsList { get; set; }

        public ApplicationEndpointsResponse()
        {
            ApplicationEndpointDetailsList = new List<ApplicationEndpointDetails>();
        }
    }

    [Route("/applicationEndpoints", "GET", Summary = "Get ApplicationEndpoints from Active Directory.")]
    public class ApplicationEndpoints : IReturn<ApplicationEndpointsResponse>
    {
 
    }

}
