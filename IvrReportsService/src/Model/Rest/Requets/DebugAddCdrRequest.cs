/*
 * Request body for the addDummyCdr debug endpoint, passed unchanged to CdrReports.AddDummyCdrs; it
 * carries counts and names, a date range, maximum times and ratios for the generated records.
 */
using System;

namespace IvrReportsService.Model.Rest.Requets
{
    public class DebugAddCdrRequest
    {
        public int NumOfCdrs { get; set; }
        public string QueueName { get; set; }
        public int NumOfQueues { get; set; }
        public string AgentName { get; set; }
        public int NumOfAgents { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int MaxQueueWaitTime { get; set; }
        public int MaxQueueAnswerTime { get; set; }
        public int MaxAgentTalkTime { get; set; }
        public int MaxAbandonedTime { get; set; }
        public int TransferCallRatio { get; set; }
        public int AbandonedCallRatio { get; set; }
        public int DisconnectDuringRingRatio { get; set; }

        /// <summary>
        /// Parameterless so the body binder can create it; properties the body leaves out stay 0,
        /// null or default DateTime.
        /// </summary>
        public DebugAddCdrRequest()
        {
        }
    }
}
