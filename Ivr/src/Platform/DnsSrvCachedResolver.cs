/*
 * Resolves DNS SRV names and caches each answer under prefix plus host, compared ignoring case. A
 * cached list is returned only while none of its entries has expired; otherwise the default DNS
 * client is queried outside the lock and the sorted result replaces the cache entry. Two callers
 * that miss at once may both query, and the last to finish sets the cache. A failed query throws
 * InvalidOperationException and leaves the cache unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using NLog;

namespace Ivr.Platform
{
    /// <summary>A DNS SRV record held in the cache until its time to live has passed.</summary>
    internal class SrvRecordCacheEntry
    {
        public SrvRecordCacheEntry(SrvRecord srvRecord)
        {
            SrvRecord = srvRecord;
            // Fixed at creation from the TTL: a TTL of 300 read at 10:00:00 expires at 10:05:00.
            ExpireTime = DateTime.Now.AddSeconds(srvRecord.TimeToLive);
        }

        public SrvRecord SrvRecord { get; }
        public DateTime ExpireTime { get; }
        public bool IsExpired => DateTime.Now >= ExpireTime;
    }

    /// <summary>
    /// Resolves DNS SRV records (e.g. "_sipinternaltls._tcp." + domain) and keeps each answer until
    /// its records expire. Results are sorted by priority, then by descending weight.
    /// </summary>
    internal class DnsSrvCachedResolver
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, List<SrvRecordCacheEntry>> _cache = new Dictionary<string, List<SrvRecordCacheEntry>>(StringComparer.OrdinalIgnoreCase);

        public async Task<IEnumerable<SrvRecordCacheEntry>> ResolveAndSortAsync(string host, string srvPrefix)
        {
            string name = srvPrefix + host;
            lock (_syncRoot)
            {
                List<SrvRecordCacheEntry> cached;
                // One expired record refreshes the whole list, and an empty list is never served
                // from the cache, so a name with no SRV records is queried on every call.
                if (_cache.TryGetValue(name, out cached) && cached.Count > 0 && !cached.Any(e => e.IsExpired))
                {
                    return cached;
                }
            }

            // The lock is left before this await, since C# does not allow await inside a lock.
            DnsMessage answer = await ARSoft.Tools.Net.Dns.DnsClient.Default.ResolveAsync(DomainName.Parse(name), RecordType.Srv);
            if (answer == null || answer.ReturnCode != ReturnCode.NoError)
            {
                throw new InvalidOperationException(string.Format("DNS SRV query for '{0}' failed: {1}", name, answer == null ? "no answer" : answer.ReturnCode.ToString()));
            }

            // Non-SRV records in the answer are dropped. Priority 10/weight 20, 10/60 and 5/0 sort
            // as 5/0, 10/60, 10/20.
            var entries = answer.AnswerRecords.OfType<SrvRecord>()
                .OrderBy(r => r.Priority)
                .ThenByDescending(r => r.Weight)
                .Select(r => new SrvRecordCacheEntry(r))
                .ToList();
            log.Debug("DNS SRV '{0}' resolved to {1} record(s)", name, entries.Count);

            lock (_syncRoot)
            {
                // Stored even when empty, replacing any older list.
                _cache[name] = entries;
            }
            return entries;
        }
    }
}
