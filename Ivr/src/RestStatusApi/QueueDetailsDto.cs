using System;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Queue details DTO
    /// </summary>
    class QueueDetailsDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Class static constructor
        /// </summary>
        static QueueDetailsDto()
        {
            // Built once from this class's attributes. SessionStatus carries no Metadata
            // attribute; the handler fills it separately from the entry's call session, and its
            // labels come from CallSessionStatusDto.Metadata, which is not in this response.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Queue name
        /// </summary>
        [Metadata(FriendlyName = "Queue name", Description = "Queue name")]
        public string QueueName { get; set; }

        /// <summary>
        /// Call enqueue time
        /// </summary>
        [Metadata(FriendlyName = "Enqueue time", Description = "Enqueue time")]
        public DateTime EnqueueTime { get; set; }

        /// <summary>
        /// Total queue time
        /// </summary>
        [Metadata(FriendlyName = "Enqueue duration", Description = "Enqueue duration")]
        public TimeSpan EnqueueDuration { get; set; }

        /// <summary>
        /// Session ID
        /// </summary>
        [Metadata(FriendlyName = "Session ID", Description = "Session ID")]
        public string SessionId { get; set; }

        /// <summary>
        /// Session status
        /// </summary>
        [IgnoreMapping()]
        public CallSessionStatusDto SessionStatus { get; set; }

        /// <summary>
        /// Metadata attributes
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
