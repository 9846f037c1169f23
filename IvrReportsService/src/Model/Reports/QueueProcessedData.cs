/*
 * Totals held as values in QueueReportData's map: call counts by outcome as ints and accumulated
 * or maximum times as doubles, all zero on a new instance.
 */
namespace IvrReportsService.Model.Reports
{
    public class QueueProcessedData
    {
        public int TotalCallNum { get; set; }
        public int TotalAnsweredNum { get; set; }
        public int TotalAbandonedNum { get; set; }
        public int TotalTimeoutNum { get; set; }
        public int TotalTransderredNum { get; set; }
        public double TotalCallTime { get; set; }
        public double TotalWaitTime { get; set; }
        public double TotalAnswerTime { get; set; }
        public double TotalAbendonedTime { get; set; }
        public double TotalTalkTime { get; set; }
        public double MaxAnswerTime { get; set; }
    }
}
