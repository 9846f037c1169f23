/*
 * Response wrapper whose Queues map holds untyped values under string keys, created empty by the
 * constructor.
 */
using System.Collections.Generic;

namespace IvrReportsService.Model.Rest.Responses
{
    public class QueueReportResponse
    {
        public Dictionary<string, object> Queues { get; set; }
        public QueueReportResponse()
        {
            Queues = new Dictionary<string, object>();
        }
    }
}
