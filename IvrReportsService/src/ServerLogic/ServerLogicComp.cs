/*
 * Ties the CdrReports singleton to the service lifecycle: Start initialises it and Stop disposes
 * it, logging before and after each call. ServerLogicDefs holds the shared report file name
 * templates, the cache folder name and the CSV header lines.
 */
using IvrReportsService.Config;
using NLog;

namespace IvrReportsService.ServerLogic
{
    public class ServerLogicComp : IAppComponent
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        #region Construction
        public ServerLogicComp()
        {
        }
        #endregion Construction

        #region IAppComponent

        public string Name
        {
            get { return "Server Logic"; }
        }

        public void Start()
        {
            log.Info("Starting server logic ");
            CdrReports.Instance.Init();
            log.Info("Server logic started");
        }

        public void Stop()
        {
            log.Info("Stop server logic ");
            CdrReports.Instance.Dispose();
            log.Info("Server logic stoped");
        }
        #endregion IAppComponent
    }
    internal class ServerLogicDefs
    {
        /// <summary>
        /// Each template takes one argument at {0} through string.Format, e.g.
        /// CdrReportNameTemplate with "x" gives CdrReport_x.csv.
        /// </summary>
        public static string QueueReportNameTemplate = "QueueReport_{0}.json";
        public static string AgentsReportNameTemplate = "AgentsReport_{0}.json";
        public static string AgentsPresenceReportNameTemplate = "AgentsPresenceReport_{0}.json";
        public static string CdrReportNameTemplate = "CdrReport_{0}.csv";
        public static string AgentPresenceCdrNameTemplate = "AgentPresenceCdr_{0}.csv";
        public static string ReportCacheFolder = "Reports";
        /// <summary>
        /// Twelve comma-separated columns, while the presence header below has three; CSV rows
        /// written under either header need the same column order to line up.
        /// </summary>
        public static string CdrCsvHeader = "QueueName, CallerUri, AcdAgent, CalledAgents, CallStartTime, CallEndTime, Add2QueueTime, AgentRingTime, AgentAnswerTime, IsQueue, HasTransfered, TerminationReason";
        public static string CdrPresenceCsvHeader = "ChangedStateTime, NewState, TimeInState";
    }
}
