/*
 * Carries two lists of QueueCallsProcessedRecord, one hourly and one daily, both created empty by
 * the constructor so records can be appended without null checks.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;

namespace IvrReportsService.Model.Reports
{
    public class QueuesCallReport
    {
        public List<QueueCallsProcessedRecord> queueHourlyCalls;
        public List<QueueCallsProcessedRecord> queueDailyCalls;
        public QueuesCallReport()
        {
            queueHourlyCalls = new List<QueueCallsProcessedRecord>();
            queueDailyCalls = new List<QueueCallsProcessedRecord>();
        }
    }
}
