/*
 * Checks the reports service's nightly job end to end. The service's scheduled time is set seventy
 * seconds ahead so the job runs once during the test. The test then seeds raw call and presence
 * records for yesterday and for a day a hundred days back, plus a long-unused cache file, and
 * waits for that file to disappear. It then checks that yesterday's report file and processed
 * records exist and that old raw records are gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration.Presence;
using Xunit;

namespace IvrReportsService.Tests
{
    public class NightlyJobTests
    {
        /// <summary>
        /// Adapts the database's callback-style range readers into a list: the callback collects
        /// each record and returns true to keep going, the state argument is null, and the returned
        /// task is waited on.
        /// </summary>
        private static List<T> Read<T>(Func<Func<object, T, bool>, object, System.Threading.Tasks.Task<bool>> process)
        {
            var found = new List<T>();
            process((list, record) => { found.Add(record); return true; }, null).Wait();
            return found;
        }

        [Fact]
        public void NightlyJobStoresYesterdaysReportsAndAgesOutOldRecords()
        {
            // The timer only takes a time at least a minute ahead.
            using (var service = new ReportsService(DateTime.Now.AddSeconds(70).ToString("HH:mm:ss")))
            {
                DateTime yesterday = DateTime.Today.AddDays(-1);
                DateTime old = DateTime.Today.AddDays(-100);
                service.Db.AddCdr(ReportsJobsTests.AnsweredCall("sales", "sip:ann@x", yesterday.AddHours(9)));
                service.Db.AddCdr(ReportsJobsTests.AnsweredCall("sales", "sip:ann@x", old.AddHours(9)));
                service.Db.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:ann@x", ChangedStateTime = yesterday.AddHours(9), NewState = PresenceAvailability.Busy, TimeInState = 60 });
                service.Db.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:ann@x", ChangedStateTime = old.AddHours(9), NewState = PresenceAvailability.Busy, TimeInState = 60 });
                // A cache file named for a far-past day, last accessed 200 days ago, which the
                // job's cleanup should delete.
                string oldCacheFile = Path.Combine(service.Folder, "Reports", "QueueReport_2000_1_1.json");
                File.WriteAllText(oldCacheFile, "{}");
                File.SetLastAccessTime(oldCacheFile, DateTime.Now.AddDays(-200));

                // Removing old cache files is the job's last step.
                for (int i = 0; i < 150 && File.Exists(oldCacheFile); i++)
                {
                    Thread.Sleep(1000);
                }

                DateTime end = yesterday.AddHours(23);
                Assert.False(File.Exists(oldCacheFile));
                Assert.True(File.Exists(Path.Combine(service.Folder, "Reports", $"QueueReport_{yesterday:yyyy_M_d}_000000_{yesterday:yyyy_M_d}_235959.json")));
                Assert.Equal(1, Assert.Single(Read<QueueCallsProcessedRecord>((f, o) => service.Db.ProcessQueueCallsProcessedRange(yesterday, end, f, o))).numCalls);
                Assert.Equal(1, Assert.Single(Read<AgentCallsProcessedRecord>((f, o) => service.Db.ProcessAgentsCallsProcessedRange(yesterday, end, f, o))).numAnswered);
                Assert.Equal(60, Assert.Single(Read<AgentPresenceProcessedRecord>((f, o) => service.Db.ProcessAgentsPresenceProcessedRange(yesterday, end, f, o))).totalTimeBusy);
                // The range covers both seeded days, but exactly one of the two raw CDRs must be
                // left, so the 100-day-old record has been aged out.
                Assert.Single(Read<CallDetailedRecord>((f, o) => service.Db.ProcessAcdReportRange(old, DateTime.Today, f, o)));
                Assert.Single(Read<AgentPresenceRecord>((f, o) => service.Db.ProcessAgentsPresenceReportRange(old, DateTime.Today, f, o)));
            }
        }
    }
}
