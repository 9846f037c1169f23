using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.Common.Config;
using Ivr.MongoDbServices;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using MongoServer;
using Xunit;

namespace IvrMongoDbServices.Tests
{
    public class MongoDbServiceTests : IDisposable
    {
        private static readonly DateTime Day = new DateTime(2024, 3, 5);
        private readonly MongoWireServer _server = new MongoWireServer();
        private readonly MongoDbService _service;

        public MongoDbServiceTests()
        {
            _server.Start();
            var config = new MongoDBConfig { connectionString = "mongodb://127.0.0.1:" + _server.Port, databaseName = "ivr", fetchBatchSize = 2 };
            _service = new MongoDbService(config);
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
            _server.Stop();
        }

        private static CallDetailedRecord Cdr(string queue, int hour)
        {
            return new CallDetailedRecord { QueueName = queue, CallStartTime = Day.AddHours(hour), TerminationReason = CallStateTransitionReason.CalleeDisconnected };
        }

        private static bool Collect<T>(object list, T record)
        {
            ((List<T>)list).Add(record);
            return true;
        }

        [Fact]
        public void CdrsInRangeAreStreamedInBatchesWithBothBoundsIncluded()
        {
            foreach (int hour in new[] { 1, 2, 3, 4, 5, 9 })
            {
                Assert.True(_service.AddCdr(Cdr("sales,east", hour)));
            }

            var found = new List<CallDetailedRecord>();
            Assert.True(_service.ProcessAcdReportRange(Day.AddHours(2), Day.AddHours(5), Collect, found).Result);

            Assert.Equal(new[] { 2, 3, 4, 5 }, found.Select(cdr => cdr.CallStartTime.ToLocalTime().Hour));
            Assert.All(found, cdr => Assert.Equal("saleseast", cdr.QueueName));
            Assert.Equal(CallStateTransitionReason.CalleeDisconnected, found[0].TerminationReason);
        }

        [Fact]
        public void CdrWithoutQueueNameIsNotAdded()
        {
            Assert.False(_service.AddCdr(new CallDetailedRecord { CallStartTime = Day }));

            var found = new List<CallDetailedRecord>();
            _service.ProcessAcdReportRange(Day.AddDays(-1), Day.AddDays(1), Collect, found).Wait();
            Assert.Empty(found);
        }

        [Fact]
        public void OneAgentsPresenceInRange()
        {
            _service.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:a@x", ChangedStateTime = Day.AddHours(1), NewState = PresenceAvailability.Busy, TimeInState = 60 });
            _service.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:b@x", ChangedStateTime = Day.AddHours(1), NewState = PresenceAvailability.Online, TimeInState = 30 });
            _service.AddAgentPresence(new AgentPresenceRecord { AgentUri = "sip:a@x", ChangedStateTime = Day.AddDays(2), NewState = PresenceAvailability.Away, TimeInState = 10 });

            var found = new List<AgentPresenceRecord>();
            _service.ProcessAgentPresenceCdrRange("sip:a@x", Day, Day.AddDays(1), Collect, found).Wait();
            var all = new List<AgentPresenceRecord>();
            _service.ProcessAgentsPresenceReportRange(Day, Day.AddDays(1), Collect, all).Wait();

            Assert.Equal(PresenceAvailability.Busy, Assert.Single(found).NewState);
            Assert.Equal(2, all.Count);
        }

        [Fact]
        public void ProcessedRecordsAreReadBackByTheirDates()
        {
            _service.AddQueueCallProcessed(new QueueCallsProcessedRecord { queue = "q1", callDate = Day, numCalls = 7 });
            _service.AddQueueCallProcessed(new QueueCallsProcessedRecord { queue = "q1", callDate = Day.AddDays(-3), numCalls = 1 });
            _service.AddAgentCallsProcessed(new AgentCallsProcessedRecord { agent = "a1", agentDate = Day, numCalls = 4 });
            _service.AddAgentPresenceProcessed(new AgentPresenceProcessedRecord { agent = "a1", presenceDate = Day, totalTimeBusy = 12 });

            var queues = new List<QueueCallsProcessedRecord>();
            var agents = new List<AgentCallsProcessedRecord>();
            var presences = new List<AgentPresenceProcessedRecord>();
            _service.ProcessQueueCallsProcessedRange(Day, Day.AddHours(23), Collect, queues).Wait();
            _service.ProcessAgentsCallsProcessedRange(Day, Day.AddHours(23), Collect, agents).Wait();
            _service.ProcessAgentsPresenceProcessedRange(Day, Day.AddHours(23), Collect, presences).Wait();

            Assert.Equal(7, Assert.Single(queues).numCalls);
            Assert.Equal(4, Assert.Single(agents).numCalls);
            Assert.Equal(12, Assert.Single(presences).totalTimeBusy);
        }

        [Fact]
        public void AgeoutRemovesRecordsAtOrBeforeTheDate()
        {
            _service.AddCdr(Cdr("q", 1));
            _service.AddCdr(Cdr("q", 2));
            _service.AddCdr(Cdr("q", 3));
            _service.AddAgentPresence(new AgentPresenceRecord { AgentUri = "a", ChangedStateTime = Day.AddHours(1) });
            _service.AddAgentPresence(new AgentPresenceRecord { AgentUri = "a", ChangedStateTime = Day.AddHours(3) });

            Assert.True(_service.AgeoutCdrRecords(Day.AddHours(2)).Result);
            Assert.True(_service.AgeoutPresenceRecords(Day.AddHours(2)).Result);

            var cdrs = new List<CallDetailedRecord>();
            var presences = new List<AgentPresenceRecord>();
            _service.ProcessAcdReportRange(Day, Day.AddDays(1), Collect, cdrs).Wait();
            _service.ProcessAgentsPresenceReportRange(Day, Day.AddDays(1), Collect, presences).Wait();
            Assert.Equal(3, Assert.Single(cdrs).CallStartTime.ToLocalTime().Hour);
            Assert.Equal(3, Assert.Single(presences).ChangedStateTime.ToLocalTime().Hour);
        }
    }
}
