/*
 * Extends the queue response with a workflow, a holiday and a business-hour record.
 */
using Ivr.ServiceModel.Types;

namespace Ivr.DbServices
{
    public class WorkflowResponse : QueueResponse
    {
        public WorkFlow Workflow { get; set; }
        public Holiday Holiday { get; set; }
        public BuisnessHour BuisnessHour { get; set; }
    }
}
