/*
 * Each test gets its own MongoWireServer and a started MongoDbService on it, since xUnit builds
 * the class anew for every test, and Dispose stops both; fetchBatchSize of 2 makes a range of four
 * records arrive in more than one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.Common.Config;
using Ivr.MongoDbServices;
using Ivr.ServiceModel.Types;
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
            return new CallDetailedRecord { QueueName = queue, CallStartTime = Day.AddHours(hour) };
        }

        /// <summary>
        /// The state object passed to ProcessAcdReportRange is cast back to the list, and each
        /// record is added to it.
        /// </summary>
        private static bool Collect<T>(object list, T record)
        {
            ((List<T>)list).Add(record);
            return true;
        }

        [Fact]
        public void CdrsInRangeAreStreamedInBatchesWithBothBoundsIncluded()
        {
            // Six records at hours 1 to 5 and 9; the range 2 to 5 below must return hours 2, 3, 4
            // and 5, so both bounds are included and 1 and 9 are not.
            foreach (int hour in new[] { 1, 2, 3, 4, 5, 9 })
            {
                Assert.True(_service.AddCdr(Cdr("sales,east", hour)));
            }

            var found = new List<CallDetailedRecord>();
            Assert.True(_service.ProcessAcdReportRange(Day.AddHours(2), Day.AddHours(5), Collect, found).Result);

            // ToLocalTime turns the returned times back to the local clock that Day.AddHours used.
            Assert.Equal(new[] { 2, 3, 4, 5 }, found.Select(cdr => cdr.CallStartTime.ToLocalTime().Hour));
            // The comma is gone from the queue name: "sales,east" comes back as "saleseast".
            Assert.All(found, cdr => Assert.Equal("saleseast", cdr.QueueName));
        }

        [Fact]
        public void CdrWithoutQueueNameIsNotAdded()
        {
            // AddCdr returns false when QueueName is missing, and a two-day range then finds
            // nothing.
            Assert.False(_service.AddCdr(new CallDetailedRecord { CallStartTime = Day }));

            var found = new List<CallDetailedRecord>();
            _service.ProcessAcdReportRange(Day.AddDays(-1), Day.AddDays(1), Collect, found).Wait();
            Assert.Empty(found);
        }

        [Fact]
        public void AgeoutRemovesRecordsAtOrBeforeTheDate()
        {
            _service.AddCdr(Cdr("q", 2));
            _service.AddCdr(Cdr("q", 3));

            // With the cutoff at hour 2, the record at hour 2 is removed and only the one at hour
            // 3 remains.
            Assert.True(_service.AgeoutCdrRecords(Day.AddHours(2)).Result);

            var cdrs = new List<CallDetailedRecord>();
            _service.ProcessAcdReportRange(Day, Day.AddDays(1), Collect, cdrs).Wait();
            Assert.Equal(3, Assert.Single(cdrs).CallStartTime.ToLocalTime().Hour);
        }
    }
}
