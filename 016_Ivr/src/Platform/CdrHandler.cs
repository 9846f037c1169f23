using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using NLog;

namespace Ivr.Platform
{
    /// <summary>
    /// Builds a call detail record for each IVR session from its progress events and writes it to
    /// the Mongo CDR store when the session ends.
    /// </summary>
    class CdrHandler
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        private readonly Application _app;
        private readonly object _syncRoot = new object();
        private readonly Dictionary<string, CallDetailedRecord> _openRecords = new Dictionary<string, CallDetailedRecord>();

        public CdrHandler(Application app)
        {
            _app = app;
        }

        public void Start()
        {
            AvCallReceiveSession.Changed += SessionChangedHandler;
        }

        public void Stop()
        {
            AvCallReceiveSession.Changed -= SessionChangedHandler;
        }

        private void SessionChangedHandler(object sender, IvrSessionProgressEventArgs e)
        {
            try
            {
                CallDetailedRecord cdr;
                lock (_syncRoot)
                {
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
                    if (e.EventData.EventType != ProgressEventType.Terminated)
                    {
                        return;
                    }
                    _openRecords.Remove(e.SessionId);
                }

                cdr.CallEndTime = DateTime.Now;
                var mongoDb = _app.MongoDb;
                if (mongoDb == null || !mongoDb.AddCdr(cdr))
                {
                    log.Warn("CDR of session '{0}' was not written", cdr.SessionId);
                }
            }
            catch (Exception ex)
            {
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
                    if (data.TryGetValue(ProgressDataType.CallState, out value) && (value as CallState?) == CallState.Terminated
                        && data.TryGetValue(ProgressDataType.TransitionReason, out value) && value is CallStateTransitionReason)
                        cdr.TerminationReason = (CallStateTransitionReason)value;
                    break;
                case ProgressEventType.AcdAddToQueue:
                    cdr.IsQueue = true;
                    cdr.Add2QueueTime = DateTime.Now;
                    if (data.TryGetValue(ProgressDataType.QueueName, out value))
                        cdr.QueueName = value as string;
                    break;
                case ProgressEventType.AcdTryCallAgents:
                    if (cdr.AgentRingTime == default(DateTime))
                        cdr.AgentRingTime = DateTime.Now;
                    if (data.TryGetValue(ProgressDataType.AcdAllAgents, out value) && value != null)
                    {
                        if (cdr.CalledAgents == null)
                            cdr.CalledAgents = new List<string>();
                        cdr.CalledAgents.AddRange(value.ToString().Split(',').Where(a => !cdr.CalledAgents.Contains(a)));
                    }
                    break;
                case ProgressEventType.AcdAgentCallStart:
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
