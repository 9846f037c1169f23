/*
 * Holds QueueProcessedData totals keyed by an int, in a map the constructor creates empty so
 * entries can be added straight away.
 */
using System.Collections.Generic;

namespace IvrReportsService.Model.Reports
{
    public class QueueReportData
    {
        public Dictionary<int, QueueProcessedData> ReportByHoursMap { get; set; }
        public QueueReportData()
        {
            ReportByHoursMap = new Dictionary<int, QueueProcessedData>();
        }
    }
}
