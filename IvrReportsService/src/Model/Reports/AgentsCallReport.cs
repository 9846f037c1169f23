/*
 * Wraps a list of AgentCallsProcessedRecord that the constructor creates empty, so records can be
 * added without a null check.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;

namespace IvrReportsService.Model.Reports
{
    public class AgentsCallReport
    {
        public List<AgentCallsProcessedRecord> agentCalls;
        public AgentsCallReport()
        {
            agentCalls = new List<AgentCallsProcessedRecord>();
        }
    }
}
