/*
 * Request body for the addDummyPresence debug endpoint, passed unchanged to
 * CdrReports.AddDummyPresences with a record count, agent settings, a date range and a ratio.
 */
using System;

namespace IvrReportsService.Model.Rest.Requets
{
    public class DebugAddPresenceRequest
    {
        public int NumOfRecords { get; set; }
        public string AgentName { get; set; }
        public int NumOfAgents { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int OfflineScenarioRatio { get; set; }
        public DebugAddPresenceRequest()
        {
        }
    }
}
