/*
 * Exercises the report routes of one reports service shared by all tests in the class as an xunit
 * class fixture, so records added by one test stay in the database for the others. Each test
 * therefore works on its own calendar day and asks only for ranges inside that day. Records go
 * straight into the database through the service's Db, reports are requested over HTTP with
 * PostRange, and returned file names are opened through FilePath or ReadFile. AnsweredCall is also
 * used by the nightly job tests to seed call records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IvrReportsService.Tests
{
    /// <summary>
    /// Jobs 1, 2, 3, 5 and 6 against one running service; each test uses its own day.
    /// </summary>
    public class ReportsJobsTests : IClassFixture<ReportsService>
    {
        private readonly ReportsService _service;

        public ReportsJobsTests(ReportsService service)
        {
            _service = service;
        }

        /// <summary>
        /// Builds a queue call answered by the agent, with fixed offsets from start: queued at 1 s,
        /// ringing at 11 s, answered at 15 s and ended at 75 s. Tests that need an abandoned call
        /// clear AgentAnswerTime and set CalleeDisconnected.
        /// </summary>
        internal static CallDetailedRecord AnsweredCall(string queue, string agent, DateTime start)
        {
            return new CallDetailedRecord
            {
                QueueName = queue, AcdAgent = agent, CallerUri = "5551234", CallStartTime = start, Add2QueueTime = start.AddSeconds(1),
                AgentRingTime = start.AddSeconds(11), AgentAnswerTime = start.AddSeconds(15), CallEndTime = start.AddSeconds(75),
                IsQueue = true, TerminationReason = CallStateTransitionReason.ConnectedLocally
            };
        }

        [Fact]
        public void CdrsInRangeAreReturnedAndWrittenAsCsv()
        {
            var day = new DateTime(2024, 1, 10);
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddHours(9)));
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddDays(1).AddHours(9)));

            // The second record falls on the next day, outside this 00:00 to 23:00 range, so only
            // one record comes back.
            var cdrs = JArray.Parse(_service.PostRange("api/reports/cdr", day, day.AddHours(23)));
            var csv = File.ReadAllLines(_service.FilePath(_service.PostRange("api/reports/cdrFile", day, day.AddHours(23))));

            Assert.Equal("sip:ann@x", (string)Assert.Single(cdrs)["AcdAgent"]);
            Assert.Equal(2, csv.Length);
            Assert.StartsWith("QueueName, CallerUri", csv[0]);
            // The CSV holds a header plus one row per call, so two lines. The row's columns start
            // with queue, caller and agent, followed by an empty field.
            Assert.StartsWith("sales,5551234,sip:ann@x,,", csv[1]);
        }

        [Fact]
        public void DailyReportsAreBuiltFromCdrsAndCachedForPastDays()
        {
            var day = new DateTime(2024, 1, 11);
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddHours(9)));
            var abandoned = AnsweredCall("sales", "sip:bob@x", day.AddHours(10));
            abandoned.AgentAnswerTime = default(DateTime);
            abandoned.TerminationReason = CallStateTransitionReason.CalleeDisconnected;
            _service.Db.AddCdr(abandoned);
            _service.Db.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:ann@x", ChangedStateTime = day.AddHours(9), NewState = PresenceAvailability.Busy, TimeInState = 120 });

            var queues = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", day, day.AddHours(23))));
            var agents = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/agentsReportFile", day, day.AddHours(23))));
            var presences = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/agentsPresenceFile", day, day.AddHours(23))));
            // This call is added after the day's reports have been built, so a cached report for
            // the same range must still show 2 calls.
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddHours(11)));
            var cached = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", day, day.AddHours(23))));
            // A different end time gives a new report. Only the 09:00 call lies before 09:30, so
            // it counts 1.
            var morning = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", day, day.AddHours(9).AddMinutes(30))));

            var daily = (JObject)Assert.Single(queues["queueDailyCalls"]);
            Assert.Equal(2, (int)daily["numCalls"]);
            Assert.Equal(1, (int)daily["numAbandoned"]);
            // The two calls at 09:00 and 10:00 fall in different hours, giving two hourly entries.
            Assert.Equal(2, queues["queueHourlyCalls"].Count());
            Assert.Equal(new[] { 1, 1 }, agents["agentCalls"].OrderBy(a => (string)a["agent"]).Select(a => (int)a["numCalls"]));
            Assert.Equal(120, (double)Assert.Single(presences["agentPresences"])["totalTimeBusy"]);
            Assert.Equal(2, (int)cached["queueDailyCalls"][0]["numCalls"]);
            Assert.Equal(1, (int)morning["queueDailyCalls"][0]["numCalls"]);

            // A range that reaches today is built again on each request.
            var yesterday = DateTime.Today.AddDays(-1);
            _service.Db.AddCdr(AnsweredCall("support", "sip:ann@x", yesterday.AddHours(9)));
            // Builds the report once. The CDR added next would be missing from a cached copy, so
            // the count of 2 shows the rebuild.
            _service.ReadFile(_service.PostRange("api/reports/queuesReportFile", yesterday, DateTime.Today.AddHours(23)));
            _service.Db.AddCdr(AnsweredCall("support", "sip:ann@x", yesterday.AddHours(10)));
            var rebuilt = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", yesterday, DateTime.Today.AddHours(23))));
            Assert.Equal(2, (int)rebuilt["queueDailyCalls"][0]["numCalls"]);
        }

        [Fact]
        public void DailyReportsFallBackToProcessedRecords()
        {
            var day = new DateTime(2024, 1, 12);
            // No raw CDRs or presence records exist for this day. The reports must take their
            // figures from these processed records.
            _service.Db.AddQueueCallProcessed(new QueueCallsProcessedRecord { queue = "support", callDate = day, numCalls = 42 });
            _service.Db.AddAgentCallsProcessed(new AgentCallsProcessedRecord { agent = "sip:ann@x", agentDate = day, numCalls = 7 });
            _service.Db.AddAgentPresenceProcessed(new AgentPresenceProcessedRecord { agent = "sip:ann@x", presenceDate = day, totalTimeOnline = 3600 });

            var queues = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", day, day.AddHours(23))));
            var agents = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/agentsReportFile", day, day.AddHours(23))));
            var presences = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/agentsPresenceFile", day, day.AddHours(23))));

            Assert.Equal(42, (int)Assert.Single(queues["queueDailyCalls"])["numCalls"]);
            Assert.Equal(7, (int)Assert.Single(agents["agentCalls"])["numCalls"]);
            Assert.Equal(3600, (double)Assert.Single(presences["agentPresences"])["totalTimeOnline"]);
        }

        [Fact]
        public void AbandonedTimeIsAveragedOverTheAbandonedCalls()
        {
            var day = new DateTime(2024, 1, 20);
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddHours(9)));
            _service.Db.AddCdr(AnsweredCall("sales", "sip:ann@x", day.AddHours(9).AddMinutes(5)));
            var abandoned = AnsweredCall("sales", "sip:bob@x", day.AddHours(9).AddMinutes(10));
            abandoned.AgentAnswerTime = default(DateTime);
            abandoned.TerminationReason = CallStateTransitionReason.CalleeDisconnected;
            _service.Db.AddCdr(abandoned);

            var queues = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/queuesReportFile", day, day.AddHours(23))));

            // The abandoned call runs from queue entry at 1 s to end at 75 s, which is 74 s.
            // Averaging over all three calls would give about 24.7, so 74 shows only abandoned
            // calls count. All three calls start in hour 9, hence a single hourly entry.
            Assert.Equal(74, (double)Assert.Single(queues["queueDailyCalls"])["avgAbandonedTime"]);
            Assert.Equal(74, (double)Assert.Single(queues["queueHourlyCalls"])["avgAbandonedTime"]);
        }

        [Fact]
        public void PresenceReportOverSeveralDaysSumsTheProcessedRecords()
        {
            var day = new DateTime(2024, 1, 21);
            _service.Db.AddAgentPresenceProcessed(new AgentPresenceProcessedRecord { agent = "sip:ann@x", presenceDate = day, totalTimeOnline = 3600 });
            _service.Db.AddAgentPresenceProcessed(new AgentPresenceProcessedRecord { agent = "sip:ann@x", presenceDate = day.AddDays(1), totalTimeOnline = 1800 });

            var presences = JObject.Parse(_service.ReadFile(_service.PostRange("api/reports/agentsPresenceFile", day, day.AddDays(1).AddHours(23))));

            // The two days' processed records for the same agent are summed into one entry: 3600 +
            // 1800 = 5400.
            Assert.Equal(5400, (double)Assert.Single(presences["agentPresences"])["totalTimeOnline"]);
        }

        [Fact]
        public void OneAgentsPresenceIsWrittenAsCsv()
        {
            var day = new DateTime(2024, 1, 13);
            _service.Db.AddAgentPresence(new AgentPresenceRecord { AgentUri = "ann", ChangedStateTime = day.AddHours(8), NewState = PresenceAvailability.Online, TimeInState = 30 });
            _service.Db.AddAgentPresence(new AgentPresenceRecord { AgentUri = "bob", ChangedStateTime = day.AddHours(8), NewState = PresenceAvailability.Away, TimeInState = 40 });

            // The agent name in the route limits the CSV to ann's records, so it has a header plus
            // one row. Fields are separated by a comma and a space.
            var csv = File.ReadAllLines(_service.FilePath(_service.PostRange("api/reports/agentPresenceCdrFile/ann", day, day.AddHours(23))));

            Assert.Equal(2, csv.Length);
            Assert.EndsWith(", Online, 30", csv[1]);
        }

        [Fact]
        public void DebugRoutesAddDummyCdrsAndPresences()
        {
            var day = new DateTime(2024, 1, 14);
            var cdrResponse = _service.Post("api/debuging/addDummyCdr", "{\"NumOfCdrs\":5,\"QueueName\":\"q\",\"NumOfQueues\":2,\"AgentName\":\"agent\",\"NumOfAgents\":3,"
                + "\"StartDate\":\"2024-01-14T08:00:00\",\"EndDate\":\"2024-01-14T18:00:00\",\"MaxQueueWaitTime\":30,\"MaxQueueAnswerTime\":20,\"MaxAgentTalkTime\":300,"
                + "\"MaxAbandonedTime\":60,\"TransferCallRatio\":3,\"AbandonedCallRatio\":4,\"DisconnectDuringRingRatio\":5}");
            var presenceResponse = _service.Post("api/debuging/addDummyPresence", "{\"NumOfRecords\":1,\"AgentName\":\"agent\",\"NumOfAgents\":2,"
                + "\"StartDate\":\"2024-01-14T00:00:00\",\"EndDate\":\"2024-01-15T00:00:00\",\"OfflineScenarioRatio\":2}");

            var cdrs = JArray.Parse(_service.PostRange("api/reports/cdr", day, day.AddHours(23)));
            var presences = new List<AgentPresenceRecord>();
            _service.Db.ProcessAgentsPresenceReportRange(day, day.AddDays(1), (list, record) => { presences.Add(record); return true; }, null).Wait();

            Assert.Equal(HttpStatusCode.OK, cdrResponse.StatusCode);
            Assert.Equal(HttpStatusCode.OK, presenceResponse.StatusCode);
            // NumOfCdrs is 5, and all generated calls lie between 08:00 and 18:00 of the requested
            // day.
            Assert.Equal(5, cdrs.Count);
            // 86400 s is the full 24 h between the presence request's start and end dates. The
            // second agent's records sum to one second less.
            Assert.Equal(86400, presences.Where(p => p.AgentUri == "agent1").Sum(p => p.TimeInState));
            Assert.Equal(86399, presences.Where(p => p.AgentUri == "agent2").Sum(p => p.TimeInState));
        }

        /// <summary>
        /// Covers a body without StartDate, a StartDate that is not a date, and an empty body.
        /// </summary>
        [Theory]
        [InlineData("{\"EndDate\":\"2024-01-15T00:00:00\"}")]
        [InlineData("{\"StartDate\":\"yesterday\",\"EndDate\":\"2024-01-15T00:00:00\"}")]
        [InlineData("")]
        public void MissingOrBadDateIsABadRequest(string body)
        {
            Assert.Equal(HttpStatusCode.BadRequest, _service.Post("api/reports/cdr", body).StatusCode);
        }
    }
}
