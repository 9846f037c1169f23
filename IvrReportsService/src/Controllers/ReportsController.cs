/*
 * Report endpoints under api/reports; each is a POST whose body is a ReportRequest date range and
 * each delegates to the CdrReports singleton. GetCdr returns the CDR records themselves, while the
 * other actions return only a string from CdrReports naming a generated report or CSV file. Work
 * runs synchronously and is wrapped in a completed task; on any exception ThrowErrorResponse
 * replies with the exception's HResult as errcode and "reports" as method.
 */
using IvrReportsService.Model.Rest.Requets;
using IvrReportsService.ServerLogic;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using FaxAlarmsManager.WebServerForACS.Validation;

namespace IvrReportsService.Controllers
{
    [RoutePrefix("api/reports")]
    public class ReportsController : BaseController
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        public ReportsController () : base ("reports")
        {
        }
        /// <summary>
        /// Returns the records rather than a file name, so Web API serializes the whole list into
        /// the response body.
        /// </summary>
        [HttpPost]
        [Route("cdr", Name = "GetCdr")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<IEnumerable<Ivr.ServiceModel.Types.CallDetailedRecord>> GetCdr([FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get CDR");
            // Remains null only on the failure path, which never reaches the return because
            // ThrowErrorResponse throws; on success AsEnumerable hands back the list itself.
            List<Ivr.ServiceModel.Types.CallDetailedRecord> cdrList = null;
            try
            {
                cdrList = CdrReports.Instance.GetCdrReports(report);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get CDR " + ex.Message);
            }
            return Task.FromResult(cdrList.AsEnumerable());
        }
        [HttpPost]
        [Route("cdrFile", Name = "GetCdrFile")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<string> GetCdrFile([FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get CDR file");
            string cdrFileName = null;
            try
            {
                // Only the name string goes back to the caller; this action does not send the file
                // contents.
                cdrFileName = CdrReports.Instance.GetCdrFile(report);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get CDR file" + ex.Message);
            }
            return Task.FromResult(cdrFileName);
        }
        [HttpPost]
        [Route("queuesReportFile", Name = "GetQueuesReportFile")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<string> GetQueuesReportFile([FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get Queues report file");
            string reportFileName = null;
            try
            {
                // The false argument is passed as-is to CdrReports, which decides what it
                // controls; the agents and agents presence actions below pass it the same way.
                reportFileName = CdrReports.Instance.GetQueuesReportFile(report, false);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get Queues report file" + ex.Message);
            }
            return Task.FromResult(reportFileName);
        }
        [HttpPost]
        [Route("agentsReportFile", Name = "GetAgentsReportFile")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<string> GetAgentsReportFile([FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get Agents report file");
            string reportFileName = null;
            try
            {
                reportFileName = CdrReports.Instance.GetAgentsReportFile(report, false);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get Agents report file" + ex.Message);
            }
            return Task.FromResult(reportFileName);
        }
        [HttpPost]
        [Route("agentsPresenceFile", Name = "GetAgentsPresenceFile")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<string> GetAgentsPresenceFile([FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get Agents presence file");
            string reportFileName = null;
            try
            {
                reportFileName = CdrReports.Instance.GetAgentsPresenceReportFile(report, false);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get Agents presence file" + ex.Message);
            }
            return Task.FromResult(reportFileName);
        }
        /// <summary>
        /// {agent} is a path segment bound through FromUri, so a POST to
        /// api/reports/agentPresenceCdrFile/agent1 passes "agent1" to CdrReports together with the
        /// body's date range.
        /// </summary>
        [HttpPost]
        [Route("agentPresenceCdrFile/{agent}", Name = "GetAgentPresenceCdrFile")]
        [ValidateModel]
        [CheckModelForNull]
        [AllowAnonymous]
        public Task<string> GetAgentPresenceCdrFile([FromUri] string agent, [FromBody] ReportRequest report)
        {
            log.Info("ReportsController: Going to get Agent presence CDR file");
            string cdrFileName = null;
            try
            {
                cdrFileName = CdrReports.Instance.GetAgentPresenceCdrFile(agent, report);
            }
            catch (Exception ex)
            {
                ThrowErrorResponse(ex.HResult, "Failed get Agent presence cdr file" + ex.Message);
            }
            return Task.FromResult(cdrFileName);
        }
    }
}
