/*
 * Exposes memory and object-tracking diagnostics. GET /status/liveref reports the managed heap
 * size, measured after letting the runtime collect, in bytes and KB. When
 * IsMaxWeakReferenceEnabled is set in configuration, it also returns the tracker's cumulative
 * insert and remove counts and each live WeakReferenceTracker entry as a DTO. POST
 * /status/liveref/gc forces GC.Collect and returns the heap size before and after it. Both
 * handlers log at Info level. The entry DTO's metadata map is built once by its static constructor
 * and shared by all responses.
 */
using Ivr.Common.Config;
using Ivr.ServiceModel.Operations;
using Ivr.Util;
using NLog;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ivr.RestStatusApi
{
    //========================================================================
    class WeakReferenceEntryDto
    {
        /// <summary>
        /// Every field here is flagged IsDebug, so clients that hide debug fields will hide this
        /// whole table.
        /// </summary>
        [Metadata(FriendlyName = "Index", Description = "Insert index", IsDebug = true)]
        public int Index { get; set; }

        [Metadata(FriendlyName = "Object type", Description = "Object type", IsDebug = true)]
        public String ObjType { get; set; }

        [Metadata(FriendlyName = "Object ID", Description = "Object ID", IsDebug = true)]
        public String Id { get; set; }

        [Metadata(FriendlyName = "Insert Time", Description = "Insert Time", IsDebug = true)]
        public DateTime InsertTime { get; set; }

        [Metadata(FriendlyName = "Duration", Description = "Duration", IsDebug = true)]
        public TimeSpan Duration { get; set; }

        private static Dictionary<string, MetadataAttribute> s_metadata;

        static WeakReferenceEntryDto()
        {
            s_metadata = RestStatusApiHelper.InitMetadata(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        public static Dictionary<string, MetadataAttribute> Metadata
        {
            get
            {
                return s_metadata;
            }
        }
    }

    //========================================================================
    class GetWeakReferenceStatusResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public Int64 TotalMemory { get; set; }
        public Int64 TotalKMemory { get; set; }
        public Int32 TotalInserts { get; set; }
        public Int32 TotalRemoves { get; set; }
        public List<WeakReferenceEntryDto> WeakReferenceList { get; set; }
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }

    }

    [Route("/status/liveref", "GET", 
           Summary = "Get all live tracked weak references")]
    class GetAllWeakReferenceStatusRequest : IReturn<GetWeakReferenceStatusResponse> { }

    //========================================================================

    class WeakReferenceStatusGcResponse : IHasResponseStatus, INoChangeDb
    {
        public ResponseStatus ResponseStatus { get; set; }
        public Int64 TotalMemoryBefore { get; set; }
        public Int64 TotalKMemoryBefore { get; set; }
        public Int64 TotalMemoryAfter { get; set; }
        public Int64 TotalKMemoryAfter { get; set; }
    }

    [Route("/status/liveref/gc", "POST", 
           Summary = "Force garbage collect")]
    class WeakReferenceStatusGcRequest : IReturn<WeakReferenceStatusGcResponse> { }

    //========================================================================
    class WeakReferenceStatusService : Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
         
        public GetWeakReferenceStatusResponse Get(GetAllWeakReferenceStatusRequest request)
        {
            var response = new GetWeakReferenceStatusResponse();
            response.Metadata = WeakReferenceEntryDto.Metadata;
            // Passing true lets the runtime collect before measuring, so every GET can trigger a
            // garbage collection.
            var totalMem = GC.GetTotalMemory(true);
            response.TotalMemory = totalMem;
            // Integer division truncates, e.g. 1,500,000 bytes gives 1464 KB.
            response.TotalKMemory = totalMem / 1024;
            log.Info("Total memory KB: {0}", response.TotalKMemory);
            // When tracking is disabled, TotalInserts and TotalRemoves stay 0 and
            // WeakReferenceList stays null.
            if (AppConfig.Instance.SystemRestrictedConfig.IsMaxWeakReferenceEnabled)
            {
                IEnumerable<WeakReferenceTrackerEntry> allEntries = WeakReferenceTracker.GetAllLiveEntries();
                // These are cumulative counters, so TotalInserts minus TotalRemoves is not the
                // same as the number of entries listed.
                response.TotalInserts = WeakReferenceTracker.InsertCount;
                response.TotalRemoves = WeakReferenceTracker.RemoveCount;
                response.WeakReferenceList = 
                    new List<WeakReferenceEntryDto>(allEntries.Count());
                foreach (WeakReferenceTrackerEntry e in allEntries)
                {
                    var entryDto = new WeakReferenceEntryDto
                    {
                        Index = e.Index, 
                        ObjType = e.ObjType, 
                        Id = e.Id, 
                        InsertTime = e.InsertTime, 
                        Duration = e.Duration
                    };

                    response.WeakReferenceList.Add(entryDto);
                }
            }

            return response;
        }
        public WeakReferenceStatusGcResponse Post(WeakReferenceStatusGcRequest request)
        {
            log.Info("Forcing GC from web");
            // Measured with false, so the before and after figures bracket only the explicit
            // collection.
            var totalMemBefore = GC.GetTotalMemory(false);
            // GC.Collect does not wait for finalizers, so objects waiting for finalization can
            // still be counted in the after figure.
            GC.Collect();
            var totalMemAfter = GC.GetTotalMemory(false);

            // The KB fields use the same truncating division as the GET handler.
            return new WeakReferenceStatusGcResponse { 
                TotalMemoryBefore = totalMemBefore, 
                TotalKMemoryBefore = totalMemBefore / 1024, 
                TotalMemoryAfter = totalMemAfter, 
                TotalKMemoryAfter = totalMemAfter / 1024
            };
        }
    }
}
