/*
 * Exposes the ACD agent pool over REST: a GET that lists agents with per-property metadata, and a
 * POST that forcibly frees one agent. Both handlers resolve the Application from the ServiceStack
 * container and reach the pool through its AcdAgentPool. The GET handler walks a snapshot of the
 * pool, keeps the agents that pass the optional URI filter, and copies each onto an AgentStatusDto
 * by matching property names. It then attaches the metadata dictionary that AgentStatusDto builds
 * once in its static constructor. The POST handler validates the name, looks the agent up with
 * TryGetAgent, logs a warning and calls Free on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common;
using ServiceStack.Common.Web;
using ServiceStack.Common.Extensions;
using NLog;
using Ivr.Platform;
using Ivr.Acd;
using Ivr.DbServices;
using Ivr.ServiceModel.Operations;
using Microsoft.Rtc.Collaboration.Presence;


namespace Ivr.RestStatusApi
{
    // =====================
    // common objects
    // =====================
    class AgentStatusDto
    {
        /// <summary>
        /// Built once in the static constructor and shared by every response.
        /// </summary>
        private static Dictionary<string, MetadataAttribute> s_metadata = null;

        /// <summary>
        /// Runs once, before the type is first used, so Metadata is already filled when the first
        /// response reads it, and every response gets the same dictionary.
        /// </summary>
        static AgentStatusDto()
        {
            // DeclaringType here is AgentStatusDto.
            s_metadata = RestStatusApiHelper.InitMetadata(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Also the value the GET filter compares with the Agent query values, ignoring case.
        /// </summary>
        [Metadata(FriendlyName = "URI", Description = "Agent URI")]
        public string Uri { get; set; }

        [Metadata(FriendlyName = "Allocated", Description = "Indicates whether user is currently allocated")]
        public bool? IsAllocated { get; set; }

        [Metadata(FriendlyName = "Idle duration", Description = "Total time since agent is available")]
        public TimeSpan PresenceIdleDuration { get; set; }

        [Metadata(FriendlyName = "IgnorePresence", Description = "Call agent regardless of presence")]
        public bool IgnorePresence { get; set; }

        [Metadata(FriendlyName = "Availability", Description = "Presence availability")]
        public PresenceAvailability Availability { get; set; }

        [Metadata(FriendlyName = "Free time", Description = "Total time agent is free (not allocated)")]
        public TimeSpan TotalFreeTime { get; set; }

        [Metadata(IsDebug = true, FriendlyName = "Presence subscription state", Description = "Presence subscription state")]
        public RemotePresentitySubscriptionState PresenceSubscriptionState { get; set; }

        [Metadata(FriendlyName = "Current session ID", Description = "Current call session ID of agent")]
        public string CurrentSessionId { get; set; }

        [Metadata(FriendlyName = "Current call queue name", Description = "Queue name of the call that the agent is currently handling")]
        public string CurrentCallQueueName { get; set; }

        [Metadata(FriendlyName = "Current caller duration", Description = "Duration of current call")]
        public TimeSpan CurrentCallDuration { get; set; }

        [Metadata(FriendlyName = "Total calls", Description = "Total number of calls answered by this agent")]
        public int TotalCalls { get; set; }

        [Metadata(FriendlyName = "Total calls duration", Description = "Total duration of calls answered by this agent")]
        public TimeSpan TotalCallsDuration { get; set; }

        [Metadata(IsDebug = true, FriendlyName = "Allocs OK", Description = "Allocs OK")]
        public int TotalAllocationsOk { get; set; }

        [Metadata(IsDebug = true, FriendlyName = "Allocs free", Description = "Allocs free")]
        public int TotalAllocationsFree { get; set; }

        [Metadata(IsDebug = true, FriendlyName = "Allocs fail", Description = "Allocs fail")]
        public int TotalAllocationsFail { get; set; }

        /// <summary>
        /// Returns the shared instance itself, not a copy, so a change made through one response's
        /// Metadata shows up in every later response.
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata
        {
            get { return s_metadata; }
        }
    }

    
    // =====================
    // get
    // =====================
    [Route("/status/agents", "GET", Summary = "Get all agents. Optional parameter: Agent (can be specified multiple times)")]
    class GetAllAgentsStatus : IReturn<GetAllAgentsStatusResponse>
    {
        /// <summary>
        /// Optional filter. Repeating the Agent query parameter adds more URIs.
        /// </summary>
        public List<String> Agent { get; set; }
    }

    /// <summary>
    /// Response for the agents GET. The constructor fills Agents and the handler sets Metadata.
    /// </summary>
    class GetAllAgentsStatusResponse : IHasResponseStatus
    {
        public GetAllAgentsStatusResponse()
        {
            // Agents is never null, even when no agent matches.
            Agents = new List<AgentStatusDto>();
        }
        public ResponseStatus ResponseStatus { get; set; }
        public List<AgentStatusDto> Agents { get; set; }
        /// <summary>
        /// Set to AgentStatusDto.Metadata, which describes the properties of each entry in Agents
        /// by property name.
        /// </summary>
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    
    // =====================
    // free agent
    // =====================
    [Route("/status/agentFree/{Agent}", "POST", Summary = "Frees agent (to be used in emergency only)")]
    class FreeAgentRequest : IReturn<FreeAgentResponse>
    {
        /// <summary>
        /// Taken from the {Agent} path segment and passed unchanged to TryGetAgent, so how it is
        /// matched is up to the pool.
        /// </summary>
        public string Agent { get; set; }
    }

    class FreeAgentResponse : IHasResponseStatus, INoChangeDb
    {
        public ResponseStatus ResponseStatus { get; set; }
    }
    
    
    /// <summary>
    /// ServiceStack chooses Get or Post by the request DTO type and the HTTP verb in its Route
    /// attribute.
    /// </summary>
    class AgentsStatusService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Used only for the warning written before an agent is forcibly freed.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();
        
        public GetAllAgentsStatusResponse Get(GetAllAgentsStatus request)
        {
            GetAllAgentsStatusResponse response = new GetAllAgentsStatusResponse();
            // Attached even when the filter leaves Agents empty, so clients always get the field
            // descriptions.
            response.Metadata = AgentStatusDto.Metadata;
            var app = TryResolve<Application>();
            // Iterates the array returned by GetAgentsSnapshot, not the pool itself.
            var agentArray = app.AcdAgentPool.GetAgentsSnapshot();
            // Example: ?Agent=sip:a1@host&Agent=sip:a2@host returns at most those two agents, and
            // an agent whose Uri is SIP:A1@HOST matches the first value.
            foreach (var agent in agentArray)
            {
                // With no Agent parameter, every agent is returned. Otherwise only agents whose
                // Uri matches one of the values, compared ordinally and ignoring case.
                if (request.Agent == null || (request.Agent != null && request.Agent.Contains(agent.Uri, StringComparer.OrdinalIgnoreCase)))
                {
                    // ServiceStack copies the same-named properties onto the DTO. DTO properties
                    // without a counterpart keep their defaults.
                    response.Agents.Add(agent.TranslateTo<AgentStatusDto>());
                }
            }
            return response;
        }

        /// <summary>
        /// On success it returns an empty response. Both failures are HTTP 400 errors, raised
        /// before any agent is changed.
        /// </summary>
        public FreeAgentResponse Post(FreeAgentRequest request)
        {
            FreeAgentResponse response = new FreeAgentResponse();
            var app = TryResolve<Application>();
            // A missing agent name is answered with 400 before the pool is searched.
            if (String.IsNullOrEmpty(request.Agent))
            {
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(String.Format("Null/empty agent")));
            }
            AcdAgent acdAgent;
            if (!app.AcdAgentPool.TryGetAgent(request.Agent, out acdAgent))
            {
                // An unknown agent is also answered with 400.
                throw new HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(String.Format("Cannot find agent '{0}'", request.Agent)));
            }
            // Logged before Free, so the forced release is recorded even if Free throws.
            log.Warn("Freeing agent '{0}' by specific REST request!", request.Agent);
            // Called whatever the agent's current IsAllocated state is. The handler does not look
            // at that state first.
            acdAgent.Free();
            return response;
        }
    }
}
