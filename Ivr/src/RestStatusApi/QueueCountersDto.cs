using System;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Queue counters DTO
    /// </summary>
    class QueueCountersDto
    {
        /// <summary>
        /// Metadata attributes
        /// </summary>
        static Dictionary<string, MetadataAttribute> s_metadata;

        /// <summary>
        /// Class static constructor
        /// </summary>
        static QueueCountersDto()
        {
            // Built once from this class's attributes and shared by reference with every response.
            // Each queue is copied in by TranslateTo, which matches properties by name, so a
            // renamed property quietly stops being filled. By the labels, EnqueueCount includes
            // ReturnToQueueCount. For example, 10 enqueues with 3 returns means 7 first-time
            // entries.
            s_metadata = RestStatusApiHelper.InitMetadata(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Queue name
        /// </summary>
        [Metadata(FriendlyName = "Queue name", Description = "Queue name")]
        public string QueueName { get; set; }

        /// <summary>
        /// Queue size = Number of calls in queue
        /// </summary>
        [Metadata(FriendlyName = "Queue calls count", Description = "Number of calls in queue")]
        public int QueuedCallsCount { get; set; }

        /// <summary>
        /// Total number of calls enqueued (including return to queue)
        /// </summary>
        [Metadata(FriendlyName = "Enqueue count", Description = "Total number of calls enqueued (including return to queue)")]
        public int EnqueueCount { get; set; }

        /// <summary>
        /// Total number of calls returned to queue after call to agent failed
        /// </summary>
        [Metadata(FriendlyName = "Return to queue count", Description = "Total number of calls returned to queue after call to agent failed")]
        public int ReturnToQueueCount { get; set; }

        /// <summary>
        /// Total wait time of all calls
        /// </summary>
        [Metadata(FriendlyName = "Queued calls time", Description = "Total wait time of all calls")]
        public TimeSpan QueuedCallsTime { get; set; }

        /// <summary>
        /// Average call wait time
        /// </summary>
        [Metadata(FriendlyName = "Average call wait time", Description = "Average call wait time")]
        public TimeSpan AverageCallQueueTime { get; set; }

        /// <summary>
        /// Metadata attributes
        /// </summary>
        public static Dictionary<string, MetadataAttribute> Metadata { get { return s_metadata; } }
    }
}
