/*
 * Declares the ServiceStack contracts for agent records: a listing that an IdList can restrict, a
 * search, single lookups by id or SIP URI, and bulk create, modify and delete. Listing and search
 * return GetAllAgentsResponse, the single lookups return GetAgentResponse, creation returns
 * CreateResponse, and modify and delete return no body. Listing and search also inherit the
 * members of PageOperation.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    public class GetAllAgentsResponse : IHasResponseStatus
    {
        public List<Agent> Agents { get; set; }

        public ResponseStatus ResponseStatus { get; set; }

        public GetAllAgentsResponse()
        {
            Agents = new List<Agent>();
        }
    }

    public class GetAgentResponse : IHasResponseStatus
    {
        /// <summary>
        /// Agent has no initializer, so it stays null unless the service sets it.
        /// </summary>
        public Agent Agent { get; set; }
        public ResponseStatus ResponseStatus { get; set; }
    }

    // GET ALL
    [Route("/agents", "GET", Summary = "Get all agents. Optional parameter: IdList")]
    public class GetAllAgents : PageOperation, IReturn<GetAllAgentsResponse>
    {
        public List<long> IdList { get; set; }
    }

    // SEARCH ALL WITH 'OR' \ 'AND' OPERAND
    [Route("/agents/search/{operand}", "GET", Summary = "Search all agent with logical 'or'/'and' operand and specified parameters")]
    public class SearchAgents : PageOperation, IReturn<GetAllAgentsResponse>
    {
        /// <summary>
        /// Filled from the {operand} route segment; the SipUri, TelUri and DisplayName criteria
        /// below are the fields it combines.
        /// </summary>
        public EOperand Operand { get; set; }

        /// <summary>Agent's SIP URI.</summary>
        public string SipUri { get; set; }

        /// <summary>Agent's TEL URI.</summary>
        public string TelUri { get; set; }

        /// <summary>Agent's DisplayName.</summary>
        public string DisplayName { get; set; }
    }

    // GET SINGLE BY ID
    [Route("/agents/id/{Id}", "GET", Summary="Get a single agent by ID")]
    public class GetAgentById : IReturn<GetAgentResponse>
    {
        public long Id { get; set; }
    }

    // GET SINGLE BY SipUri
    [Route("/agents/sipuri/{SipUri}", "GET", Summary="Get a single agent by SipUri")]
    public class GetAgentBySipUri : IReturn<GetAgentResponse>
    {
        /// <summary>
        /// The SIP URI travels as a path segment, so characters not allowed in a URL path must be
        /// encoded.
        /// </summary>
        public string SipUri { get; set; }
    }

    // CREATE MULTIPLE
    [Route("/agents", "POST", Summary = "Create multiple agents")]
    public class CreateAgents : IReturn<CreateResponse>
    {
        public List<Agent> Agents { get; set; }
    }

    // MODIFY MULTIPLE
    [Route("/agents", "PUT", Summary = "Modify multiple agents")]
    public class ModifyAgents : IReturnVoid
    {
        public List<Agent> Agents { get; set; }
    }

    // DELETE MULTIPLE BY IDs LIST VIA URL
    [Route("/agents/{IdList}", "DELETE", Summary = "Delete multiple agents by IdList")]
    public class DeleteAgentsViaUrl : IReturnVoid
    {
        /// <summary>
        /// Both delete DTOs carry the same IdList; this one binds it from the {IdList} path
        /// segment, while DeleteAgentsViaBody takes it from the body of DELETE /agents.
        /// </summary>
        public List<long> IdList { get; set; }
    }

    // DELETE MULTIPLE BY IDs LIST VIA BODY
    [Route("/agents", "DELETE", Summary = "Delete multiple agents by IdList")]
    public class DeleteAgentsViaBody : IReturnVoid
    {
        public List<long> IdList { get; set; }
    }
}
