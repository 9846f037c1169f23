using Ivr.ProgressEvent;
using System;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Call session status DTO
    /// </summary>
    class CallSessionStatusDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Constructor
        /// </summary>
        static CallSessionStatusDto()
        {
            // Built once per type from this class's attributed properties and shared by reference
            // with every response. Sessions are copied in by TranslateTo, both here and for queue
            // entries. That copy matches property names, so a renamed property stops being filled
            // with no compile error. CallStatusArgs holds the ProgressEventArgs object itself, not
            // a string, so it is serialized as a nested object. Its shape in the response
            // therefore follows that type. DateTime fields that are never set serialize as
            // DateTime.MinValue, and TimeSpan fields as zero, because both are value types with no
            // null.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Endpoint URI
        /// </summary>
        [Metadata(FriendlyName = "Endpoint URI", Description = "Endpoint URI")]
        public string EndpointUri { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        [Metadata(FriendlyName = "Session Id", Description = "Session Id")]
        public string Id { get; set; }

        /// <summary>
        /// Answer time
        /// </summary>
        [Metadata(FriendlyName = "Answer Time", Description = "Answer Time")]
        public DateTime AnswerTime { get; set; }

        /// <summary>
        /// Call duration
        /// </summary>
        [Metadata(FriendlyName = "Call duration", Description = "Call duration")]
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// Caller URI
        /// </summary>
        [Metadata(FriendlyName = "Caller URI", Description = "Caller URI")]
        public string CallerUri { get; set; }

        /// <summary>
        /// Caller phone
        /// </summary>
        [Metadata(FriendlyName = "Caller phone", Description = "Caller phone")]
        public string CallerPhone { get; set; }

        /// <summary>
        /// Caller display name
        /// </summary>
        [Metadata(FriendlyName = "Caller display name", Description = "Caller display name")]
        public string CallerDisplayName { get; set; }

        /// <summary>
        /// IVR name
        /// </summary>
        [Metadata(FriendlyName = "Current IVR name", Description = "Current IVR name")]
        public string IvrName { get; set; }

        /// <summary>
        /// IVR node name
        /// </summary>
        [Metadata(FriendlyName = "Current IVR node name", Description = "Current IVR node name")]
        public string CurrentNodeName { get; set; }

        /// <summary>
        /// IVR node ID
        /// </summary>
        [Metadata(FriendlyName = "Current IVR node ID", Description = "Current IVR node ID")]
        public string CurrentNodeId { get; set; }

        /// <summary>
        /// IVR node type
        /// </summary>
        [Metadata(FriendlyName = "Current IVR node type", Description = "Current IVR node type")]
        public string CurrentNodeType { get; set; }

        /// <summary>
        /// Call status arguments
        /// </summary>
        [Metadata(FriendlyName = "Current call status", Description = "Current call status")]
        public ProgressEventArgs CallStatusArgs { get; set; }

        /// <summary>
        /// Time of current call status update
        /// </summary>
        [Metadata(FriendlyName = "Current call status duration", Description = "Current call status duration")]
        public TimeSpan CallStatusDuration { get; set; }

        /// <summary>
        /// Time answered at peer
        /// </summary>
        [Metadata(FriendlyName = "Peer answer time", Description = "Time of peer answer")]
        public DateTime PeerAnswerTime { get; set; }

        /// <summary>
        /// Duration of call at peer
        /// </summary>
        [Metadata(FriendlyName = "Peer call duration", Description = "Duration of call to peer")]
        public TimeSpan PeerCallDuration { get; set; }

        /// <summary>
        /// Peer URI
        /// </summary>
        [Metadata(FriendlyName = "Peer URI", Description = "Peer URI")]
        public string PeerUri { get; set; }

        /// <summary>
        /// Peer phone
        /// </summary>
        [Metadata(FriendlyName = "Peer phone", Description = "Peer phone")]
        public string PeerPhone { get; set; }

        /// <summary>
        /// Peer display name
        /// </summary>
        [Metadata(FriendlyName = "Peer display name", Description = "Peer display name")]
        public string PeerDisplayName { get; set; }

        /// <summary>
        /// Metadata attributes
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
