/*
 * Records session progress events into a bounded in-memory history. Start attaches a handler to
 * the static AvCallReceiveSession.Changed event, and Stop detaches it. Each event goes two ways.
 * It is written to the "ActivityLogger" NLog logger as "sessionId,'eventData'" tagged
 * Custom=Activity. It is also stored as an ActivityLogEntry in a CircularQueue sized from
 * configuration. The entry carries a process-wide sequence number and the session's start time.
 * The Get methods return arrays taken from that queue: the whole history, the entries of one
 * session, or a limited count of entries older than a given sequence number.
 */
using Ivr.Common.Config;
using Ivr.Util;
using NLog;
using System;

namespace Ivr.Platform
{
    //========================================================================================================
    class ActivityLogEntry
    {
        IvrSessionProgressEventArgs _activityData;
        int _seq;
        DateTime _activityTime;
        DateTime _sessionStartTime;


        public IvrSessionProgressEventArgs ActivityData
        {
            get
            {
                return _activityData;
            }
        }

        public int Seq
        {
            get { return _seq; }
        }

        public DateTime ActivityTime
        {
            get
            {
                return _activityTime;
            }
        }

        public DateTime SessionStartTime
        {
            get
            {
                return _sessionStartTime;
            }
        }

        /// <summary>
        /// Offset of the event within its call, e.g. a session started at 10:00:00 and an event at
        /// 10:00:05 give 5 seconds.
        /// </summary>
        public TimeSpan TimeFromStart 
        {
            get
            {
                return _activityTime - _sessionStartTime;
            }
        }


        public ActivityLogEntry(IvrSessionProgressEventArgs activityData, DateTime sessionStartTime)
        {
            _activityData = activityData;
            // The counter is static and shared by every entry in the process, and Interlocked
            // keeps each Seq unique when sessions raise events on different threads.
            _seq = System.Threading.Interlocked.Increment(ref s_seq);
            _activityTime = DateTime.Now;
            _sessionStartTime = sessionStartTime;

        }

        /// <summary>
        /// Starts at -1 so the first Increment yields Seq 0.
        /// </summary>
        static int s_seq = -1;   
    }

    //=======================================================================================================
    class ActivityLogger
    {
        Application _application;
        CircularQueue<ActivityLogEntry> _activityHistory;

        static Logger activityLogger = LogManager.GetLogger("ActivityLogger");

        public ActivityLogger(Application app)
        {
            _application = app;
            int maxActivityHistoryEntries = AppConfig.Instance.SystemRestrictedConfig.MaxActivityHistoryEntries;
            // The queue's capacity comes from MaxActivityHistoryEntries, which bounds how many
            // events are kept in memory.
            _activityHistory = new CircularQueue<ActivityLogEntry>(maxActivityHistoryEntries);
        }

        public Application Application
        {
            get
            {
                return _application;
            }
        }

        public void Start()
        {
            // The event is static, so the handler receives events from every session. Calling
            // Start twice without Stop subscribes twice and records each event twice.
            AvCallReceiveSession.Changed += SessionChangedHandler;
        }

        private void SessionChangedHandler(object sender, IvrSessionProgressEventArgs e)
        {
            // The session's StartTime is stamped on the entry so that TimeFromStart is measured
            // from the start of that call.
            AvCallReceiveSession session = sender as AvCallReceiveSession;

            string data = String.Format("{0},'{1}'", e.SessionId, e.EventData.ToString());
            LogEventInfo logEntry = new LogEventInfo(LogLevel.Info, String.Empty, data);
            // The Custom property lets NLog layouts or rules pick out activity records from other
            // log output.
            logEntry.Properties["Custom"] = "Activity";
            activityLogger.Log(logEntry);
            // Keep in memory X last events
            _activityHistory.Add(new ActivityLogEntry(e, session.StartTime));
        }

        public void Stop()
        {

            AvCallReceiveSession.Changed -= SessionChangedHandler;
        }

        public ActivityLogEntry[] GetAllEntries()
        {
            return _activityHistory.ToArray();
        }

        public ActivityLogEntry[] GetFilteredEntries(String sessionId)
        {
            // String.Equals here is an ordinal, case-sensitive match on the session id.
            return _activityHistory.ToFilteredArray(e => e.ActivityData.SessionId.Equals(sessionId));
        }

        public ActivityLogEntry[] GetFilteredRangeEntries(int startSeq, int count)
        {
            // Keeps entries whose Seq is lower than startSeq, which are the older ones, and passes
            // count as the limit to ToFilteredRangeArray.
            return _activityHistory.ToFilteredRangeArray(e => e.Seq < startSeq, count);
        }
    }
}
