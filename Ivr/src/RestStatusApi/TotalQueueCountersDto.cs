using System;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Total queue counters DTO
    /// </summary>
    class TotalQueueCountersDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Class static constructor
        /// </summary>
        static TotalQueueCountersDto()
        {
            // Built once from this class's attributes. The handler fills this DTO by TranslateTo
            // from the first queue only. A property here gets a value only when that queue object
            // has one of the same name, and with no queues the whole DTO is null.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Total number of calls enqueued (including return to queue)
        /// </summary>
        [Metadata(FriendlyName = "Total enqueues", Description = "Total number of calls enqueued (including return to queue)")]
        public int TotalEnqueueCount { get; set; }

        /// <summary>
        /// Total number of calls returned to queue after call to agent failed
        /// </summary>
        [Metadata(FriendlyName = "Total returns to queue", Description = "Total number of calls returned to queue after call to agent failed")]
        public int TotalReturnToQueueCount { get; set; }

        /// <summary>
        /// Total wait time of all calls
        /// </summary>
        [Metadata(FriendlyName = "Total queued calls time", Description = "Total wait time of all calls")]
        public TimeSpan TotalQueuedCallsTime { get; set; }

        /// <summary>
        /// Average call wait time
        /// </summary>
        [Metadata(FriendlyName = "All average call wait time", Description = "All average call wait time")]
        public TimeSpan AllAverageCallQueueTime { get; set; }

        /// <summary>
        /// Metadata attributes
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
