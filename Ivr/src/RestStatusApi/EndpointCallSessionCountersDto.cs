using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Endpoint call session counters DTO
    /// </summary>
    class EndpointCallSessionCountersDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Class static constructor
        /// </summary>
        static EndpointCallSessionCountersDto()
        {
            // The static constructor runs before the first read of Metadata, so every response
            // gets an already-built dictionary taken from this class's own properties.
            // GetCurrentMethod().DeclaringType resolves to this class, which is why the same line
            // appears unchanged in every DTO. Each response's Metadata is assigned this one
            // dictionary by reference, not a copy, so a change made to it through one response
            // shows in all later responses. The counter properties are filled by ServiceStack
            // TranslateTo from the endpoint's call session manager. That mapping matches
            // properties by name, so renaming a property here quietly leaves it at zero without
            // any compile error.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Endpoint URI
        /// </summary>
        [Metadata(FriendlyName = "Endpoint URI", Description = "Endpoint URI")]
        public string EndpointUri { get; set; }
        
        /// <summary>
        /// Incoming calls
        /// </summary>
        [Metadata(FriendlyName = "In calls", Description = "Incoming calls")]
        public int InCallsReceived { get; set; }

        /// <summary>
        /// Incoming calls answered
        /// </summary>
        [Metadata(FriendlyName = "In calls answered", Description = "Incoming calls answered")]
        public int InCallsAnswered { get; set; }

        /// <summary>
        /// Current answered in calls
        /// </summary>
        [Metadata(FriendlyName = "Current established calls", Description = "Current answered in calls")]
        public int InCallsEstablishedCurrent { get; set; }

        /// <summary>
        /// Current sessions
        /// </summary>
        [Metadata(FriendlyName = "Current active sessions", Description = "Current active sessions")]
        public int SessionsActiveCurrent { get; set; }

        /// <summary>
        /// Outgoing calls initiated
        /// </summary>
        [Metadata(FriendlyName = "Out calls initiated", Description = "Outgoing calls initiated")]
        public int OutCallsTry { get; set; }

        /// <summary>
        /// Outgoing calls answered
        /// </summary>
        [Metadata(FriendlyName = "Out calls answered", Description = "Outgoing calls that were answered")]
        public int OutCallsAnswered { get; set; }

        /// <summary>
        /// Outgoing calls timed out
        /// </summary>
        [Metadata(FriendlyName = "Out calls timeout", Description = "Outgoing calls failed due to timeout")]
        public int OutCallsTimeout { get; set; }

        /// <summary>
        /// Outgoing calls cancelled locally
        /// </summary>
        [Metadata(FriendlyName = "Out calls canceled", Description = "Outgoing calls canceled")]
        public int OutCallsTerminatedLocally { get; set; }

        /// <summary>
        /// Outgoing calls failed
        /// </summary>
        [Metadata(FriendlyName = "Out calls failed", Description = "Out calls failed due to error")]
        public int OutCallsFail { get; set; }

        /// <summary>
        /// Outgoing calls duration
        /// </summary>
        [Metadata(FriendlyName = "Out calls duration", Description = "Outgoing calls duration")]
        public System.TimeSpan OutCallsDuration { get; set; }

        /// <summary>
        /// Sessions duration
        /// </summary>
        [Metadata(FriendlyName = "Sessions duration", Description = "Sessions duration. A session includes an incoming call and a optionally an outgoing call to an agent or a transfer destination")]
        public System.TimeSpan SessionsDuration { get; set; }

        /// <summary>
        /// Metadata attributes
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
