/*
 * Builds call-center reports from call detail records and agent presence records held in a
 * MongoDB-backed service, and runs a daily job that recalculates yesterday's reports and ages out
 * old data. Callers get one shared instance and call Init to start the database service and the
 * timer before requesting reports. Each report method locks the shared sync object and streams
 * records from the service through a private callback. The callback collects the records,
 * aggregates them in dictionaries or writes them to a file, and the method returns the data or a
 * file path. Range reports are cached as JSON files named after their range. The daily run also
 * stores its processed results, so later requests can be answered from them when the raw range
 * yields nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ivr.MongoDbServices;
using IvrReportsService.Config;
using IvrReportsService.Model.Reports;
using NLog;

using System.Timers;
using Ivr.ServiceModel.Types;
using IvrReportsService.Model.Rest.Requets;
using System.IO;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;

using Newtonsoft.Json;

namespace IvrReportsService.ServerLogic
{
    public class CdrReports : IDisposable
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Holds the single shared instance; volatile so the unlocked null check in Instance sees a
        /// fully published object created on another thread.
        /// </summary>
        private static volatile CdrReports _instance = null;
        /// <summary>
        /// One lock object guards creating the instance, Dispose and every report method, so
        /// reports run one at a time and never overlap with shutdown.
        /// </summary>
        private static object _syncRoot = new Object();

        /// <summary>
        /// Matches any single character that is not allowed in a file name; temp report names pass
        /// through it before being joined into a path.
        /// </summary>
        private Regex _illegalInFileName;
        /// <summary>
        /// Daily timer: each elapsed run stops it, and SetNextTimer sets a new interval and
        /// restarts it.
        /// </summary>
        private System.Timers.Timer _reportTimer;
        /// <summary>
        /// Null until Init runs, so every report or debug method needs Init to have been called
        /// first.
        /// </summary>
        private MongoDbService _mongoDbServices;

        public CdrReports()
        {
            // The timer is created here but not started; Init starts it through SetNextTimer.
            _reportTimer = new System.Timers.Timer();
            _reportTimer.Elapsed += new ElapsedEventHandler(ScheduleTasks_Elapsed);

            // Puts the escaped invalid characters inside square brackets to form one character
            // class, compiled because it is reused for every temp file name.
            _illegalInFileName = new Regex(string.Format("[{0}]", Regex.Escape(new string(Path.GetInvalidFileNameChars()))), RegexOptions.Compiled);
        }

        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from creating two instances.
        /// </summary>
        public static CdrReports Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncRoot)
                    {
                        if (_instance == null)
                        {
                            try
                            {
                                log.Info(",CdrReports: Starting...");
                                _instance = new CdrReports();
                            }
                            catch (Exception ex)
                            {
                                // The failure is logged and rethrown; _instance stays null, so the
                                // next access tries to construct again.
                                log.FatalException("CdrReports: Error", ex);
                                throw;
                            }
                        }
                    }
                }

                return _instance;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Stops the database service and tears down the timer under the same lock the report
        /// methods take, so it waits for a running report to finish.
        /// </summary>
        public void Dispose()
        {
            lock (_syncRoot)
            {
                if (_mongoDbServices != null)
                {
                    _mongoDbServices.Stop();
                }

                if (_reportTimer != null)
                {
                    _reportTimer.Stop();
                    // Detaches the handler before disposing so the timer holds no reference back
                    // to this instance.
                    _reportTimer.Elapsed -= new ElapsedEventHandler(ScheduleTasks_Elapsed);
                    _reportTimer.Dispose();
                    // Nulling the field makes a second Dispose skip the timer block.
                    _reportTimer = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Init should be called before usage
        /// </summary>
        public void Init()
        {
            // Creates and starts the database service from configuration; must run once before any
            // report method, and a failure here reaches the caller.
            _mongoDbServices = new MongoDbService(AppConfig.Instance.MongoDBConfig);
            _mongoDbServices.Start();

            // Arms the daily job; if the configured schedule time can't be parsed, this throws out
            // of Init.
            SetNextTimer();
        }

        /// <summary>
        /// Returns all CDRs in the requested range as a list. The service calls GetCdr once per
        /// record with reportData as state, so the list is filled by the callback before the
        /// blocking wait below returns.
        /// </summary>
        public List<CallDetailedRecord> GetCdrReports(ReportRequest report)
        {
            List<CallDetailedRecord> reportData = new List<CallDetailedRecord>();
            log.Info(",CdrReports: GetCdrReports starting");
            lock (_syncRoot)
            {
                // The async service call runs on a pool thread and the caller blocks on GetResult,
                // so this method stays synchronous; the bool the service returns is discarded
                // here.
                Task.Run(async () =>
                {
                    return await _mongoDbServices.ProcessAcdReportRange(report.StartDate, report.EndDate, GetCdr, reportData);
                }).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            log.Info(",CdrReports: GetCdrReports ended");

            // An empty list is returned when the range holds no records.
            return reportData;
        }

        /// <summary>
        /// Writes every CDR in the range as a CSV row to a fresh temp file and returns that file's
        /// path; files in the cache folder are later removed by the daily cache age-out.
        /// </summary>
        public string GetCdrFile(ReportRequest report)
        {
            // Temp names use the current millisecond and second, so this file is separate from the
            // cached range files the report methods reuse.
            string filePath = BuildReportTempFilePath(ServerLogicDefs.CdrReportNameTemplate);
            log.Info(",CdrReports: GetCdrFile starting");
            lock (_syncRoot)
            {
                // The writer is passed to the service as callback state; the using block closes
                // and flushes it only after the blocking wait has written every row.
                using (StreamWriter file = new StreamWriter(filePath))
                {
                    // Header row first, then one row per CDR from WriteCdrToFile.
                    file.WriteLine(ServerLogicDefs.CdrCsvHeader);
                    Task.Run(async () =>
                    {
                        return await _mongoDbServices.ProcessAcdReportRange(report.StartDate, report.EndDate, WriteCdrToFile, file);
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            log.Info(",CdrReports: GetCdrFile ended");

            return filePath;
        }

        /// <summary>
        /// Returns the path of a JSON file with hourly and daily queue statistics for the range. A
        /// cached file is reused unless the range reaches today or this is the daily run. Otherwise
        /// raw CDRs are aggregated per queue and hour, or, when none are found, stored daily
        /// records are loaded instead. The daily run also writes its daily records to the database.
        /// </summary>
        public string GetQueuesReportFile(ReportRequest report, bool bIsDailyAutoProcess)
        {
            log.Info(",CdrReports: GetQueuesReportFile starting");
            // The path depends only on the template and the two range bounds, so a repeated
            // request for the same range hits the same cache file.
            string sFilePath = BuildReportFilePath(ServerLogicDefs.QueueReportNameTemplate, report.StartDate, report.EndDate);
            Dictionary<string, QueueReportData> reportData = new Dictionary<string, QueueReportData>();
            lock (_syncRoot)
            {
                //check if file already on disk
                if (File.Exists(sFilePath))
                {
                    // need to recalculate only for a report that reaches today
                    if (bIsDailyAutoProcess || report.EndDate.Date >= DateTime.Now.Date)
                    {
                        // A report whose range ends today or later may still gain calls, and the
                        // daily run always recalculates, so the old file is removed before
                        // rebuilding.
                        File.Delete(sFilePath);
                        log.Info(",CdrReports: GetQueuesReportFile file {0} exists - need to delete it", sFilePath);
                    }
                    else
                    {
                        log.Info(",CdrReports: GetQueuesReportFile file {0} exists - no need to generete", sFilePath);
                        // A range that ended before today is treated as final, so the cached file
                        // is returned without touching the database.
                        return sFilePath;
                    }
                }
                // ParseQueueCdr fills reportData keyed by queue name, each entry holding per-hour
                // totals.
                ConfiguredTaskAwaitable<bool> task = Task.Run(async () =>
                {
                    return await _mongoDbServices.ProcessAcdReportRange(report.StartDate, report.EndDate, ParseQueueCdr, reportData);
                }).ConfigureAwait(false);
                // A failed collection throws when bIsDailyAutoProcess is false; the daily run
                // carries on with whatever was gathered so the rest of its job still runs.
                if (!task.GetAwaiter().GetResult() && !bIsDailyAutoProcess)
                {
                    throw new Exception(" parse acd calls data failed.");
                }
                log.Info(",CdrReports: GetQueuesReportFile complete collect and process");

                // Every record in this report is stamped with the start day, even when the range
                // spans several days.
                DateTime reportDate = report.StartDate.Date.ToLocalTime();
                QueuesCallReport processedReport = new QueuesCallReport();
                // Each queue yields one record per hour that had calls, plus one daily record
                // built by summing those hours.
                if (reportData.Count > 0)
                {
                    foreach (KeyValuePair<string, QueueReportData> queueData in reportData)
                    {
                        // A fresh accumulator per queue, so daily totals never mix queues.
                        QueueProcessedData dailyData = new QueueProcessedData();
                        foreach (KeyValuePair<int, QueueProcessedData> queueData2 in queueData.Value.ReportByHoursMap)
                        {
                            AddQueueHourlyDataToReport(queueData.Key, queueData2.Key, queueData2.Value, processedReport, reportDate);
                            AddQueueHourlyDataToDailySummary(queueData2.Value, dailyData);
                        }

                        // Added after the hour loop, when dailyData holds the sum of every hour
                        // for this queue.
                        AddQueueDailySummaryToReport(queueData.Key, dailyData, processedReport, reportDate);
                    }
                }
                else
                {
                    // take the data from mongoDB
                    Task.Run(async () =>
                    {
                        // No raw CDRs matched, so previously stored daily queue records for the
                        // range are loaded; only queueDailyCalls is filled in this case and the
                        // hourly list stays empty.
                        return await _mongoDbServices.ProcessQueueCallsProcessedRange(report.StartDate, report.EndDate, ParseQueueCallsProcessed, processedReport);
                    }).GetAwaiter().GetResult();
                }

                // Overwrites the cache file for this range with the whole report serialized as
                // JSON.
                PrintQueueCdrToJsonFile(processedReport, sFilePath);

                // insert to mongo db
                if (bIsDailyAutoProcess)
                {
                    // Only the daily records are stored; hourly records exist only in the file.
                    InsertQueueCallsProcessedToDB(processedReport.queueDailyCalls);
                }
            }
            log.Info(",CdrReports: GetQueuesReportFile ended");
            return sFilePath;
        }

        /// <summary>
        /// Returns the path of a JSON file with per-agent call statistics for the range, following
        /// the same cache, rebuild and fallback rules as the queue report but with one record per
        /// agent and no hourly split.
        /// </summary>
        public string GetAgentsReportFile(ReportRequest report, bool bIsDailyAutoProcess)
        {
            log.Info(",CdrReports: GetAgentsReportFile starting");
            // Same cache naming as the queue report but with the agents template, so the two
            // reports for one range use different files.
            string sFilePath = BuildReportFilePath(ServerLogicDefs.AgentsReportNameTemplate, report.StartDate, report.EndDate);
            Dictionary<string, AgentReportData> reportData = new Dictionary<string, AgentReportData>();
            lock (_syncRoot)
            {
                //check if file already on disk
                if (File.Exists(sFilePath))
                {
                    // need to recalculate only for a report that reaches today
                    if (bIsDailyAutoProcess || report.EndDate.Date >= DateTime.Now.Date)
                    {
                        // The range may still be open or this is the daily recalculation, so the
                        // file is rebuilt.
                        File.Delete(sFilePath);
                        log.Info(",CdrReports: GetAgentsReportFile file {0} exists - need to delete it", sFilePath);
                    }
                    else
                    {
                        log.Info(",CdrReports: GetAgentsReportFile file {0} exists - no need to generete", sFilePath);

                        // The range has ended and a cached file exists, so it is reused as is.
                        return sFilePath;
                    }
                }

                // ParseAgentCdr fills reportData keyed by agent name, counting both calls an agent
                // handled and calls offered to it through CalledAgents.
                ConfiguredTaskAwaitable<bool> task = Task.Run(async () =>
                {
                    return await _mongoDbServices.ProcessAcdReportRange(report.StartDate, report.EndDate, ParseAgentCdr, reportData);
                }).ConfigureAwait(false);

                // Only requests with bIsDailyAutoProcess false throw on failure; the daily run
                // continues so its later steps are not skipped.
                if (!task.GetAwaiter().GetResult() && !bIsDailyAutoProcess)
                {
                    throw new Exception(" parse acd calls data failed.");
                }

                AgentsCallReport resultReport = new AgentsCallReport();
                // Every agent record gets the start day as its date.
                DateTime reportDate = report.StartDate.Date.ToLocalTime();
                if (reportData.Count > 0)
                {
                    foreach (KeyValuePair<string, AgentReportData> agentData in reportData)
                    {
                        // One record per agent key, including agents that appear only through
                        // missed offers and so have zero handled calls.
                        AddAgentDailyDataToReport(agentData.Key, agentData.Value, resultReport, reportDate);
                    }
                }
                else
                {
                    // take the data from mongoDB
                    Task.Run(async () =>
                    {
                        // With no raw CDRs, stored daily agent records for the range are loaded
                        // straight into the report's list.
                        return await _mongoDbServices.ProcessAgentsCallsProcessedRange(report.StartDate, report.EndDate, ParseAgentCallsProcessed, resultReport);
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                log.Info(",CdrReports: GetAgentsReportFile complete collect and process");
                // The file holds the whole report object as JSON and replaces any previous
                // content.
                PrintAgentCdrToJsonFile(resultReport, sFilePath);
                // insert to mongo db
                if (bIsDailyAutoProcess)
                {
                    // Persists each agent record so later requests for this day can fall back to
                    // them.
                    InsertAgentCallsProcessedToDB(resultReport.agentCalls);
                }
            }
            log.Info(",CdrReports: GetAgentsReportFile ended");
            return sFilePath;
        }

        /// <summary>
        /// Returns the path of a JSON file with per-agent time totals for each presence state.
        /// Unlike the other report methods, any exception inside is logged and turned into a null
        /// return, so callers must handle null and the daily run does not stop at this step.
        /// </summary>
        public string GetAgentsPresenceReportFile(ReportRequest report, bool bIsDailyAutoProcess)
        {
            log.Info(",CdrReports: GetAgentsPresenceReportFile starting");
            // Cache file name built from the presence template and the range, as for the other
            // reports.
            string sFilePath = BuildReportFilePath(ServerLogicDefs.AgentsPresenceReportNameTemplate, report.StartDate, report.EndDate);
            lock (_syncRoot)
            {
                try
                {
                    //check if file already on disk
                    if (File.Exists(sFilePath))
                    {
                        // need to recalculate only for a report that reaches today
                        if (bIsDailyAutoProcess || report.EndDate.Date >= DateTime.Now.Date)
                        {
                            // Open range or daily run: the cached presence file is removed and
                            // rebuilt.
                            File.Delete(sFilePath);
                            log.Info(",CdrReports: GetAgentsPresenceReportFile file {0} exists - need to delete it", sFilePath);
                        }
                        else
                        {
                            log.Info(",CdrReports: GetAgentsPresenceReportFile file {0} exists - no need to generete", sFilePath);
                            // This return happens inside the try and the lock; the cached path is
                            // handed back unchanged.
                            return sFilePath;
                        }
                    }
                    // Keyed by agent URI; each value accumulates seconds spent in each presence
                    // state across the whole range.
                    Dictionary<string, AgentPresenceProcessedRecord> reportData = new Dictionary<string, AgentPresenceProcessedRecord>();
                    ConfiguredTaskAwaitable<bool> task = Task.Run(async () =>
                    {
                        return await _mongoDbServices.ProcessAgentsPresenceReportRange(report.StartDate, report.EndDate, ParseAgentPresenceCdr, reportData);
                    }).ConfigureAwait(false);

                    // The thrown exception is caught below, so a failed collection here also ends
                    // as a logged null return.
                    if (!task.GetAwaiter().GetResult() && !bIsDailyAutoProcess)
                    {
                        throw new Exception(" parse acd presence data failed.");
                    }

                    // An empty map means no raw presence records matched, so stored processed
                    // records for the range are summed per agent instead.
                    if (reportData.Count == 0)
                    {
                        // take the data from mongoDB
                        log.Info(",CdrReports: GetAgentsPresenceReportFile - take the data from PresenceProcessed table");

                        Task.Run(async () =>
                        {
                            return await _mongoDbServices.ProcessAgentsPresenceProcessedRange(report.StartDate, report.EndDate, ParseAgentPresenceProcessed, reportData);
                        }).ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    log.Info(",CdrReports: GetAgentsPresenceReportFile complete collect and process");

                    // Writes the map's values as a list inside an AgentsPresenceReport object.
                    PrintAgentPresenceToJsonFile(reportData, sFilePath);
                    // insert to mongo db
                    if (bIsDailyAutoProcess)
                    {
                        // Stores one processed record per agent dated yesterday, so later requests
                        // for that day can fall back to it.
                        InsertAgentPresenceProcessedToDB(reportData);
                    }
                }
                catch (Exception ex)
                {
                    log.ErrorException($",CdrReports: GetAgentsPresenceReportFile create report for {sFilePath} fails ", ex);
                    // Null tells the caller the report could not be built.
                    return null;
                }
            }
            log.Info(",CdrReports: GetAgentsPresenceReportFile ended");
            return sFilePath;
        }

        /// <summary>
        /// Writes one agent's raw presence changes in the range to a fresh temp CSV file and
        /// returns its path.
        /// </summary>
        public string GetAgentPresenceCdrFile(string agent, ReportRequest report)
        {
            log.Info(",CdrReports: GetAgentPresenceCdrFile {0} starting", agent);
            // The agent string becomes part of the file name after characters invalid in file
            // names are stripped, such as ':' on Windows.
            string filePath = BuildReportTempFilePath(ServerLogicDefs.AgentPresenceCdrNameTemplate, agent);
            lock (_syncRoot)
            {
                using (StreamWriter file = new StreamWriter(filePath))
                {
                    // Header row first; each later row comes from WriteAgentPresenceCdrToFile.
                    file.WriteLine(ServerLogicDefs.CdrPresenceCsvHeader);
                    Task.Run(async () =>
                    {
                        // Each matching record arrives in WriteAgentPresenceCdrToFile with this
                        // writer as state; the file is closed after the wait completes.
                        return await _mongoDbServices.ProcessAgentPresenceCdrRange(agent, report.StartDate, report.EndDate, WriteAgentPresenceCdrToFile, file);
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            log.Info(",CdrReports: GetAgentPresenceCdrFile{0} ended", agent);
            return filePath;
        }

        /// <summary>
        /// Debug helper that inserts NumOfCdrs synthetic queue calls with random times inside the
        /// requested range. Every ratio field must be at least 1, since each is a modulo divisor
        /// and zero would throw DivideByZeroException.
        /// </summary>
        public void AddDummyCdrs(DebugAddCdrRequest debugRequest)
        {
            // Span of the range; call start offsets are whole minutes within it.
            TimeSpan d = debugRequest.EndDate - debugRequest.StartDate;
            int trasnsferNum = 0;
            int abandonedNum = 0;
            int disconnectNum = 0;
            Random rand = new Random();
            for (int i = 0; i < debugRequest.NumOfCdrs; i++)
            {
                CallDetailedRecord cdr = new CallDetailedRecord();
                // The upper bound of rand.Next is exclusive, so offsets run from zero to one
                // minute less than the span; a span under a minute always gives zero.
                TimeSpan offset = new TimeSpan(0, rand.Next(0, (int)d.TotalMinutes), 0);
                cdr.CallStartTime = debugRequest.StartDate + offset;
                cdr.Add2QueueTime = cdr.CallStartTime.AddSeconds(1);
                // The counter starts at zero, so the first call and every AbandonedCallRatio-th
                // one after it are abandoned in queue; with a ratio of 4, calls 0, 4, 8 and so on
                // never reach an agent.
                if ((abandonedNum++ % debugRequest.AbandonedCallRatio) != 0)
                {
                    // Agent suffix runs from 1 to NumOfAgents because the upper bound of Next is
                    // exclusive.
                    cdr.AcdAgent = $"{debugRequest.AgentName}{rand.Next(1, debugRequest.NumOfAgents + 1)}";
                    cdr.AgentRingTime = cdr.Add2QueueTime.AddSeconds(rand.Next(0, debugRequest.MaxQueueWaitTime));
                    // Of the calls that rang an agent, the first and every
                    // DisconnectDuringRingRatio-th one end while ringing without an answer.
                    if ((disconnectNum++ % debugRequest.DisconnectDuringRingRatio) != 0)
                    {
                        cdr.AgentAnswerTime = cdr.AgentRingTime.AddSeconds(rand.Next(0, debugRequest.MaxQueueAnswerTime));
                        cdr.CallEndTime = cdr.AgentAnswerTime.AddSeconds(rand.Next(0, debugRequest.MaxAgentTalkTime));
                        // Among answered calls, the first and every TransferCallRatio-th one are
                        // marked transferred.
                        cdr.HasTransfered = (trasnsferNum++ % debugRequest.TransferCallRatio) == 0;
                        cdr.TerminationReason = CallStateTransitionReason.ConnectedLocally;
                    }
                    else
                    {
                        // Ends while ringing: AgentAnswerTime keeps its default value, which the
                        // parsers read as not answered.
                        cdr.CallEndTime = cdr.AgentRingTime.AddSeconds(rand.Next(0, debugRequest.MaxQueueAnswerTime));
                        cdr.TerminationReason = CallStateTransitionReason.CalleeDisconnected;
                    }
                }
                else
                {
                    // Abandoned in queue: no agent, ring or answer time is set.
                    cdr.CallEndTime = cdr.Add2QueueTime.AddSeconds(rand.Next(0, debugRequest.MaxAbandonedTime));
                    cdr.TerminationReason = CallStateTransitionReason.CalleeDisconnected;
                }
                // Queue suffix runs from 1 to NumOfQueues.
                cdr.QueueName = $"{debugRequest.QueueName}{rand.Next(1, debugRequest.NumOfQueues + 1)}";
                long caller = rand.Next(0, 1000000);
                int area = rand.Next(1, 10);
                // One area digit from 1 to 9 followed by a zero-padded six-digit number; area 3
                // and caller 4521 give "3004521".
                cdr.CallerUri = $"{area}{caller:D6}";
                cdr.IsQueue = true;
                // Random prefix padded to four digits plus the loop index, for example "0042_7";
                // the index keeps ids distinct within one call.
                cdr.SessionId = $"{rand.Next(1, 999):D4}_{i}";
                _mongoDbServices.AddCdr(cdr);
            }
        }

        /// <summary>
        /// Debug helper that inserts synthetic presence changes for NumOfAgents agents over each
        /// day of the range, either as one full-day offline record or as a run of short state
        /// changes filling the day.
        /// </summary>
        public void AddDummyPresences(DebugAddPresenceRequest debugRequest)
        {
            TimeSpan d = debugRequest.EndDate - debugRequest.StartDate;
            int scenarionNum = 0;
            int scenarionIndex = 0;
            Random rand = new Random();
            // Fixed cycle of states that the non-offline scenario steps through in order.
            PresenceAvailability[] stateArray = new PresenceAvailability[7]
                {PresenceAvailability.Offline,
                    PresenceAvailability.Online,
                    PresenceAvailability.Busy,
                    PresenceAvailability.Online,
                    PresenceAvailability.Busy,
                    PresenceAvailability.Away,
                    PresenceAvailability.Offline
                };
            // Compares against the fractional day count, so a 2.5-day range produces days 0, 1 and
            // 2; each day starts at StartDate's time of day plus i days.
            for (int i = 0; i < d.TotalDays; i++)
            {
                DateTime date = debugRequest.StartDate.AddDays(i);
                for (int j = 0; j < debugRequest.NumOfAgents; j++)
                {
                    // The counter is shared across days and agents, so the first agent-day and
                    // every OfflineScenarioRatio-th one after it is a full offline day; the ratio
                    // must be at least 1.
                    if ((scenarionNum++ % debugRequest.OfflineScenarioRatio) == 0)
                    {
                        AgentPresenceRecord presenceRecord = new AgentPresenceRecord();
                        // Stamped at the last second of the day.
                        presenceRecord.ChangedStateTime = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59);
                        presenceRecord.NewState = PresenceAvailability.Offline;
                        // 86400 seconds, a full day, all counted as offline.
                        presenceRecord.TimeInState = 86400;
                        presenceRecord.AgentUri = $"{debugRequest.AgentName}{j + 1}";
                        _mongoDbServices.AddAgentPresence(presenceRecord);
                    }
                    else
                    {
                        // Seconds left to fill in this day; the chunks below add up to exactly
                        // 86399.
                        double timeLeft = 86399;
                        DateTime present = date;
                        while (timeLeft > 0)
                        {
                            AgentPresenceRecord presenceRecord = new AgentPresenceRecord();
                            // scenarionIndex is shared across agents and days, so each agent picks
                            // up the state cycle where the previous one stopped.
                            presenceRecord.NewState = stateArray[scenarionIndex++];
                            // Each state lasts 2 to 599 seconds.
                            presenceRecord.TimeInState = rand.Next(2, 600);
                            presenceRecord.AgentUri = $"{debugRequest.AgentName}{j + 1}";
                            // The last chunk is clipped so the total never passes the day's
                            // budget; with 100 seconds left and a draw of 250, the record gets 100
                            // and the loop ends.
                            if (timeLeft < presenceRecord.TimeInState)
                            {
                                presenceRecord.TimeInState = timeLeft;
                            }
                            present = present.AddSeconds(presenceRecord.TimeInState);
                            // ChangedStateTime is the end of the interval, since present is
                            // advanced before it is stored.
                            presenceRecord.ChangedStateTime = present;
                            _mongoDbServices.AddAgentPresence(presenceRecord);
                            timeLeft -= presenceRecord.TimeInState;
                            // Wraps the index back to 0 after the seventh state.
                            scenarionIndex %= stateArray.Length;
                        }
                    }
                }
            }
        }

        // acd processed reports handling 

        private bool GetCdr(object report, CallDetailedRecord cdr)
        {
            // Callback for GetCdrReports: casts the state back to the list and appends the record;
            // it returns true for every record.
            List<CallDetailedRecord> cdrList = (List<CallDetailedRecord>)report;
            cdrList.Add(cdr);

            return true;
        }

        private bool WriteCdrToFile(object report, CallDetailedRecord cdr)
        {
            // Callback for GetCdrFile: writes one CSV row per CDR to the writer passed as state.
            StreamWriter file = (StreamWriter)report;
            // CalledAgents are joined with '|' so the list stays in one column, an absent list
            // gives an empty field, and every time is written in local time.
            string cdrString =  $"{cdr.QueueName}," +
                                $"{cdr.CallerUri}," +
                                $"{cdr.AcdAgent}," +
                                $"{(cdr.CalledAgents != null ? String.Join("|", cdr.CalledAgents.ToArray()) : "")}," +
                                $"{cdr.CallStartTime.ToLocalTime()}," +
                                $"{cdr.CallEndTime.ToLocalTime()}," +
                                $"{cdr.Add2QueueTime.ToLocalTime()}," +
                                $"{cdr.AgentRingTime.ToLocalTime()}," +
                                $"{cdr.AgentAnswerTime.ToLocalTime()}," +
                                $"{cdr.IsQueue}," +
                                $"{cdr.HasTransfered}," +
                                $"{cdr.TerminationReason.ToString()}";

            file.WriteLine(cdrString);
            return true;

        }
        
        /// <summary>
        /// Callback for the queue report: adds one CDR to the totals for its queue and the local
        /// hour its call started, creating either level on first sight. Example: queued one second
        /// after a 10:00:00 start, ringing at 10:00:31, answered at 10:00:36 and ended at 10:05:36
        /// adds 336 s call time, 30 s wait, 5 s answer and 300 s talk to hour 10.
        /// </summary>
        private bool ParseQueueCdr(object report, CallDetailedRecord cdr)
        {
            Dictionary<string, QueueReportData> queueDataMap = (Dictionary<string, QueueReportData>)report;
            if (!queueDataMap.TryGetValue(cdr.QueueName, out QueueReportData queueData))
            {
                queueData = new QueueReportData();
                queueDataMap.Add(cdr.QueueName, queueData);
            }

            Dictionary<int, QueueProcessedData> queueDataByHour = queueData.ReportByHoursMap;
            // Hour key is 0 to 23 in local time, so calls are grouped by the local hour they
            // started in.
            if (!queueDataByHour.TryGetValue(cdr.CallStartTime.ToLocalTime().Hour, out QueueProcessedData queueHourlyData))
            {
                queueHourlyData = new QueueProcessedData();
                queueDataByHour.Add(cdr.CallStartTime.ToLocalTime().Hour, queueHourlyData);
            }

            queueHourlyData.TotalCallNum++;

            // A default DateTime has zero ticks, so a call that was never answered keeps Ticks at
            // zero and takes the else branch.
            if (cdr.AgentAnswerTime.Ticks != 0)
            {
                // all answered calls
                TimeSpan callDuration = TimeSpan.FromTicks(cdr.CallEndTime.Ticks - cdr.CallStartTime.Ticks);
                // Call time runs from call start to call end, so it includes queue and ring time.
                queueHourlyData.TotalCallTime += callDuration.TotalSeconds;
                queueHourlyData.TotalAnsweredNum++;

                // Wait time is the time in queue before an agent started ringing.
                TimeSpan waitDuration = TimeSpan.FromTicks(cdr.AgentRingTime.Ticks - cdr.Add2QueueTime.Ticks);
                queueHourlyData.TotalWaitTime += waitDuration.TotalSeconds;

                TimeSpan answerDuration = TimeSpan.FromTicks(cdr.AgentAnswerTime.Ticks - cdr.AgentRingTime.Ticks);
                queueHourlyData.TotalAnswerTime += answerDuration.TotalSeconds;
                // MaxAnswerTime tracks the longest ring-to-answer time seen in this hour.
                if (queueHourlyData.MaxAnswerTime < answerDuration.TotalSeconds)
                {
                    queueHourlyData.MaxAnswerTime = answerDuration.TotalSeconds;
                }

                TimeSpan talkDuration = TimeSpan.FromTicks(cdr.CallEndTime.Ticks - cdr.AgentAnswerTime.Ticks);
                queueHourlyData.TotalTalkTime += talkDuration.TotalSeconds;
                if (cdr.HasTransfered)
                {
                    queueHourlyData.TotalTransderredNum++;
                }
            }
            else
            {
                // Unanswered calls count their time from entering the queue to the end of the
                // call.
                TimeSpan abondendedDuration = TimeSpan.FromTicks(cdr.CallEndTime.Ticks - cdr.Add2QueueTime.Ticks);
                queueHourlyData.TotalAbendonedTime += abondendedDuration.TotalSeconds;
                // A callee disconnect counts as abandoned; any other termination reason counts as
                // a timeout.
                if (cdr.TerminationReason == CallStateTransitionReason.CalleeDisconnected)
                {
                    queueHourlyData.TotalAbandonedNum++;
                }
                else
                {
                    queueHourlyData.TotalTimeoutNum++;
                }
            }

            return true;
        }

        /// <summary>
        /// Callback for the agent report. Every name in CalledAgents gets one missed offer; the
        /// call itself is then charged to AcdAgent, if set, as answered or abandoned. Example:
        /// answered 5 s after ringing and ended 300 s later adds 5 to answered time and 300 to talk
        /// time.
        /// </summary>
        private bool ParseAgentCdr(object report, CallDetailedRecord cdr)
        {
            Dictionary<string, AgentReportData> agentDataMap = (Dictionary<string, AgentReportData>)report;
            if (cdr.CalledAgents != null)
            {
                // Runs before the AcdAgent check, so offers are counted even for calls no agent
                // handled.
                foreach (string agent in cdr.CalledAgents)
                {
                    if (!agentDataMap.TryGetValue(agent, out AgentReportData agentMissData))
                    {
                        // new agent
                        agentMissData = new AgentReportData();
                        agentDataMap.Add(agent, agentMissData);
                    }
                    agentMissData.TotalQueueMissedNum++;
                }
            }

            if (cdr.AcdAgent == null)
            {
                // No handling agent: the missed offers above are kept and false is returned to the
                // service.
                return false;
            }

            if (!agentDataMap.TryGetValue(cdr.AcdAgent, out AgentReportData agentData))
            {
                // new agent
                agentData = new AgentReportData();
                agentDataMap.Add(cdr.AcdAgent, agentData);
            }

            agentData.TotalCallsNum++;

            // Answered when AgentAnswerTime is not the default value.
            if (cdr.AgentAnswerTime.Ticks != 0)
            {
                // all answered calls
                agentData.TotalAnsweredNum++;

                TimeSpan answeredDuration = TimeSpan.FromTicks(cdr.AgentAnswerTime.Ticks - cdr.AgentRingTime.Ticks);
                agentData.TotalAnsweredTime += answeredDuration.TotalSeconds;
                if (agentData.MaxAnswerTime < answeredDuration.TotalSeconds)
                {
                    agentData.MaxAnswerTime = answeredDuration.TotalSeconds;
                }

                TimeSpan talkDuration = TimeSpan.FromTicks(cdr.CallEndTime.Ticks - cdr.AgentAnswerTime.Ticks);
                agentData.TotalTalkTime += talkDuration.TotalSeconds;

                if (cdr.HasTransfered)
                {
                    agentData.TotalTransferredNum++;
                }
            }
            else
            {
                agentData.TotalAbandonedNum++;

                // Unanswered calls count from when the agent started ringing to the end of the
                // call.
                TimeSpan abondendedDuration = TimeSpan.FromTicks(cdr.CallEndTime.Ticks - cdr.AgentRingTime.Ticks);
                agentData.TotalAbandonedTime += abondendedDuration.TotalSeconds;
            }

            return true;
        }

        /// <summary>
        /// Callback for raw presence records: adds each record's TimeInState, in seconds, to the
        /// total for the state the agent entered, keyed by agent URI. The first record for an agent
        /// sets its presenceDate, so a multi-day range still yields one summed entry per agent.
        /// States not listed in the switch add nothing.
        /// </summary>
        private bool ParseAgentPresenceCdr(object report, AgentPresenceRecord presenceCdr)
        {
            Dictionary<string, AgentPresenceProcessedRecord> presenceDataMap = (Dictionary<string, AgentPresenceProcessedRecord>)report;
            if (!presenceDataMap.TryGetValue(presenceCdr.AgentUri, out AgentPresenceProcessedRecord agentData))
            {
                // new agent
                agentData = new AgentPresenceProcessedRecord();
                agentData.agent = presenceCdr.AgentUri;
                agentData.presenceDate = presenceCdr.ChangedStateTime.Date;
                presenceDataMap.Add(presenceCdr.AgentUri, agentData);
            }

            switch (presenceCdr.NewState)
            {
                case PresenceAvailability.Away:
                    agentData.totalTimeAway += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.BeRightBack:
                    agentData.totalTimeBeRightBack += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.Busy:
                    agentData.totalTimeBusy += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.DoNotDisturb:
                    agentData.totalTimeDnd += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.IdleBusy:
                    agentData.totalTimeIdleBusy += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.IdleOnline:
                    agentData.totalTimeIdleOnline += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.Offline:
                    agentData.totalTimeOffline += presenceCdr.TimeInState;
                    break;
                case PresenceAvailability.Online:
                    agentData.totalTimeOnline += presenceCdr.TimeInState;
                    break;
                default: break;
            }
            return true;

        }

        /// <summary>
        /// Callback for stored queue records: appends each to the daily list, the only list these
        /// records are loaded into.
        /// </summary>
        private bool ParseQueueCallsProcessed(object report, QueueCallsProcessedRecord callProcessedCdr)
        {
            QueuesCallReport queueReport = (QueuesCallReport)report;
            queueReport.queueDailyCalls.Add(callProcessedCdr);

            return true;
        }

        /// <summary>
        /// Callback for stored agent records: appends each to the report's list unchanged.
        /// </summary>
        private bool ParseAgentCallsProcessed(object report, AgentCallsProcessedRecord callProcessedCdr)
        {
            AgentsCallReport agentReport = (AgentsCallReport)report;
            agentReport.agentCalls.Add(callProcessedCdr);

            return true;
        }

        /// <summary>
        /// Callback for stored presence records, merging them per agent into the same map the raw
        /// presence path fills.
        /// </summary>
        private bool ParseAgentPresenceProcessed(object report, AgentPresenceProcessedRecord presenceProcessedCdr)
        {
            Dictionary<string, AgentPresenceProcessedRecord> presenceDataMap = (Dictionary<string, AgentPresenceProcessedRecord>)report;
            // Stored records for the same agent, for example from a range of more than one day,
            // are summed into the first entry for that agent.
            if (presenceDataMap.TryGetValue(presenceProcessedCdr.agent, out AgentPresenceProcessedRecord agentData))
            {
                agentData.totalTimeAway += presenceProcessedCdr.totalTimeAway;
                agentData.totalTimeBeRightBack += presenceProcessedCdr.totalTimeBeRightBack;
                agentData.totalTimeBusy += presenceProcessedCdr.totalTimeBusy;
                agentData.totalTimeDnd += presenceProcessedCdr.totalTimeDnd;
                agentData.totalTimeIdleBusy += presenceProcessedCdr.totalTimeIdleBusy;
                agentData.totalTimeIdleOnline += presenceProcessedCdr.totalTimeIdleOnline;
                agentData.totalTimeOffline += presenceProcessedCdr.totalTimeOffline;
                agentData.totalTimeOnline += presenceProcessedCdr.totalTimeOnline;
                return true;
            }
            // The first record for an agent is stored itself, so later records for that agent are
            // added into this object.
            presenceDataMap.Add(presenceProcessedCdr.agent, presenceProcessedCdr);
            return true;

        }

        /// <summary>
        /// Callback for GetAgentPresenceCdrFile: one row per presence change with local change
        /// time, new state and seconds in state, separated by comma and space.
        /// </summary>
        private bool WriteAgentPresenceCdrToFile(object report, AgentPresenceRecord cdr)
        {
            StreamWriter file = (StreamWriter)report;
            string strCdr = string.Format("{0}, {1}, {2}", cdr.ChangedStateTime.ToLocalTime().ToString(), cdr.NewState, cdr.TimeInState);
            file.WriteLine(strCdr);
            return true;
        }

        private bool PrintQueueCdrToCsvFile(Dictionary<string, QueueReportData> reportData, string sFilePath)
        {
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.WriteLine("Queue, Hour, Num Calls, Num Answer, Num Abandoned, % Abandoned, Num Transferred, % Transferred, Avg Total Call, Avg Wait Time, Avg Answer Time, Avg Talk Time, Avg Abandoned Time, Max Answer Time");
                foreach (KeyValuePair<string, QueueReportData> queueData in reportData)
                {
                    foreach (KeyValuePair<int, QueueProcessedData> queueData2 in queueData.Value.ReportByHoursMap)
                    {
                        PrintQueueHourlyDataToFile(queueData.Key, queueData2.Key, queueData2.Value, file);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Serializes the whole queue report, hourly and daily lists, into the file, replacing any
        /// earlier content.
        /// </summary>
        private bool PrintQueueCdrToJsonFile(QueuesCallReport processedReport, string sFilePath)
        {
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.Write(JsonConvert.SerializeObject(processedReport));
            }
            return true;
        }

        private bool PrintQueueHourlyDataToFile(string queueName, int hour, QueueProcessedData hourlyData, StreamWriter file)
        {
            double avgTotalCall = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalCallTime / (float)hourlyData.TotalAnsweredNum : 0;
            string stringData = string.Format("{0},{1},{2},{3},{4},{5:0.00},{6},{7:0.00},{8:0.00},{9:0.00},{10:0.00},{11:0.00},{12:0.00},{13}",
                                              queueName,
                                              hour,
                                              hourlyData.TotalCallNum,
                                              hourlyData.TotalAnsweredNum,
                                              hourlyData.TotalAbandonedNum,
                                              hourlyData.TotalCallNum != 0 ? hourlyData.TotalAbandonedNum * 100 / hourlyData.TotalCallNum : 0,
                                              hourlyData.TotalTransderredNum,
                                              hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalTransderredNum * 100 / hourlyData.TotalAnsweredNum : 0,
                                              avgTotalCall,
                                              hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalWaitTime / hourlyData.TotalAnsweredNum : 0,
                                              hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalAnswerTime / hourlyData.TotalAnsweredNum : 0,
                                              hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalTalkTime / hourlyData.TotalAnsweredNum : 0,
                                              hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalAbendonedTime / hourlyData.TotalAnsweredNum : 0,
                                              hourlyData.MaxAnswerTime);
            file.WriteLine(stringData);
            return true;
        }

        /// <summary>
        /// Turns one queue hour's totals into a stored-format record. Counts and the abandoned
        /// ratio are always set; the averages, transferred ratio and max answer time are set only
        /// when the hour has answer time above zero, otherwise they keep their defaults. The
        /// abandoned average divides by abandoned calls, the other averages by answered calls.
        /// </summary>
        private bool AddQueueHourlyDataToReport(string queueName, int hour, QueueProcessedData hourlyData, QueuesCallReport report, DateTime reportDate)
        {
            QueueCallsProcessedRecord hourlyCall = new QueueCallsProcessedRecord();

            hourlyCall.queue = queueName;
            hourlyCall.callDate = reportDate;
            hourlyCall.hour = hour;
            hourlyCall.numCalls = hourlyData.TotalCallNum;
            hourlyCall.numAnswer = hourlyData.TotalAnsweredNum;
            hourlyCall.numAbandoned = hourlyData.TotalAbandonedNum;
            hourlyCall.ratioAbandoned = hourlyData.TotalCallNum != 0 ? (hourlyData.TotalAbandonedNum * 100 / hourlyData.TotalCallNum) : 0;
            hourlyCall.numTransferred = hourlyData.TotalTransderredNum;
            if (hourlyData.TotalAnswerTime > 0)
            {
                hourlyCall.ratioTransferred = hourlyData.TotalAnsweredNum != 0 ? (hourlyData.TotalTransderredNum * 100 / hourlyData.TotalAnsweredNum) : 0;
                hourlyCall.avgTotalCall = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalCallTime / (float)hourlyData.TotalAnsweredNum : 0;
                hourlyCall.avgWaitTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalWaitTime / hourlyData.TotalAnsweredNum : 0;
                hourlyCall.avgAnswerTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalAnswerTime / hourlyData.TotalAnsweredNum : 0;
                hourlyCall.avgTalkTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalTalkTime / hourlyData.TotalAnsweredNum : 0;
                hourlyCall.avgAbandonedTime = hourlyData.TotalAbandonedNum != 0 ? hourlyData.TotalAbendonedTime / hourlyData.TotalAbandonedNum : 0;
                hourlyCall.maxAnswerTime = hourlyData.MaxAnswerTime;
            }
            report.queueHourlyCalls.Add(hourlyCall);
            return true;
        }

        /// <summary>
        /// Builds the per-queue daily record from the summed hours with hour set to 0; unlike the
        /// hourly record, every average is filled in, each falling back to 0 when its divisor is
        /// zero.
        /// </summary>
        private bool AddQueueDailySummaryToReport(string queueName, QueueProcessedData hourlyData, QueuesCallReport report, DateTime reportDate)
        {
            QueueCallsProcessedRecord dailyCall = new QueueCallsProcessedRecord();

            dailyCall.queue = queueName;
            dailyCall.callDate = reportDate;
            dailyCall.hour = 0;
            dailyCall.numCalls = hourlyData.TotalCallNum;
            dailyCall.numAnswer = hourlyData.TotalAnsweredNum;
            dailyCall.numAbandoned = hourlyData.TotalAbandonedNum;
            dailyCall.ratioAbandoned = hourlyData.TotalCallNum != 0 ? (hourlyData.TotalAbandonedNum * 100 / hourlyData.TotalCallNum) : 0;
            dailyCall.numTransferred = hourlyData.TotalTransderredNum;
            dailyCall.ratioTransferred = hourlyData.TotalAnsweredNum != 0 ? (hourlyData.TotalTransderredNum * 100 / hourlyData.TotalAnsweredNum) : 0;
            dailyCall.avgTotalCall = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalCallTime / (float)hourlyData.TotalAnsweredNum : 0;
            dailyCall.avgWaitTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalWaitTime / hourlyData.TotalAnsweredNum : 0;
            dailyCall.avgAnswerTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalAnswerTime / hourlyData.TotalAnsweredNum : 0;
            dailyCall.avgTalkTime = hourlyData.TotalAnsweredNum != 0 ? hourlyData.TotalTalkTime / hourlyData.TotalAnsweredNum : 0;
            dailyCall.avgAbandonedTime = hourlyData.TotalAbandonedNum != 0 ? hourlyData.TotalAbendonedTime / hourlyData.TotalAbandonedNum : 0;
            dailyCall.maxAnswerTime = hourlyData.MaxAnswerTime;
            report.queueDailyCalls.Add(dailyCall);
            return true;
        }

        /// <summary>
        /// Adds one hour's totals into the day's accumulator and keeps the larger of the two
        /// maximum answer times.
        /// </summary>
        private bool AddQueueHourlyDataToDailySummary(QueueProcessedData hourlyData, QueueProcessedData dailyData)
        {
            dailyData.TotalCallNum += hourlyData.TotalCallNum;
            dailyData.TotalAnsweredNum += hourlyData.TotalAnsweredNum;
            dailyData.TotalAbandonedNum += hourlyData.TotalAbandonedNum;
            dailyData.TotalTransderredNum += hourlyData.TotalTransderredNum;
            dailyData.TotalCallTime += hourlyData.TotalCallTime;
            dailyData.TotalWaitTime += hourlyData.TotalWaitTime;
            dailyData.TotalAnswerTime += hourlyData.TotalAnswerTime;
            dailyData.TotalTalkTime += hourlyData.TotalTalkTime;
            dailyData.TotalAbendonedTime += hourlyData.TotalAbendonedTime;
            if (hourlyData.MaxAnswerTime > dailyData.MaxAnswerTime)
            {
                dailyData.MaxAnswerTime = hourlyData.MaxAnswerTime;
            }
            return true;
        }

        /// <summary>
        /// Stamps every daily queue record with yesterday's date before storing it, matching the
        /// range the daily run processes.
        /// </summary>
        private bool InsertQueueCallsProcessedToDB(List<QueueCallsProcessedRecord> reportData)
        {
            DateTime date = DateTime.Today.AddDays(-1);
            foreach (QueueCallsProcessedRecord cdr in reportData)
            {
                cdr.callDate = date;
                _mongoDbServices.AddQueueCallProcessed(cdr);
            }
            return true;
        }

        /// <summary>
        /// Same as the queue insert: each agent record gets yesterday's date and is stored one at a
        /// time.
        /// </summary>
        private bool InsertAgentCallsProcessedToDB(List<AgentCallsProcessedRecord> reportData)
        {
            DateTime date = DateTime.Today.AddDays(-1);
            foreach (AgentCallsProcessedRecord cdr in reportData)
            {
                cdr.agentDate = date;
                _mongoDbServices.AddAgentCallsProcessed(cdr);
            }
            return true;
        }

        private bool PrintAgentCdrToCsvFile(Dictionary<string, AgentReportData> reportData, string sFilePath)
        {
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.WriteLine("Agent, Num Calls, Num Answered, Num Transferred, % Transferred Calls, Num Abandoned, % Abandonded Calls, Num Missed, Avg Answer Time, Avg Talk Time, Avg Abandonded Time, Max Answer Time");
                foreach (KeyValuePair<string, AgentReportData> agentData in reportData)
                {
                    PrintAgentDailyDataToFile(agentData.Key, agentData.Value, file);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes the agent report object as JSON, replacing the file's earlier content.
        /// </summary>
        private bool PrintAgentCdrToJsonFile(AgentsCallReport resultReport, string sFilePath)
        {
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.Write(JsonConvert.SerializeObject(resultReport));
            }
            return true;
        }

        private bool PrintAgentDailyDataToFile(string agentName, AgentReportData agentData, StreamWriter file)
        {
            string fileData = string.Format("{0},{1},{2},{3},{4:0.00},{5},{6:0.00},{7},{8:0.00},{9:0.00},{10:0.00},{11}",
                                            agentName,
                                            agentData.TotalCallsNum,
                                            agentData.TotalAnsweredNum,
                                            agentData.TotalTransferredNum,
                                            agentData.TotalAnsweredNum != 0 ? agentData.TotalTransferredNum * 100 / agentData.TotalAnsweredNum : 0,
                                            agentData.TotalAbandonedNum,
                                            agentData.TotalCallsNum != 0 ? agentData.TotalAbandonedNum * 100 / agentData.TotalCallsNum : 0,
                                            agentData.TotalQueueMissedNum,
                                            agentData.TotalAnsweredNum != 0 ? (agentData.TotalAnsweredTime / agentData.TotalAnsweredNum) : 0,
                                            agentData.TotalAnsweredNum != 0 ? (agentData.TotalTalkTime / agentData.TotalAnsweredNum) : 0,
                                            agentData.TotalAbandonedNum != 0 ? (agentData.TotalAbandonedTime / agentData.TotalAbandonedNum) : 0,
                                            agentData.MaxAnswerTime);
            file.WriteLine(fileData);
            return true;
        }

        /// <summary>
        /// Converts one agent's totals into a daily record. The transfer ratio uses answered calls
        /// and the abandoned ratio uses all handled calls; the abandoned average divides by
        /// abandoned calls; each falls back to 0 when its divisor is zero.
        /// </summary>
        private bool AddAgentDailyDataToReport(string agentName, AgentReportData agentData, AgentsCallReport report, DateTime reportDate)
        {
            AgentCallsProcessedRecord dailyCall = new AgentCallsProcessedRecord();
            dailyCall.agent = agentName;
            dailyCall.agentDate = reportDate;
            dailyCall.numCalls = agentData.TotalCallsNum;
            dailyCall.numAnswered = agentData.TotalAnsweredNum;
            dailyCall.numTransferred = agentData.TotalTransferredNum;
            dailyCall.ratioTransferredCalls = agentData.TotalAnsweredNum != 0 ? agentData.TotalTransferredNum * 100 / agentData.TotalAnsweredNum : 0;
            dailyCall.numAbandoned = agentData.TotalAbandonedNum;
            dailyCall.ratioAbandondedCalls = agentData.TotalCallsNum != 0 ? agentData.TotalAbandonedNum * 100 / agentData.TotalCallsNum : 0;
            dailyCall.numMissed = agentData.TotalQueueMissedNum;
            dailyCall.avgAnswerTime = agentData.TotalAnsweredNum != 0 ? (agentData.TotalAnsweredTime / agentData.TotalAnsweredNum) : 0;
            dailyCall.avgTalkTime = agentData.TotalAnsweredNum != 0 ? (agentData.TotalTalkTime / agentData.TotalAnsweredNum) : 0;
            dailyCall.avgAbandondedTime = agentData.TotalAbandonedNum != 0 ? (agentData.TotalAbandonedTime / agentData.TotalAbandonedNum) : 0;
            dailyCall.maxAnswerTime = agentData.MaxAnswerTime;
            report.agentCalls.Add(dailyCall);
            return true;
        }

        private bool PrintAgentPresenceToCsvFile(Dictionary<string, AgentPresenceProcessedRecord> reportData, string sFilePath)
        {
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.WriteLine("Agent, Total Time Away, Total Time Be Right Back, Total Time Busy, Total Time Do Not Disturb, Total Time Idle Busy, Total Time Idle Online, Total Time Offline, Total Time Online");
                foreach (KeyValuePair<string, AgentPresenceProcessedRecord> queueData in reportData)
                {
                    PrintAgentPresenceDailyDataToFile(queueData.Key, queueData.Value, file);
                }
            }
            return true;
        }

        /// <summary>
        /// Wraps the map's values in an AgentsPresenceReport so the file holds one object with a
        /// list, in the map's enumeration order.
        /// </summary>
        private bool PrintAgentPresenceToJsonFile(Dictionary<string, AgentPresenceProcessedRecord> reportData, string sFilePath)
        {
            AgentsPresenceReport report = new AgentsPresenceReport();
            foreach (KeyValuePair<string, AgentPresenceProcessedRecord> queueData in reportData)
            {
                report.agentPresences.Add(queueData.Value);
            }
            using (StreamWriter file = new StreamWriter(sFilePath))
            {
                file.Write(JsonConvert.SerializeObject(report));
            }
            return true;
        }

        private bool PrintAgentPresenceDailyDataToFile(string agentName, AgentPresenceProcessedRecord agentData, StreamWriter file)
        {
            string fileData = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                            agentName,
                                            agentData.totalTimeAway,
                                            agentData.totalTimeBeRightBack,
                                            agentData.totalTimeBusy,
                                            agentData.totalTimeDnd,
                                            agentData.totalTimeIdleBusy,
                                            agentData.totalTimeIdleOnline,
                                            agentData.totalTimeOffline,
                                            agentData.totalTimeOnline);
            file.WriteLine(fileData);
            return true;
        }

        /// <summary>
        /// Before storing, each record's agent is reset to its map key and its date to yesterday,
        /// so records merged from a range carry the daily run's day.
        /// </summary>
        private bool InsertAgentPresenceProcessedToDB(Dictionary<string, AgentPresenceProcessedRecord> reportData)
        {
            DateTime date = DateTime.Today.AddDays(-1);
            foreach (KeyValuePair<string, AgentPresenceProcessedRecord> presenceData in reportData)
            {
                presenceData.Value.agent = presenceData.Key;
                presenceData.Value.presenceDate = date;
                _mongoDbServices.AddAgentPresenceProcessed(presenceData.Value);
            }
            return true;
        }

        /// <summary>
        /// Computes the delay to the next configured run time and restarts the timer with it. If
        /// the configured value holds only a time of day, Parse puts it on today's date; a time
        /// already passed, or less than a minute away, moves a day ahead. Example: 02:00 configured
        /// at 14:30 now gives tomorrow 02:00, an interval of 11.5 hours or 41,400,000 ms.
        /// </summary>
        private void SetNextTimer()
        {

            try
            {
                DateTime scheduleTime;
                DateTime now = DateTime.Now.ToLocalTime();
                scheduleTime = DateTime.Parse(AppConfig.Instance.SystemConfig.scheduleTaskTime);
                TimeSpan ts = scheduleTime.Subtract(now);


                // schedule to tomorrow
                if (scheduleTime < now || ts.TotalMinutes < 1)
                {
                    scheduleTime = scheduleTime + TimeSpan.FromHours(24);
                    ts = scheduleTime.Subtract(now);
                }
                log.Info(string.Format("Next schedule tasks in {0} seconds", ts.TotalSeconds));
                _reportTimer.Interval = ts.TotalMilliseconds;
                _reportTimer.Start();
            }
            catch (Exception e)
            {
                log.ErrorException("Cdr Handler can't set timer for Agent presence commit", e);
                // When this fails before Start, the timer is left stopped and no later daily run
                // is scheduled; the exception goes on to the caller.
                throw;
            }
        }

        // Called from scheduling timer
        private void ScheduleTasks_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Daily job: locks on the timer object so overlapping elapsed events run one after
            // another, then stops the timer so it can't fire during the run.
            lock (_reportTimer)
            {
                log.Info(",CdrReports: ---------ScheduleTasks_Elapsed starts------");
                _reportTimer.Stop();
                // The job covers yesterday, from 00:00:00 to 23:59:59.
                DateTime reportTime = DateTime.Today.AddDays(-1);
                ReportRequest reportRequest = new ReportRequest();
                reportRequest.StartDate = new DateTime(reportTime.Year, reportTime.Month, reportTime.Day, 0, 0, 0);
                reportRequest.EndDate = new DateTime(reportTime.Year, reportTime.Month, reportTime.Day, 23, 59, 59);

                // Steps run in order; an exception from any of them skips the rest and is logged
                // below, and the timer is still rearmed.
                try
                {
                    // recalculate daily tasks
                    GetQueuesReportFile(reportRequest, true);

                    GetAgentsReportFile(reportRequest, true);

                    GetAgentsPresenceReportFile(reportRequest, true);

                    // The age-out steps follow the reports, so they run only when the report steps
                    // returned without throwing.
                    AgeoutOldAgentPresenceRecords();

                    AgeoutCdrRecords();

                    AgeoutCacheFilesFromDisk();
                }
                catch (Exception exceptionObj)
                {
                    log.ErrorException($",CdrReports: ScheduleTasks_Elapsed had fatal error", exceptionObj);
                }

                // Rearms outside the try so a failed job still schedules the next day.
                SetNextTimer();

                log.Info(",CdrReports: ---------ScheduleTasks_Elapsed ended------");
            }
        }

        /// <summary>
        /// Passes the service a cutoff of midnight ageoutAgentPresenceDays days before today, for
        /// example today's midnight minus 30 days for a setting of 30, and blocks until the call
        /// finishes.
        /// </summary>
        private void AgeoutOldAgentPresenceRecords()
        {
            log.Info(",CdrReports: AgeoutOldAgentPresenceRecords start ageout old presence records");
            DateTime ageoutDate = DateTime.Today.AddDays(AppConfig.Instance.SystemConfig.ageoutAgentPresenceDays * -1);
            var task = Task.Run(async () =>
            {
                return await _mongoDbServices.AgeoutPresenceRecords(ageoutDate);
            }).ConfigureAwait(false);
            task.GetAwaiter().GetResult();
            log.Info(",CdrReports: AgeoutOldAgentPresenceRecords end ageout old presence records");
        }

        /// <summary>
        /// Same pattern as the presence age-out, with the cutoff taken from ageoutCdrDays.
        /// </summary>
        private void AgeoutCdrRecords()
        {
            log.Info(",CdrReports: AgeoutCdrRecords start ageout old presence records");
            DateTime ageoutDate = DateTime.Today.AddDays(AppConfig.Instance.SystemConfig.ageoutCdrDays * -1);
            var task = Task.Run(async () =>
            {
                return await _mongoDbServices.AgeoutCdrRecords(ageoutDate);
            }).ConfigureAwait(false);
            task.GetAwaiter().GetResult();
            log.Info(",CdrReports: AgeoutCdrRecords end ageout old presence records");
        }

        /// <summary>
        /// Deletes files in the report cache folder whose last access time is older than
        /// ageoutCacheFilesDays days before now. A missing or unreadable folder is logged and ends
        /// the method; a failure on one file is logged and the loop moves on.
        /// </summary>
        private void AgeoutCacheFilesFromDisk()
        {
            log.Info(",CdrReports: AgeoutCacheFilesFromDisk start remove old cache files from disk");
            string[] files = null;
            try
            {
                // Directory.GetFiles throws when the folder does not exist; that case is caught
                // below.
                files = Directory.GetFiles(Path.Combine(Environment.CurrentDirectory, ServerLogicDefs.ReportCacheFolder));
                if (files == null)
                {
                    log.Info(",CdrReports: AgeoutCacheFilesFromDisk no files found");
                    return;
                }
            }
            catch (Exception exceptionObj)
            {
                log.ErrorException($",CdrReports: AgeoutCacheFilesFromDisk can't get cache files list", exceptionObj);
                return;
            }
            foreach (string filename in files)
            {
                try
                {
                    FileInfo info = new FileInfo(filename);
                    // The cutoff is computed from DateTime.Now on each pass, so it uses the
                    // current time of day rather than midnight.
                    if (info.LastAccessTime < DateTime.Now.AddDays(AppConfig.Instance.SystemConfig.ageoutCacheFilesDays * -1))
                    {
                        log.Info(",CdrReports: AgeoutCacheFilesFromDisk remove file {0} from {1}", filename, info.LastAccessTime.ToString());
                        info.Delete();
                    }
                }
                catch (Exception exceptionObj)
                {
                    log.ErrorException($",CdrReports: AgeoutCacheFilesFromDisk failed to handle file {filename}", exceptionObj);
                }
            }
            log.Info(",CdrReports: AgeoutCacheFilesFromDisk end remove old cache files from disk");
        }

        /// <summary>
        /// Builds the fixed cache path for a range report: the formatted range replaces {0} in the
        /// template, under the cache folder of the current directory.
        /// </summary>
        private string BuildReportFilePath(string reportNameTemplate, DateTime date, DateTime endDate)
        {
            // Year, month and day are not zero-padded, so month 3, day 5 yields "_3_5" before
            // the time. There is one cache file per report type and requested range.
            string reportName = string.Format("{0:yyyy_M_d_HHmmss}_{1:yyyy_M_d_HHmmss}", date, endDate);
            return Path.Combine(Environment.CurrentDirectory, ServerLogicDefs.ReportCacheFolder, string.Format(reportNameTemplate, reportName));
        }

        /// <summary>
        /// Builds a path for a one-off file from the optional reference string plus the current
        /// millisecond and second, with invalid file-name characters removed. For example,
        /// reference "agent1" at second 12, millisecond 45 gives "agent1_4512"; with no reference
        /// the name starts with '_'.
        /// </summary>
        private string BuildReportTempFilePath(string reportNameTemplate, string refString = "")
        {
            DateTime now = DateTime.Now;
            string midReportName = string.Format("{0}_{1}{2}", refString, now.Millisecond, now.Second);
            // Only the name part is cleaned; the template and folder are joined unchanged.
            string reportName = _illegalInFileName.Replace(midReportName, "");
            return Path.Combine(Environment.CurrentDirectory, ServerLogicDefs.ReportCacheFolder, string.Format(reportNameTemplate, reportName));
        }
    }
}
