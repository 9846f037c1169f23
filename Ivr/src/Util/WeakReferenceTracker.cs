/*
 * Keeps a lock-guarded list of weak references to registered objects, each with a type name, id,
 * insertion time and a global sequence number. Objects still alive can be listed later without the
 * tracker keeping them alive. Add does anything only when a configuration flag is on. Every
 * twentieth insert, or whenever the list is at its configured limit, dead entries are pruned, and
 * an insert that still finds the list full is logged and dropped. GetAllLiveEntries prunes first
 * and then copies the entries whose targets are alive.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ivr.Util
{
    internal class WeakReferenceTrackerEntry
    {
        private static int s_index;
        private WeakReference _weakReference;
        private DateTime _insertTime;
        private string _objType, _id;
        int _index;

        public int Index { get { return _index; } }
        public string ObjType { get { return _objType; } }
        public string Id { get { return _id; } }
        public WeakReference WeakReference { get { return _weakReference; } }
        public DateTime InsertTime { get { return _insertTime; } }
        /// <summary>
        /// Computed from local time on every read.
        /// </summary>
        public TimeSpan Duration { get { return DateTime.Now - _insertTime; } }

        public WeakReferenceTrackerEntry(Object obj, string objType, string id)
        {
            _weakReference = new WeakReference(obj);
            _insertTime = DateTime.Now;
            _objType = objType;
            _id = id;
            // The counter is process-wide and incremented with Interlocked, so indices are unique
            // across threads, and the first entry gets 1.
            _index = Interlocked.Increment(ref s_index);
        }
    }

    internal static class WeakReferenceTracker
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The limit is read from configuration once, when the class is first used, and it also
        /// sets the list's initial capacity.
        /// </summary>
        private static readonly int s_maxEntries =
            Ivr.Common.Config.AppConfig.Instance.SystemRestrictedConfig.MaxWeakReferenceTrack;

        // Can enforce max number of entries for debugging resorce issues and prevent endless growth when a resource leak is bug
        // Note that as an entry is added, dead entries are removed so that we don't have piles of entries where most of them or entirely dead,
        // this causes the list to be less than 'maxEntries'.
        private static List<WeakReferenceTrackerEntry> s_weakReferenceList =
            new List<WeakReferenceTrackerEntry>(s_maxEntries);
        private static Object s_syncRoot = new Object();

        // Counters
        static int s_insertCount;
        /// <summary>
        /// s_removeCount totals the entries pruned by Shrink. s_insertCount counts every Add while
        /// the flag is on, including attempts that were dropped.
        /// </summary>
        static int s_removeCount;
        public static int InsertCount { get { return s_insertCount; } }
        public static int RemoveCount { get { return s_removeCount; } }


        // Every this number of entries, a Shrink() operation is performed
        private static readonly int s_shrinkAndDumpCycle;

        static WeakReferenceTracker()
        {
            s_shrinkAndDumpCycle = 20;
        }
        #region Public interface

        public static void Add(Object obj, string objType, string id)
        {
            if (Ivr.Common.Config.AppConfig.Instance.SystemRestrictedConfig.IsMaxWeakReferenceEnabled)
            {
                lock (s_syncRoot)
                {
                    // Pre-increment before the modulo means inserts 20, 40, 60 and so on trigger a
                    // prune, alongside any insert that finds the list at its limit.
                    if ((++s_insertCount) % s_shrinkAndDumpCycle == 0 || s_weakReferenceList.Count >= s_maxEntries)
                    {
                        Shrink();
                    }

                    if (s_weakReferenceList.Count >= s_maxEntries)
                    {
                        log.Warn("WeakReferenceTracker: max entries of {0} reached. Not adding", s_maxEntries);
                        return;
                    }

                    s_weakReferenceList.Add(new WeakReferenceTrackerEntry(obj, objType, id));
                }
            }
        }
        
        public static IEnumerable<WeakReferenceTrackerEntry> GetAllLiveEntries()
        {
            var aliveEntries = new List<WeakReferenceTrackerEntry>(s_weakReferenceList.Count);

            // Shrink takes the lock itself, and the lock is taken again for the copy. Entries can
            // die between the two steps, and the IsAlive check filters them out.
            Shrink(); // clean dead entries first
            lock (s_syncRoot)
            {

                foreach (var entry in s_weakReferenceList)
                {
                    if (entry.WeakReference.IsAlive)
                        aliveEntries.Add(entry);
                }
            }
            return aliveEntries;
        }
        
        #endregion

        private static void Shrink()
        {
            lock (s_syncRoot)
            {

                // Dead entries are collected first and removed afterwards, because a List cannot
                // be modified while it is being enumerated.
                var entriesToRemove = new List<WeakReferenceTrackerEntry>();

                foreach (var entry in s_weakReferenceList)
                {
                    if (!entry.WeakReference.IsAlive)
                        entriesToRemove.Add(entry);
                }

                if (entriesToRemove.Count > 0)
                {
                    foreach (var entry in entriesToRemove)
                        s_weakReferenceList.Remove(entry);

                    s_removeCount += entriesToRemove.Count;
                }
            }
        }
    }
}
