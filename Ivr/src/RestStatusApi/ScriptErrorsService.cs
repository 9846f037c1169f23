/*
 * Serves GET /status/scriptErr. The handler resolves the Application from the container, takes
 * every entry from its ScriptErrorLogger, and copies each entry field by field into a
 * ScriptErrorLogEntryDto. The result goes into a response that also carries the DTO's metadata
 * map. The static constructor builds that map once from the Metadata attributes, and every
 * response references the same dictionary.
 */
using Ivr.Scripting;
using NLog;
using ServiceStack.Common.Web;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ivr.RestStatusApi
{
    //========================================================================
    class ScriptErrorLogEntryDto
    {
        [Metadata(FriendlyName = "Error time", Description = "Error time", IsDebug = false)]
        public DateTime Time { get; set; }

        [Metadata(FriendlyName = "Node Name", Description = "Node Name", IsDebug = false)]
        public String NodeName { get; set; }

        [Metadata(FriendlyName = "Node ID", Description = "Node ID", IsDebug = false)]
        public String NodeId { get; set; }

        [Metadata(FriendlyName = "Session ID", Description = "Session ID", IsDebug = false)]
        public String SessionId { get; set; }

        [Metadata(FriendlyName = "Error", Description = "Error", IsDebug = false)]
        public String ErrorText { get; set; }

        [Metadata(FriendlyName = "Error Details", Description = "Error Details", IsDebug = false)]
        public String ErrorDetails { get; set; }

        private static Dictionary<string, MetadataAttribute> s_metadata;

        static ScriptErrorLogEntryDto()
        {
            // GetCurrentMethod inside the static constructor resolves to this class, so the map
            // describes these properties. It is built once, on first use of the type.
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
    class GetScriptErrorsResponse : IHasResponseStatus
    {
        /// <summary>
        /// Part of IHasResponseStatus, which gives ServiceStack a place to report errors in the
        /// response.
        /// </summary>
        public ResponseStatus ResponseStatus { get; set; }
        public List<ScriptErrorLogEntryDto> Errors { get; set; }
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    [Route("/status/scriptErr", "GET", 
           Summary = "Get recent script errors")]
    class GetScriptErrorsRequest : IReturn<GetScriptErrorsResponse> { }

    //========================================================================
    class ScriptErrorsService : Service
    {
        /// <summary>
        /// Entries keep the order in which GetAllEntries returned them, and an empty array yields
        /// an empty Errors list.
        /// </summary>
        private GetScriptErrorsResponse PrepareResponse(ScriptErrorLogEntry[] loggerEntries)
        {
            GetScriptErrorsResponse response = new GetScriptErrorsResponse();
            // The shared static map is handed out as is, so changing it through a response would
            // change it for all later responses.
            response.Metadata = ScriptErrorLogEntryDto.Metadata;
            response.Errors = new List<ScriptErrorLogEntryDto>(loggerEntries.Length);
            foreach (ScriptErrorLogEntry e in loggerEntries)
            {
                var entryDto = new ScriptErrorLogEntryDto
                {
                    Time = e.Time,
                    NodeName = e.NodeName,
                    NodeId = e.NodeId,
                    SessionId = e.SessionId,
                    ErrorText = e.ErrorText,
                    ErrorDetails = e.ErrorDetails
                };

                response.Errors.Add(entryDto);
            }
            return response;
        }

        public GetScriptErrorsResponse Get(GetScriptErrorsRequest request)
        {
            // Application must be registered in the ServiceStack container for this to resolve.
            Application app = this.TryResolve<Application>();
            ScriptErrorLogEntry[] allEntries = app.ScriptErrorLogger.GetAllEntries();
            return PrepareResponse(allEntries);
        }
    }
}
