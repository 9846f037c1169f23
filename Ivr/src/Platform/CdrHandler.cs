/*
 * Keeps one open record per session id from its first progress event until its Terminated event,
 * filling fields as events arrive, and tracks the last availability of each agent. Start
 * subscribes to the static session progress event and to the agent pool's presence notifications;
 * Stop must be called to remove both handlers. Both handlers share _syncRoot around the two
 * dictionaries, while the Mongo writes happen after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;

namespace Ivr.Platform
{
    /// <summary>
    /// Builds a call detail record for each IVR session from its progress events and writes it to
    /// the Mongo CDR store when a session that went through an ACD queue ends. Agent presence records are written the same way:
    /// when an agent's availability changes, the state it leaves is written with the time spent in it.
    /// </summary>
    class CdrHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly Application _app;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// Open records keyed by session id, compared case-sensitively.
        /// </summary>
        private readonly Dictionary<string, CallDetailedRecord> _openRecords = new Dictionary<string, CallDetailedRecord>();
        /// <summary>
        /// Current state of each agent, with agent URIs compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, AgentPresenceRecord> _agentStates = new Dictionary<string, AgentPresenceRecord>(StringComparer.OrdinalIgnoreCase);

        public CdrHandler(Application app)
        {
            _app = app;
        }

        public void Start()
        {
            AvCallReceiveSession.Changed += SessionChangedHandler;
            _app.AcdAgentPool.PresenceManager.PresenceNotificationReceived += AgentPresenceNotificationReceived;
        }

        public void Stop()
        {
            // The session event is static, so without this the handler stays subscribed and keeps
            // writing records.
            AvCallReceiveSession.Changed -= SessionChangedHandler;
            _app.AcdAgentPool.PresenceManager.PresenceNotificationReceived -= AgentPresenceNotificationReceived;
        }

        private void AgentPresenceNotificationReceived(object sender, RemotePresentitiesNotificationEventArgs e)
        {
            // Notifications that carry no aggregated presence state are skipped.
            foreach (var notification in e.Notifications.Where(n => n.AggregatedPresenceState != null))
            {
                AgentPresenceRecord left = null;
                // Taken once per notification, so the leaving record's time in state and the new
                // record's start time meet exactly.
                var now = DateTime.Now;
                lock (_syncRoot)
                {
                    AgentPresenceRecord current;
                    if (_agentStates.TryGetValue(notification.PresentityUri, out current))
                    {
                        // A repeated availability writes nothing and keeps ChangedStateTime, so
                        // time keeps adding up: state A at 10:00, A again at 10:05, B at 10:20
                        // writes A with TimeInState 1200.
                        if (current.NewState == notification.AggregatedPresenceState.Availability)
                        {
                            continue;
                        }
                        // The first notification for an agent writes nothing; it only starts
                        // tracking the state.
                        current.TimeInState = (now - current.ChangedStateTime).TotalSeconds;
                        left = current;
                    }
                    _agentStates[notification.PresentityUri] = new AgentPresenceRecord
                    {
                        AgentUri = notification.PresentityUri,
                        ChangedStateTime = now,
                        NewState = notification.AggregatedPresenceState.Availability
                    };
                }

                var mongoDb = _app.MongoDb;
                // A null MongoDb counts as a failed write and is logged the same way.
                if (left != null && (mongoDb == null || !mongoDb.AddAgentPresence(left)))
                {
                    log.Warn("Presence record of agent '{0}' was not written", left.AgentUri);
                }
            }
        }

        private void SessionChangedHandler(object sender, IvrSessionProgressEventArgs e)
        {
            try
            {
                CallDetailedRecord cdr;
                lock (_syncRoot)
                {
                    // Any first event opens the record; its start time is the session's StartTime
                    // when the sender is an AvCallReceiveSession, else the current time.
                    if (!_openRecords.TryGetValue(e.SessionId, out cdr))
                    {
                        var session = sender as AvCallReceiveSession;
                        cdr = new CallDetailedRecord
                        {
                            SessionId = e.SessionId,
                            CallStartTime = session != null ? session.StartTime : DateTime.Now
                        };
                        _openRecords.Add(e.SessionId, cdr);
                    }
                    Update(cdr, e.EventData);
                    // Returning here releases the lock and keeps the record open for later events.
                    if (e.EventData.EventType != ProgressEventType.Terminated)
                    {
                        return;
                    }
                    // Removed under the lock, so a later event with the same id opens a fresh
                    // record.
                    _openRecords.Remove(e.SessionId);
                }

                // The end time is when the Terminated event is handled, not a time carried by the
                // event.
                cdr.CallEndTime = DateTime.Now;
                // The CDR store keeps the calls of the ACD queues only.
                if (!cdr.IsQueue)
                {
                    return;
                }
                var mongoDb = _app.MongoDb;
                if (mongoDb == null || !mongoDb.AddCdr(cdr))
                {
                    log.Warn("CDR of session '{0}' was not written", cdr.SessionId);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here so they do not reach the session that raised Changed.
                log.WarnException(string.Format("Error handling CDR event of session '{0}'", e.SessionId), ex);
            }
        }

        private static void Update(CallDetailedRecord cdr, ProgressEventArgs args)
        {
            var data = args.EventData;
            object value;
            switch (args.EventType)
            {
                case ProgressEventType.NewIncoming:
                    if (data.TryGetValue(ProgressDataType.CallerUri, out value))
                        cdr.CallerUri = value as string;
                    break;
                case ProgressEventType.InCallStateChanged:
                    // Only a change to Terminated that carries a transition reason sets
                    // TerminationReason; other call states leave it as it was.
                    if (data.TryGetValue(ProgressDataType.CallState, out value) && (value as CallState?) == CallState.Terminated
                        && data.TryGetValue(ProgressDataType.TransitionReason, out value) && value is CallStateTransitionReason)
                        cdr.TerminationReason = (CallStateTransitionReason)value;
                    break;
                case ProgressEventType.AcdAddToQueue:
                    cdr.IsQueue = true;
                    data.TryGetValue(ProgressDataType.QueueName, out value);
                    // A free agent can take the call before its AcdAddToQueue is raised: the removal
                    // then came first and set the time.
                    if (cdr.QueueName != value as string || cdr.Add2QueueTime == default(DateTime))
                        cdr.Add2QueueTime = DateTime.Now;
                    cdr.QueueName = value as string;
                    break;
                case ProgressEventType.AcdRemoveFromQueue:
                    cdr.IsQueue = true;
                    data.TryGetValue(ProgressDataType.QueueName, out value);
                    cdr.QueueName = value as string;
                    if (data.TryGetValue(ProgressDataType.QueueTime, out value) && value is TimeSpan)
                        cdr.Add2QueueTime = DateTime.Now - (TimeSpan)value;
                    break;
                case ProgressEventType.AcdTryCallAgents:
                    // Only the first ring is kept; later rounds of calling agents do not move it.
                    if (cdr.AgentRingTime == default(DateTime))
                        cdr.AgentRingTime = DateTime.Now;
                    if (data.TryGetValue(ProgressDataType.AcdAllAgents, out value) && value != null)
                    {
                        if (cdr.CalledAgents == null)
                            cdr.CalledAgents = new List<string>();
                        // Agents already listed are skipped: "a,b" then "b,c" gives a, b, c. Names
                        // are split on commas without trimming.
                        cdr.CalledAgents.AddRange(value.ToString().Split(',').Where(a => !cdr.CalledAgents.Contains(a)));
                    }
                    break;
                case ProgressEventType.AcdAgentCallStart:
                    // Set on every AcdAgentCallStart, so the last answering agent and its time
                    // win.
                    cdr.AgentAnswerTime = DateTime.Now;
                    if (data.TryGetValue(ProgressDataType.AcdAgent, out value))
                        cdr.AcdAgent = value as string;
                    break;
                case ProgressEventType.TransferSuccess:
                case ProgressEventType.B2bCallTransferSuccess:
                    cdr.HasTransfered = true;
                    break;
            }
        }
    }
}
