/*
 * Serves activity-log history over three GET routes and turns logger entries into transfer objects
 * for the reply. Each request class picks a route. The matching Get overload resolves the
 * Application from the service container and asks its ActivityLogger for one of three sets: all
 * entries, one session's entries, or a sequence range. It then passes the array to
 * PrepareResponse, which builds one ActivityHistoryEntryDto per entry. The DTO's field metadata is
 * built once in its static constructor and is attached to every response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using ServiceStack.Common;
using NLog;
using Ivr.Platform;


namespace Ivr.RestStatusApi
{
    // =====================
    // common objects
    // =====================
    class ActivityHistoryEntryDto
    {
        /// <summary>
        /// Filled once by the static constructor and handed out by reference, so every response
        /// points at the same dictionary.
        /// </summary>
        private static Dictionary<string, MetadataAttribute> s_metadata = null;

        static ActivityHistoryEntryDto()
        {
            // Inside a static constructor GetCurrentMethod().DeclaringType is
            // ActivityHistoryEntryDto itself, so the helper is given this class's Type.
            s_metadata = RestStatusApiHelper.InitMetadata(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Only this field is flagged IsDebug; every other field of the entry is marked false.
        /// </summary>
        [Metadata(FriendlyName = "Activity sequence number", Description = "Activity sequence number", IsDebug = true)]
        public int Seq { get; set; }

        [Metadata(FriendlyName = "Activity time", Description = "Activity time", IsDebug = false)]
        public DateTime ActivityTime { get; set; }

        [Metadata(FriendlyName = "Time from start", Description = "Time from session start", IsDebug = false)]
        public TimeSpan TimeFromStart { get; set; }

        [Metadata(FriendlyName = "Session ID", Description = "Session ID", IsDebug = false)]
        public string SessionId { get; set; }

        [Metadata(FriendlyName = "Activity Type", Description = "Activity Type", IsDebug = false)]
        public Ivr.ProgressEvent.ProgressEventType ActivityType { get; set; }

        [Metadata(FriendlyName = "Activity Data", Description = "A dictionary of event data types and values. Zero or more entries are returned", IsDebug = false)]
        public Dictionary<Ivr.ProgressEvent.ProgressDataType, Object> ActivityData { get; set; }
        public static Dictionary<string, MetadataAttribute> Metadata
        {
            get { return s_metadata; }
        }
    }

    [Route("/status/history", "GET", Summary = "Get all history")]
    class GetAllHistoryStatus : IReturn<GetHistoryStatusResponse>
    {
    }

    [Route("/status/history/{SessionId}", "GET", Summary = "Get specific call history")]
    class GetSessionHistoryStatus : IReturn<GetHistoryStatusResponse>
    {
        public string SessionId { get; set; }
    }

    /// <summary>
    /// Seq and Count are bound from the two path segments; which entries fall in the range is left
    /// to the logger's GetFilteredRangeEntries.
    /// </summary>
    [Route("/status/history/{Seq}/{Count}", "GET", Summary = "Get 'Count' history items starting from Seq (or higher)")]
    class GetHistoryRangeStatus : IReturn<GetHistoryStatusResponse>
    {
        public int Seq { get; set; }
        public int Count { get; set; }
    }

    class GetHistoryStatusResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<ActivityHistoryEntryDto> History { get; set; }
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }


    class HistoryStatusService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Shared by all three Get overloads; an empty array yields an empty History list, not
        /// null, with Metadata still set.
        /// </summary>
        GetHistoryStatusResponse PrepareResponse(ActivityLogEntry[] loggerEntries)
        {
            GetHistoryStatusResponse response = new GetHistoryStatusResponse();
            response.Metadata = ActivityHistoryEntryDto.Metadata;
            // Capacity is preset to the entry count because exactly one DTO is added per logger
            // entry.
            response.History = new List<ActivityHistoryEntryDto>(loggerEntries.Length);
            foreach (var loggerEntry in loggerEntries)
            {
                // SessionId and the event fields come from the nested ActivityData; the event
                // dictionary is assigned by reference, so the response shares the logger entry's
                // dictionary.
                ActivityHistoryEntryDto item = new ActivityHistoryEntryDto()
                {
                    Seq = loggerEntry.Seq,
                    ActivityTime = loggerEntry.ActivityTime,
                    TimeFromStart = loggerEntry.TimeFromStart,
                    SessionId = loggerEntry.ActivityData.SessionId,
                    ActivityType = loggerEntry.ActivityData.EventData.EventType,
                    ActivityData = loggerEntry.ActivityData.EventData.EventData,
                };
                response.History.Add(item);
            }
            return response;
        }

        public GetHistoryStatusResponse Get(GetAllHistoryStatus request)
        {
            // TryResolve fetches the Application registered in the service container, and the
            // history comes from its ActivityLogger.
            var loggerEntries = TryResolve<Application>().ActivityLogger.GetAllEntries();
            return PrepareResponse(loggerEntries);
        }

        public GetHistoryStatusResponse Get(GetSessionHistoryStatus request)
        {
            var loggerEntries = TryResolve<Application>().ActivityLogger.GetFilteredEntries(request.SessionId);
            return PrepareResponse(loggerEntries);
        }

        public GetHistoryStatusResponse Get(GetHistoryRangeStatus request)
        {
            var loggerEntries = TryResolve<Application>().ActivityLogger.GetFilteredRangeEntries(request.Seq, request.Count);
            return PrepareResponse(loggerEntries);
        }
    }
}
