/*
 * Per-agent totals: counts are ints and accumulated or maximum times are doubles, all zero on a
 * new instance.
 */
namespace IvrReportsService.Model.Reports
{
    public class AgentReportData
    {
        public int TotalCallsNum { get; set; }
        public int TotalAnsweredNum { get; set; }
        public double TotalAnsweredTime { get; set; }
        public double TotalTalkTime { get; set; }
        public double TotalAbandonedTime { get; set; }
        public double MaxAnswerTime { get; set; }
        public int TotalTransferredNum { get; set; }
        public int TotalAbandonedNum { get; set; }
        public int TotalQueueMissedNum { get; set; }
    }
}
