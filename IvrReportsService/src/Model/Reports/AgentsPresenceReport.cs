/*
 * Wraps a list of AgentPresenceProcessedRecord that the constructor creates empty, so records can
 * be added without a null check.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;

namespace IvrReportsService.Model.Reports
{
    public class AgentsPresenceReport
    {
        public List<AgentPresenceProcessedRecord> agentPresences;
        public AgentsPresenceReport()
        {
            agentPresences = new List<AgentPresenceProcessedRecord>();
        }
    }
}
