/*
 * Declares the transfer object for aggregate call and session counters. It holds incoming,
 * established and active counts, outgoing attempts split by outcome, and summed durations for
 * outgoing calls and sessions. Each field's display name and description sit in a Metadata
 * attribute. The static constructor passes the class to RestStatusApiHelper.InitMetadata once and
 * keeps the resulting dictionary for the static Metadata property.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using ServiceStack.Common;
using ServiceStack.Common.Extensions;
using NLog;
using Ivr.Platform;


namespace Ivr.RestStatusApi
{
    // =====================
    // common objects
    // =====================
    class TotalCallSessionCountersDto
    {
        /// <summary>
        /// Filled once per process before the type is first used, so every caller of Metadata
        /// receives the same dictionary instance.
        /// </summary>
        private static Dictionary<string, MetadataAttribute> s_metadata = null;

        static TotalCallSessionCountersDto()
        {
            // Within a static constructor the declaring type of the current method is
            // TotalCallSessionCountersDto, so the helper is given this class's Type.
            s_metadata = RestStatusApiHelper.InitMetadata(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// None of these attributes sets IsDebug, unlike ActivityHistoryEntryDto.Seq, so they keep
        /// the attribute's default for it.
        /// </summary>
        [Metadata(FriendlyName = "Total in calls", Description = "Total incoming calls")]
        public int TotalInCallsReceived { get; set; }

        [Metadata(FriendlyName = "Total in calls answered", Description = "Total incoming calls answered")]
        public int TotalInCallsAnswered { get; set; }

        [Metadata(FriendlyName = "Total current established calls", Description = "Total current established calls")]
        public int AllInCallsEstablishedCurrent { get; set; }

        [Metadata(FriendlyName = "Total current active sessions", Description = "Total current active sessions")]
        public int AllSessionsActiveCurrent { get; set; }

        [Metadata(FriendlyName = "Total out calls initiated", Description = "Total outgoing calls initiated")]
        public int TotalOutCallsTry { get; set; }

        [Metadata(FriendlyName = "Total out calls answered", Description = "Total outgoing calls that were answered")]
        public int TotalOutCallsAnswered { get; set; }

        [Metadata(FriendlyName = "Total out calls timeout", Description = "Total out calls failed due to timeout")]
        public int TotalOutCallsTimeout { get; set; }

        /// <summary>
        /// Counts outgoing calls ended by the IVR itself, shown to clients under the name canceled.
        /// </summary>
        [Metadata(FriendlyName = "Total out calls canceled", Description = "Total out calls failed due to IVR cancel")]
        public int TotalOutCallsTerminatedLocally { get; set; }

        [Metadata(FriendlyName = "Total out calls fails", Description = "Total out calls failed due to error")]
        public int TotalOutCallsFail { get; set; }

        [Metadata(FriendlyName = "Total out calls duration", Description = "Total outgoing calls duration")]
        public TimeSpan TotalOutCallsDuration { get; set; }

        [Metadata(FriendlyName = "Total sessions duration", Description = "sessions duration. A session includes an incoming call and a optionally an outgoing call to an agent or a transfer destination")]
        public TimeSpan TotalSessionsDuration { get; set; }

        public static Dictionary<string, MetadataAttribute> Metadata
        {
            get { return s_metadata; }
        }
    }
}
