/*
 * Tracks the live audio/video calls that one IVR endpoint handles, and keeps call statistics at
 * two levels: per manager instance and, through static fields, summed over every instance in the
 * process. Callers register each call and its receive session through Add. The manager then
 * subscribes to the call's StateChanged event and drops the entry itself once the call reaches
 * Terminated, so callers never remove entries explicitly. A private lock guards the dictionary,
 * while counters are updated with Interlocked operations and read without locking. Counter updates
 * go through IncrementCallCounter, DecrementCallCounter and IncrementCallDuration, each selected
 * by a CallCounter value.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Ivr.Platform
{
    internal class IvrCallSessionManager
    {
        /// <summary>
        /// Selects which counter pair an update touches. None, and any value that the called method
        /// does not handle, only logs an error. The two DurationTicks values are accepted only by
        /// IncrementCallDuration, and only InCallsEstablishedCurrent and SessionsCurrent can be
        /// decremented.
        /// </summary>
        public enum CallCounter
        {
            None,
            InCallsReceived,
            InCallsEstablished,
            InCallsEstablishedCurrent,
            SessionsCurrent,
            OutCallTry,
            OutSuccess,
            OutTimeout,
            OutTerminatedLocally,
            OutFail,
            OutCallDurationTicks,
            SessionDurationTicks
        }

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Process-wide totals shared by all manager instances. Each is updated together with the
        /// matching instance field below, so a static value is the sum of every update made through
        /// any instance.
        /// </summary>
        private static int s_inCallsReceived = 0; 
        private static int s_inCallsAnswered = 0; 
        private static int s_inCallsEstablishedCurrent = 0; 
        private static int s_sessionsActiveCurrent = 0; 
        private static int s_outCallsTry = 0; 
        private static int s_outCallsSuccess = 0; 
        private static int s_outCallsTimeout = 0;
        private static int s_outCallsFail = 0; 
        private static int s_outCallsTerminatedLocally = 0; 
        private static long s_outCallsDurationTicks = 0; 
        private static long s_sessionsDurationTicks = 0; 

        private object _syncRoot = new object();
        /// <summary>
        /// Maps each tracked call to its session. Entries are added only by Add, and removed either
        /// by Add's own rejection of a terminated call or by the StateChanged handler.
        /// </summary>
        private Dictionary<AudioVideoCall, AvCallReceiveSession> _callsDict;
        private CallReceiveEndpointBase _ivrEndpoint;
        /// <summary>
        /// Per-instance counters. The "Current" ones are gauges that callers raise and lower, the
        /// others only grow, and the tick fields hold summed durations.
        /// </summary>
        private int _inCallsReceived = 0; 
        private int _inCallsAnswered = 0; 
        private int _inCallsEstablishedCurrent = 0; 
        private int _sessionsActiveCurrent = 0; 
        private int _outCallsTry = 0; 
        private int _outCallsSuccess = 0; 
        private int _outCallsTimeout = 0; 
        private int _outCallsFail = 0; 
        private int _outCallsTerminatedLocally = 0; 
        private long _outCallsDurationTicks = 0; 
        private long _sessionsDurationTicks = 0; 

        public CallReceiveEndpointBase  IvrEndpoint
        {
            get { return _ivrEndpoint; }
        }

        public string EndpointUri
        {
            get { return _ivrEndpoint.OwnerUri; }
        }

        public int InCallsReceived
        {
            get { return _inCallsReceived; }
        }

        public int TotalInCallsReceived
        {
            get { return s_inCallsReceived; }
        }

        public int InCallsAnswered
        {
            get { return _inCallsAnswered; }
        }

        public int TotalInCallsAnswered
        {
            get { return s_inCallsAnswered; }
        }

        public int InCallsEstablishedCurrent
        {
            get { return _inCallsEstablishedCurrent; }
        }

        /// <summary>
        /// Reads the static gauge, so it counts established incoming calls across every manager
        /// instance, not just this endpoint.
        /// </summary>
        public int AllInCallsEstablishedCurrent
        {
            get { return s_inCallsEstablishedCurrent; }
        }

        public int SessionsActiveCurrent
        {
            get { return _sessionsActiveCurrent; }
        }

        public int AllSessionsActiveCurrent
        {
            get { return s_sessionsActiveCurrent; }
        }

        public int OutCallsTry
        {
            get { return _outCallsTry; }
        }

        public int TotalOutCallsTry
        {
            get { return s_outCallsTry; }
        }

        public int OutCallsAnswered
        {
            get { return _outCallsSuccess; }
        }

        public int TotalOutCallsAnswered
        {
            get { return s_outCallsSuccess; }
        }

        public int OutCallsTimeout
        {
            get { return _outCallsTimeout; }
        }

        public int TotalOutCallsTimeout
        {
            get { return s_outCallsTimeout; }
        }

        public int OutCallsTerminatedLocally
        {
            get { return _outCallsTerminatedLocally; }
        }

        public int TotalOutCallsTerminatedLocally
        {
            get { return s_outCallsTerminatedLocally; }
        }

        public int OutCallsFail
        {
            get { return _outCallsFail; }
        }

        public int TotalOutCallsFail
        {
            get { return s_outCallsFail; }
        }

        /// <summary>
        /// Converts the summed tick count to a TimeSpan; at 10,000,000 ticks per second, a stored
        /// 36,000,000,000 reads as one hour.
        /// </summary>
        public TimeSpan OutCallsDuration
        {
            get { return TimeSpan.FromTicks(_outCallsDurationTicks); }
        }

        public TimeSpan TotalOutCallsDuration
        {
            get { return TimeSpan.FromTicks(s_outCallsDurationTicks); }
        }

        public TimeSpan SessionsDuration
        {
            get { return TimeSpan.FromTicks(_sessionsDurationTicks); }
        }

        public TimeSpan TotalSessionsDuration
        {
            get { return TimeSpan.FromTicks(s_sessionsDurationTicks); }
        }

        /// <summary>
        /// The endpoint is only stored here; EndpointUri reads its OwnerUri on each access.
        /// </summary>
        public IvrCallSessionManager(CallReceiveEndpointBase ivrEndpoint)
        {
            _callsDict = new Dictionary<AudioVideoCall, AvCallReceiveSession>();
            _ivrEndpoint = ivrEndpoint;
        }

        /// <summary>
        /// Registers a call and its session and arranges automatic removal on termination. The
        /// handler is attached before the state check so a termination cannot slip between them:
        /// either the check sees Terminated, or the event fires and the handler, waiting on the
        /// lock while Add holds it, removes the entry afterwards. Passing a call that is already a
        /// key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void Add(AudioVideoCall callKey, AvCallReceiveSession callSession)
        {
            lock (_syncRoot)
            {
                callKey.StateChanged += callKey_StateChanged;
                _callsDict.Add(callKey, callSession);

                // A call that has already terminated will not raise the Terminated event again, so
                // it is unhooked, taken back out and rejected with InvalidOperationException.
                if (callKey.State == CallState.Terminated)
                {
                    callKey.StateChanged -= callKey_StateChanged;
                    _callsDict.Remove(callKey);
                    throw new InvalidOperationException("IvrCallSessionManager: Call is already terminated. Not adding");
                }

                log.Info("IvrCallSessionManager: Session '{0}' added new call. Total calls: {1}", callSession.Id, _callsDict.Count);
            }
        }

        public bool TryGetCallSession(AudioVideoCall callKey, out AvCallReceiveSession callSession)
        {
            lock (_syncRoot)
            {
                // Returns false with a null session when the call was never added, or has already
                // terminated and been removed.
                return _callsDict.TryGetValue(callKey, out callSession);
            }
        }

        public IEnumerable<AudioVideoCall> GetCallKeys()
        {
            lock (_syncRoot)
            {
                // Copies the keys into a new list while the lock is held, so callers can enumerate
                // the result while other threads add or remove calls.
                return _callsDict.Keys.ToList();
            }
        }

        /// <summary>
        /// Runs on whichever thread raises StateChanged, and acts only on the Terminated
        /// transition. It detaches itself first, so later events for the same call are ignored,
        /// then removes the entry under the lock. A missing entry, logged as a warning, occurs when
        /// Add has already removed a call it saw as terminated.
        /// </summary>
        private void callKey_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                AudioVideoCall key = sender as AudioVideoCall;
                key.StateChanged -= callKey_StateChanged;

                lock (_syncRoot)
                {
                    AvCallReceiveSession session;
                    if (_callsDict.TryGetValue(key, out session))
                    {
                        _callsDict.Remove(key);
                        log.Info("IvrCallSessionManager: Session '{0}' removed terminated call. Total remaining: {1}", session.Id, _callsDict.Count);
                    }
                    else
                    {
                        log.Warn("IvrCallSessionManager: failed to remove terminated call. Total remaining: {0}", _callsDict.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Bumps the instance counter and its static total as two separate atomic steps, so a
        /// reader may briefly see one updated and not the other. Example: two calls arriving on
        /// this endpoint and one on another instance leave InCallsReceived at 2 here and
        /// TotalInCallsReceived at 3.
        /// </summary>
        public void IncrementCallCounter(CallCounter counterType)
        {
            switch (counterType)
            {
                case CallCounter.InCallsReceived:
                    Interlocked.Increment(ref _inCallsReceived);
                    Interlocked.Increment(ref s_inCallsReceived);
                    break;
                // InCallsEstablished feeds the Answered fields and properties.
                case CallCounter.InCallsEstablished:
                    Interlocked.Increment(ref _inCallsAnswered);
                    Interlocked.Increment(ref s_inCallsAnswered);
                    break;
                case CallCounter.InCallsEstablishedCurrent:
                    Interlocked.Increment(ref _inCallsEstablishedCurrent);
                    Interlocked.Increment(ref s_inCallsEstablishedCurrent);
                    break;
                case CallCounter.SessionsCurrent:
                    Interlocked.Increment(ref _sessionsActiveCurrent);
                    Interlocked.Increment(ref s_sessionsActiveCurrent);
                    break;
                case CallCounter.OutCallTry:
                    Interlocked.Increment(ref _outCallsTry);
                    Interlocked.Increment(ref s_outCallsTry);
                    break;
                case CallCounter.OutSuccess:
                    Interlocked.Increment(ref _outCallsSuccess);
                    Interlocked.Increment(ref s_outCallsSuccess);
                    break;
                case CallCounter.OutTimeout:
                    Interlocked.Increment(ref _outCallsTimeout);
                    Interlocked.Increment(ref s_outCallsTimeout);
                    break;
                case CallCounter.OutTerminatedLocally:
                    Interlocked.Increment(ref _outCallsTerminatedLocally);
                    Interlocked.Increment(ref s_outCallsTerminatedLocally);
                    break;
                case CallCounter.OutFail:
                    Interlocked.Increment(ref _outCallsFail);
                    Interlocked.Increment(ref s_outCallsFail);
                    break;
                default:
                    log.Error("Unknown IncrementCallCounter counter: '{0}'", counterType);
                    break;
            }
        }

        /// <summary>
        /// Only the two gauges can go down, and no lower bound is enforced, so a decrement with no
        /// matching increment leaves them negative.
        /// </summary>
        public void DecrementCallCounter(CallCounter counterType)
        {
            switch (counterType)
            {
                case CallCounter.InCallsEstablishedCurrent:
                    Interlocked.Decrement(ref _inCallsEstablishedCurrent);
                    Interlocked.Decrement(ref s_inCallsEstablishedCurrent);
                    break;
                case CallCounter.SessionsCurrent:
                    Interlocked.Decrement(ref _sessionsActiveCurrent);
                    Interlocked.Decrement(ref s_sessionsActiveCurrent);
                    break;
                default:
                    log.Error("Unknown DecrementCallCounter counter: '{0}'", counterType);
                    break;
            }
        }

        /// <summary>
        /// Adds an elapsed tick count to the chosen duration pair. Ticks are 100-nanosecond units,
        /// so passing 50,000,000 adds five seconds; negative values are added as given.
        /// </summary>
        public void IncrementCallDuration(CallCounter counterType, long ticks)
        {
            switch (counterType)
            {
                case CallCounter.OutCallDurationTicks:
                    Interlocked.Add(ref _outCallsDurationTicks, ticks);
                    Interlocked.Add(ref s_outCallsDurationTicks, ticks);
                    break;
                case CallCounter.SessionDurationTicks:
                    Interlocked.Add(ref _sessionsDurationTicks, ticks);
                    Interlocked.Add(ref s_sessionsDurationTicks, ticks);
                    break;
                default:
                    log.Error("Unknown IncrementCallDuration counter: '{0}'", counterType);
                    break;
            }
        }
    }
}
