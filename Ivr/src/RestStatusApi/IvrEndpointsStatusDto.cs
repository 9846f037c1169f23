using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// IVR endpoint status
    /// </summary>
    class IvrEndpointsStatusDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Constructor
        /// </summary>
        static IvrEndpointsStatusDto()
        {
            // Built once from this class's attributes and shared by reference with every response.
            // Unlike the other DTOs, this one is filled by an explicit initializer, not
            // TranslateTo, so its property names need not match any source object. State,
            // UserServicesState and LopState are enum names turned into strings, so the values
            // clients see follow those enums' member names. IsPrimary and IsPresenceManager
            // default to false, and Retries and ServerPort default to zero. Clients cannot tell
            // such a default from a real value.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// SIP URI string
        /// </summary>
        [Metadata(FriendlyName = "SIP URI", Description = "SIP URI")]
        public string SipUri { get; set; }

        /// <summary>
        /// TEL URI string
        /// </summary>
        [Metadata(FriendlyName = "TEL URI", Description = "TEL URI")]
        public string TelUri { get; set; }

        /// <summary>
        /// Display Name string
        /// </summary>
        [Metadata(FriendlyName = "Display Name", Description = "Display Name")]
        public string DisplayName { get; set; }

        /// <summary>
        /// The state of the endpoint, e.g. created, registered, terminated
        /// </summary>
        [Metadata(FriendlyName = "State", Description = "Endpoint state")]
        public string State { get; set; }

        /// <summary>
        /// Last error string
        /// </summary>
        [Metadata(FriendlyName = "LastError", Description = "Last Error")]
        public string LastError { get; set; }

        /// <summary>
        /// Endpoint retry counter
        /// </summary>
        [Metadata(FriendlyName = "Retries", Description = "Retries")]
        public int Retries { get; set; }

        /// <summary>
        /// Server string
        /// </summary>
        [Metadata(FriendlyName = "Server", Description = "Current used server")]
        public string Server { get; set; }

        /// <summary>
        /// Server port number
        /// </summary>
        [Metadata(FriendlyName = "Server Port", Description = "Current used server port")]
        public int ServerPort { get; set; }

        /// <summary>
        /// User Services (e.g. presence) state
        /// </summary>
        [Metadata(FriendlyName = "User Services state", Description = "User Services (such as presence) availability")]
        public string UserServicesState { get; set; }

        /// <summary>
        /// Is endpoint connected to primary server?
        /// </summary>
        [Metadata(FriendlyName = "Is Primary server", Description = "Is Primary server")]
        public bool IsPrimary { get; set; }

        /// <summary>
        /// Presence state, e.g. logged in, logged off, publishing error
        /// </summary>
        [Metadata(FriendlyName = "LopState", Description = "Local owner presence state")]
        public string LopState { get; set; }

        /// <summary>
        /// Is Presence manager of IVR
        /// </summary>
        [Metadata(FriendlyName = "IsPresenceManager", Description = "Is PresenceManager")]
        public bool IsPresenceManager { get; set; }

        /// <summary>
        /// Metadata
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
