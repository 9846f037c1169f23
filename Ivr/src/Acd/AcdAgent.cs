using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using ServiceStack;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Ivr.Platform;
using Ivr.Util;
using System.Xml.XPath;
using System.Xml.Serialization;
using Ivr.Common.Extensions;
using Ivr.ProgressEvent;

namespace Ivr.Acd
{
    using System.Collections.Concurrent;

    /// <summary>
    /// IVR ACD agent runtime instance: allocation, presence and call statistics
    /// </summary>
    class AcdAgent
    {
        /// <summary>
        /// Several instance fields below are written from event handlers and continuations without
        /// taking _syncRoot, so only the Interlocked operations give atomicity.
        /// </summary>
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        private object _syncRoot = new object();

        private AcdAgentCreateSettings _agentSettings;

        /// <summary>
        /// Agent pool for agent. Allocate agent using the pool (AllocateAsync)
        /// </summary>
        private AgentPool _agentPool;

        // Copy from agent settings to avoid external lock in accessor
        // Can only be set on agent creation - the worker queue schedulers use this as static
        /// <summary>
        /// The agent URI identity
        /// </summary>
        private string _uri;

        // Can be changed on-the fly - the worker queue schedulers use this as static
        /// <summary>
        /// Defines whether the ACD system should bother the agent with presence such as "session in use"
        /// or whether just assume anyone is available. This is controlled by the administrator
        /// </summary>
        private bool _ignorePresence;

        // Agent allocation
        /// <summary>
        /// Used to allocate the agent again
        /// </summary>
        private AcdAgentAlloc _agentAlloc;

        /// <summary>
        /// Internal state of the agent being allocated
        /// </summary>
        private bool _isAllocated;

        /// <summary>
        /// Last time we allocated the agent. Can be used to measure the round robin allocation
        /// </summary>
        private DateTime _lastAllocatedTime;

        /// <summary>
        /// Last time the agent has been freed. Can be used to measure the longest idle
        /// </summary>
        private DateTime _freeStartTime;

        /// <summary>
        /// Statistics on total allocations OK count
        /// </summary>
        private int _totalAllocationsOk;

        /// <summary>
        /// Statistics on total allocations fail count (due to timeout)
        /// </summary>
        private int _totalAllocationsFail;

        /// <summary>
        /// Statistics on total allocations free count
        /// </summary>
        private int _totalAllocationsFree;

        /// <summary>
        /// Time of last aggregated presence update to see if we need to fake presence
        /// </summary>
        private DateTime _lastAggregatedPresenceUpdate;

        // Agent presence
        /// <summary>
        /// Last recieved presence availability for the UCMA/LYNC agent presence sitrep
        /// </summary>
        private PresenceAvailability _availability;

        /// <summary>
        /// Defines when the agent last became idle. We'll use it to allocate "longest idle agent first"
        /// </summary>
        private DateTime _presenceIdleStart;

        /// <summary>
        /// Statistics on remote presentity subscription state (not the subscription feature)
        /// </summary>
        private RemotePresentitySubscriptionState _presenceSubscriptionState;

        /// <summary>
        /// Last subscription state change
        /// </summary>
        private DateTime _lastPresenceSubscriptionStateChange;

        // Runtime monitoring
        /// <summary>
        /// Last time the agent instance was touched for internal use
        /// </summary>
        private DateTime _lastAccessTime;

        /// <summary>
        /// Debug purposes if we've faked presence
        /// </summary>
        private bool _isFakeAvailable;

        /// <summary>
        /// Entry for the call the agent is handling. It is swapped with Interlocked.Exchange when a
        /// call starts and when the B2B call terminates, so null means no call is in progress.
        /// </summary>
        private AcdQueueEntry _acdQueueEntry;

        // Statistics - how much the agent was talking to people
        private DateTime? _callStartTime;
        private int _totalCalls;
        /// <summary>
        /// Sum of finished calls only. TotalCallsDuration adds the running call on top of it.
        /// </summary>
        private TimeSpan _totalCallsDuration;

        public AcdAgentCreateSettings AgentSettings
        {
            get { return _agentSettings; }
        }

        public string Uri
        {
            get { return _uri; }
        }

        public bool IgnorePresence
        {
            get { return _ignorePresence; }
        }

        public AgentPool AgentAllocator
        {
            get
            {
                return _agentPool;
            }
        }

        public bool IsAllocated
        {
            get
            {
                return _isAllocated;
            }
        }

        public DateTime LastAllocatedTime
        {
            get
            {
                return _lastAllocatedTime;
            }
        }

        public DateTime FreeStartTime
        {
            get
            {
                return _freeStartTime;
            }
        }

        public DateTime LastAggregatedPresenceUpdate
        {
            get
            {
                return _lastAggregatedPresenceUpdate;
            }
        }

        public PresenceAvailability Availability
        {
            get
            {
                return _availability;
            }
        }

        /// <summary>
        /// StartTime is either MaxValue if the availability is not "Online" (available),
        /// or any other start time when the agent was last seen online.
        /// </summary>
        public DateTime PresenceIdleStart
        {
            get
            {
                return _presenceIdleStart;
            }
        }

        public TimeSpan PresenceIdleDuration
        {
            get
            {
                // MaxValue marks an agent that isn't Online. Subtracting it from now would give a
                // huge negative span, so zero is reported instead.
                if (_presenceIdleStart.Equals(DateTime.MaxValue))
                {
                    return TimeSpan.Zero;
                }

                // For example, an agent that went Online 300 seconds ago reads as 5 minutes idle.
                return DateTime.Now - _presenceIdleStart;
            }
        }

        public DateTime LastPresenceSubscriptionStateChange
        {
            get
            {
                return _lastPresenceSubscriptionStateChange;
            }
        }

        public TimeSpan TotalFreeTime
        {
            get
            {
                // An allocated agent has no free time. Otherwise this is the time since the last
                // Free, or since construction if the agent was never freed.
                if (_isAllocated)
                {
                    return TimeSpan.Zero;
                }

                return DateTime.Now - _freeStartTime;
            }
        }

        public RemotePresentitySubscriptionState PresenceSubscriptionState
        {
            get
            {
                return _presenceSubscriptionState;
            }
        }

        public int TotalAllocationsOk
        {
            get
            {
                return _totalAllocationsOk;
            }
        }

        public int TotalAllocationsFail
        {
            get
            {
                return _totalAllocationsFail;
            }
        }

        public int TotalAllocationsFree
        {
            get
            {
                return _totalAllocationsFree;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                return _lastAccessTime;
            }
        }

        public bool IsFakeAvailable
        {
            get
            {
                return _isFakeAvailable;
            }
        }

        public string CurrentCallQueueName
        {
            // Null while no call is assigned.
            get { return _acdQueueEntry?.OwnerQueue.QueueName; }
        }

        public string CurrentSessionId
        {
            get { return _acdQueueEntry?.CallSession.Id; }
        }

        /// <summary>
        /// Current duration of the agent's handled call (or most recent one)
        /// </summary>
        public TimeSpan CurrentCallDuration
        {
            get
            {
                // The start time is cleared when the B2B call terminates, so this reads zero
                // between calls.
                if (_callStartTime == null)
                {
                    return TimeSpan.Zero;
                }

                return DateTime.Now.Subtract(_callStartTime.Value);
            }
        }

        /// <summary>
        /// Total count of the agent's handled calls
        /// </summary>
        public int TotalCalls
        {
            get
            {
                return _totalCalls;
            }
        }

        /// <summary>
        /// Total duration of all the agent' handled calls
        /// </summary>
        public TimeSpan TotalCallsDuration
        {
            get
            {
                // Includes the in-progress call. On termination that span moves into
                // _totalCallsDuration and CurrentCallDuration drops to zero, so no call is counted
                // twice. For example, 600 s finished plus a call running 45 s gives 645 s.
                return _totalCallsDuration + CurrentCallDuration;
            }
        }

        public override string ToString()
        {
            return "Agent: " + _uri;
        }

        /// <summary>Constructs an agent runtime instance with the admin-defined settings
        /// </summary>
        public AcdAgent(AgentPool agentAllocator, AcdAgentCreateSettings agentSettings)
        {
            _agentPool = agentAllocator;
            _agentSettings = agentSettings;

            // Shortcuts to avoid the constant need to lock the settings object
            _uri = agentSettings.Uri;
            // Copied here and replaced later only through UpdateIgnorePresence.
            _ignorePresence = agentSettings.IgnorePresence;

            // Trivial first state, it will change to present ASAP
            _isAllocated = false;
            _availability = PresenceAvailability.None;

            // The allocation event starts signalled (free) and the presence event unsignalled.
            // Unless presence is ignored, the agent can't be allocated until a presence update or
            // the fake one arrives.
            _agentAlloc = new AcdAgentAlloc(true, false, _ignorePresence, _uri);

            // Stats
            _lastAllocatedTime = DateTime.MinValue;
            // The agent starts free, so free time counts from construction.
            _freeStartTime = DateTime.Now;

            // Presence
            _presenceIdleStart = DateTime.MaxValue;

            // Only presence-driven agents need the stuck-presence check. With presence ignored,
            // the presence event is always open.
            if (!agentSettings.IgnorePresence)
            {
                // One-shot check 60 seconds after creation. The handler unsubscribes itself when
                // it fires.
                TimerItem agentPresenceTimeout = new TimerItem(agentAllocator.IvrApplication.TimerWheel, TimeSpan.FromSeconds(60));
                agentPresenceTimeout.Expired += PresenceStuckTimerCheck;
                agentPresenceTimeout.Start();
            }
        }

        /// <summary>
        /// Fires once. It fakes Online only if no aggregated update ever arrived (the field still
        /// holds its default) and the subscription isn't Terminated. Any real or fake update
        /// beforehand suppresses it.
        /// </summary>
        private void PresenceStuckTimerCheck(object sender, EventArgs e)
        {
            (sender as TimerItem).Expired -= PresenceStuckTimerCheck;

            // At a certain point we must fake the presence so the agent will actually operate! Because the notifications flow isn't reliable for UCMA and Lync 2013 both
            bool presenceNotificationsEnough = (!_lastAggregatedPresenceUpdate.Equals(default(DateTime))) || (_presenceSubscriptionState.Equals(RemotePresentitySubscriptionState.Terminated));
            if (!presenceNotificationsEnough)
            {
                log.Warn("No presence notification ever received for agent '{0}' after timeout. Faking available presence", _uri);
                FakePresenceAvailable();
            }
        }

        /// <summary>
        /// Goes through the normal update path flagged as fake. It restarts the idle clock at now
        /// and opens the presence event.
        /// </summary>
        public void FakePresenceAvailable()
        {
            UpdateAggregatedPresenceAvailability(PresenceAvailability.Online, true);
        }

        /// <summary>
        /// Assigns the queue entry to the agent for a (new) call.
        /// We need to monitor the B2B call state in order to set the agent free again.
        /// Also, we should not process a queue entry with a call/B2B call that
        /// has already been disabled.  
        /// </summary>
        /// <param name="acdQueueEntry">The queue entry</param>
        public void SetStartQueueEntry(AcdQueueEntry acdQueueEntry)
        {
            // Every exception below is caught and logged, so callers get no error back from this
            // method.
            try
            {
                AvCallReceiveSession callSession = acdQueueEntry.CallSession;

                if (callSession == null)
                {
                    throw new ArgumentException("Null call session for SetStartQueueEntry");
                }

                // The new entry is swapped in atomically before the B2B checks run. A non-null
                // previous entry means the agent already held a call.
                AcdQueueEntry oldEntry = Interlocked.Exchange(ref _acdQueueEntry, acdQueueEntry);
                if (oldEntry != null)
                {
                    // This must be a software bug since the agent was assigned twice concurrently (?)
                    log.Error("Agent '{0}' non null AcdQueueEntry at SetStartQueueEntry() start", Uri);
                }

                if ((callSession.B2bSession == null) || (callSession.B2bSession.B2bCall == null))
                {
                    throw new InvalidOperationException("SetStartCallSession: Null B2B");
                }

                // Happens asynchronoysly, so check state until queue alert event handles the reply
                BackToBackCallState b2bCallState = callSession.B2bSession.B2bCall.State;

                // Register for termination/disconnection so the B2B terminates the calls on timeout
                // We also need to potentially free the agent if we never receive the session terminated event!
                callSession.B2bSession.B2bCall.StateChanged += B2bCall_StateChanged;

                // Only Established, or Establishing with both legs Establishing or Established,
                // counts as a started call. Any other state unhooks the handler before throwing,
                // so no termination is tracked for it.
                if (b2bCallState == BackToBackCallState.Established)
                {
                    // Can go ahead
                }
                else if (b2bCallState == BackToBackCallState.Establishing)
                {
                    // This may happen due to a Phone-to-Phone transfer UCMA/Lync bug. While the bug doesn't seem to affect Windows Phones,
                    // it does affect some other phones. The remote party that got the called party to do the P2P transfer sees some race
                    // condition in which the called party is disconnected and connected as first, followed by established for actual P2P call
                    CallState state1 = callSession.B2bSession.B2bCall.Call1.State;
                    CallState state2 = callSession.B2bSession.B2bCall.Call2.State;

                    if (((state1 == CallState.Establishing) || (state1 == CallState.Established)) && ((state2 == CallState.Establishing) || (state2 == CallState.Established)))
                    {
                        log.Info("Ignoring agent '{0}' phone transfer timing bug. B2B calls state: '{1}', '{2}'", Uri, state1, state2);
                        // Ignore this known bug
                    }
                    else
                    {
                        // Explicity unregister since we didn't start the call after all
                        callSession.B2bSession.B2bCall.StateChanged -= B2bCall_StateChanged;
                        throw new InvalidOperationException("SetStartCallSession: B2B not established");
                    }
                }
                else
                {
                    // Explicity unregister since we didn't start the call after all
                    callSession.B2bSession.B2bCall.StateChanged -= B2bCall_StateChanged;

                    log.Warn("SetStartCallSession: Illegal B2B state is '{0}'", b2bCallState);
                    throw new InvalidOperationException("SetStartCallSession: B2B not established");
                }

                // Start clocking the call duration statistics
                _totalCalls++;
                // Call count and start time change only after the state checks pass, so rejected
                // entries aren't counted.
                _callStartTime = DateTime.Now;

                // Tell the world
                callSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdAgentCallStart,
                    ProgressDataType.AcdAgent, _uri));
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Agent '{0}' SetStartQueueEntry error. Ignoring", _uri);
            }
        }

        /// <summary>
        /// Monitors the B2B call state in order to set the agent free again.
        /// </summary>
        private void B2bCall_StateChanged(object sender, BackToBackCallStateChangedEventArgs e)
        {
            BackToBackCallState b2bCallState = e.State;

            // Only Terminated matters. The handler unhooks itself so a later notification can't
            // end the call a second time.
            if (b2bCallState == BackToBackCallState.Terminated)
            {
                BackToBackCall b2bCall = sender as BackToBackCall;
                b2bCall.StateChanged -= B2bCall_StateChanged;

                // Atomic take, so the entry is cleared and reported by exactly one termination.
                AcdQueueEntry acdQueueEntry = Interlocked.Exchange(ref _acdQueueEntry, null);
                if (acdQueueEntry == null)
                {
                    // Bug
                    log.Error("Agent '{0}' null AcdQueueEntry terminated B2B call", _uri);
                    // The start time is cleared anyway so CurrentCallDuration stops running.
                    _callStartTime = null;
                }
                else if (_callStartTime != null)
                {
                    // Ignore any agent/call duration stats if the queue entry is blank
                    TimeSpan agentCallSessionDuration = DateTime.Now.Subtract(_callStartTime.Value);
                    // For example, a call started 90 s earlier adds 90 s to the total, and the
                    // same 90 s goes out with the AcdAgentCallEnd event.
                    _totalCallsDuration += agentCallSessionDuration;
                    _callStartTime = null;
                    acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdAgentCallEnd,
                        ProgressDataType.AcdAgent, _uri, ProgressDataType.AcdAgentCallDuration, agentCallSessionDuration));
                }
            }
        }

        /// <summary>
        /// Methods to allocate the agent using the pool
        /// </summary>
        public async Task AllocateAsync(CancellationToken cancellationToken)
        {
            // Waits for both the allocation token and presence. Success marks the agent allocated.
            // Any failure, including timeout or cancellation (which the alloc reports as
            // TimeoutException), counts as a fail and is rethrown.
            try
            {
                log.Debug("Trying to allocate agent '{0}'", _uri);
                await _agentAlloc.WaitAsync(cancellationToken);
                int successTotal = _totalAllocationsOk++;
                log.Debug("Agent '{0}' allocated OK. Total: {1}", _uri, successTotal);
                SetAgentAllocatedInternal();
            }
            catch (Exception ex)
            {
                int failTotal = Interlocked.Increment(ref _totalAllocationsFail);
                log.Debug("Agent '{0}' allocation fail. Total: {1}", _uri, failTotal);
                throw ex;
            }
        }

        public async Task AllocateAsync(TimeSpan timeout)
        {
            // The token source lives until the wait ends, whatever the outcome.
            using (CancellationTokenSource cts = new CancellationTokenSource(timeout))
            {
                await AllocateAsync(cts.Token);
            }
        }

        public Task AllocateAsync(int millisecondsDelay)
        {
            // For example, 500 gives a half-second timeout.
            return AllocateAsync(TimeSpan.FromMilliseconds(millisecondsDelay));
        }

        public Task AllocateAsync()
        {
            // No timeout: waits until the agent is both free and present.
            return AllocateAsync(CancellationToken.None);
        }

        /// <summary>
        /// Allocates only if both events are already signalled. No Task is created and nothing
        /// waits.
        /// </summary>
        public bool TryAllocateImmediate()
        {
            if (_agentAlloc.TryZeroWait())
            {
                SetAgentAllocatedInternal();
                return true;
            }

            return false;
        }

        public void Free()
        {
            _totalAllocationsFree++;

            if (!_isAllocated)
            {
                log.Error("Agent '{0}' is not allocated in Free!", _uri);
            }

            // Must come before Release. Once the event is set, another waiter can allocate the
            // agent and mark it allocated, and a later free update would overwrite that.
            SetAgentFreeInternal();

            _agentAlloc.Release();
        }

        /// <summary>Asynchronously attempts to allocate any agent out of enumerable list of agents based on an allocation timeout.
        /// Creates a cancellation token source wrapper on allocation timeout and forwards the token
        /// </summary>
        /// <param name="agents">The enumerable of agents (agent pool)</param>
        /// <param name="timeout">Timeout</param>
        /// <returns>Task that creates the agent</returns>
        public static Task<AcdAgent> AllocateAnyAsync(IEnumerable<AcdAgent> agents, TimeSpan timeout)
        {
            // Callers of this overload get a result or a fault. A cancelled inner task is turned
            // into TimeoutException, never left as Canceled.
            TaskCompletionSource<AcdAgent> tcs = new TaskCompletionSource<AcdAgent>();

            CancellationTokenSourceWrapper cts = new CancellationTokenSourceWrapper(timeout);

            int completedCnt = 0;
            AllocateAnyAsync(agents, cts.Token).ContinueWith(t =>
            {
                if (t.Exception != null || t.IsCanceled)
                {
                    if (t.Exception != null)
                    {
                        tcs.TrySetException(t.Exception);
                    }
                    else
                    {
                        tcs.TrySetException(new TimeoutException("AcdAgent.AllocateAnyAsync was canceled (?)"));
                    }
                }
                else
                {
                    tcs.TrySetResult(t.Result);
                }

                // Perhaps we have an agent to cancel? This only happens if we have 2 or more agents and the call was still not cancelled.
                // So to avoid an expensive check we just do what we need and assume it'll work. If the call doesn't get cancelled due to
                // an agent allocation, it's fine...
                if (agents.Count() > 1)
                {
                    cts.Cancel();
                }
                
                if (Interlocked.Increment(ref completedCnt) == agents.Count())
                {
                    cts.Dispose();
                }
            });

            return tcs.Task;
        }

        /// <summary>Asynchronously attempts to allocate any agent out of enumerable list of agents.
        /// The task fails if all allocations fail and is canceled if all allocations are canceled.
        /// </summary>
        /// <param name="agents">The enumerable of agents (agent pool subset)</param>
        /// <returns>Task that creates the agent</returns>
        public static Task<AcdAgent> AllocateAnyAsync(IEnumerable<AcdAgent> agents, CancellationToken token)
        {
            // Starts an allocation on each agent. The first success wins, and any later success is
            // freed at once. The result faults or cancels only when every started allocation has
            // failed, using the last failure's outcome.
            TaskCompletionSource<AcdAgent> tcs = new TaskCompletionSource<AcdAgent>();

            AcdAgent winner = null;
            int failCnt = 0;
            // This must be defined  since Agents object count may be lazily enumerated and not defined
            // It starts at 1 for the loop itself, so no outcome is decided before every allocation has started
            int allocateTries = 1;
            Task lastFailed = null;

            // Enumeration stops once a winner is recorded, so agents after it may never be tried.
            foreach (AcdAgent agent in agents)
            {
                // Out of the loop if winner found
                if (winner != null)
                {
                    break;
                }

                allocateTries++;

                // Captured per iteration so each continuation returns or frees its own agent.
                AcdAgent tmpAgent = agent;
                agent.AllocateAsync(token).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        lastFailed = t;
                        // Last failed allocation? Or aggregate exception of N agents
                        if (Interlocked.Increment(ref failCnt) == allocateTries)
                        {
                            log.Debug("All {0} agent allocations failed", agents.Count());
                            tcs.TrySetException(t.Exception);
                        }
                    }
                    else if (t.IsCanceled)
                    {
                        lastFailed = t;
                        if (Interlocked.Increment(ref failCnt) == allocateTries)
                        {
                            log.Warn("All {0} agent allocations canceled (??)", agents.Count());
                            tcs.TrySetCanceled();
                        }
                    }
                    else
                    {
                        // Interlocked keeps the winner to one even when completions race on
                        // different threads.
                        if (Interlocked.CompareExchange(ref winner, tmpAgent, null) == null)
                        {
                            winner = tmpAgent;
                            tcs.TrySetResult(winner);
                            log.Info("Agent '{0}' is the allocation winner", winner.Uri);
                        }
                        else
                        {
                            log.Info("Agent '{0}' was allocated but agent '{1}' is already the winner. Freeing it", tmpAgent.Uri, winner.Uri);
                            // A second agent also got allocated. Freeing it releases its token for
                            // other callers.
                            tmpAgent.Free();
                        }
                    }
                });
            }

            // The loop end counts as the final try, so the outcome is decided only after every start
            if (Interlocked.Increment(ref failCnt) == allocateTries)
            {
                if (lastFailed == null)
                {
                    tcs.TrySetException(new InvalidOperationException("AcdAgent.AllocateAnyAsync has no agents"));
                }
                else if (lastFailed.Exception != null)
                {
                    tcs.TrySetException(lastFailed.Exception);
                }
                else
                {
                    tcs.TrySetCanceled();
                }
            }

            return tcs.Task;
        }

        /// <summary>
        /// Records presence and drives the presence event: Online and IdleOnline open it, and
        /// anything else closes it. Only Online restarts the idle clock. IdleOnline keeps the
        /// earlier start, which stays MaxValue if the agent wasn't Online before.
        /// </summary>
        public void UpdateAggregatedPresenceAvailability(PresenceAvailability availability, bool isFakeAvailble)
        {
            if (!isFakeAvailble)
            {
                log.Debug("Agent '{0}' presence update {1} --> {2}", _uri, _availability, availability);
            }
            else
            {
                log.Debug("Agent '{0}' *fake* presence update {1} --> {2}", _uri, _availability, availability);
            }

            _isFakeAvailable = isFakeAvailble;
            // Set for fake updates too. The stuck-presence check only needs to see that some
            // update happened.
            _lastAggregatedPresenceUpdate = DateTime.Now;

            _availability = availability;
            if (_availability == PresenceAvailability.Online)
            {
                // Create OR update - idle time for presence agent sorting
                _presenceIdleStart = DateTime.Now;
                _agentAlloc.SetPresenceAvailable(true);
                log.Debug("'{0}' SetPresenceAvailable *true*", Uri);
            }
            else if (_availability == PresenceAvailability.IdleOnline)
            {
                _agentAlloc.SetPresenceAvailable(true);
                log.Debug("'{0}' SetPresenceAvailable *true*", Uri);
            }
            else
            {
                // Resetting idle status to "not available"
                _presenceIdleStart = DateTime.MaxValue;
                _agentAlloc.SetPresenceAvailable(false);
                log.Debug("'{0}' SetPresenceAvailable *false*", Uri);
            }
        }

        /// <summary>
        /// A Terminated state here stops the stuck-presence check from faking Online.
        /// </summary>
        public void UpdatePresenceSubscriptionState(RemotePresentityStateChange presentityStateChange)
        {
            _presenceSubscriptionState = presentityStateChange.State;
            _lastPresenceSubscriptionStateChange = DateTime.Now;
        }

        public void Touch()
        {
            _lastAccessTime = DateTime.Now;
        }

        public void UpdateIgnorePresence(bool ignorePresence)
        {
            // The alloc object is switched first. When presence starts to matter again, its new
            // presence event begins closed, so the last known availability is replayed into it.
            _agentAlloc.UpdateIgnorePresence(ignorePresence);

            if (!ignorePresence)
            {
                log.Debug("Agent '{0}' simulating last presence availability '{1}'", _uri, _availability);
                UpdateAggregatedPresenceAvailability(_availability, false);
            }

            _ignorePresence = ignorePresence;
        }

        private void SetAgentAllocatedInternal()
        {
            _isAllocated = true;
            // Round robin ordering sorts on this value.
            _lastAllocatedTime = DateTime.Now;
        }

        private void SetAgentFreeInternal()
        {
            if (!_isAllocated)
            {
                log.Error("SetAgentFreeInternal: agent '{0}' is already free", _uri);
            }

            _isAllocated = false;
            _freeStartTime = DateTime.Now;
            _totalAllocationsFree++;
        }

        /// <summary>
        /// This defines a comparer for a sortable (SortedList-alike) or searchable (BinarySearch-alike) collection
        /// that will define the order of the idle availability agents. Agents that had "idle availability" for
        /// a longer time will be front row of the collection
        /// Note that if the agents aren't allocated, we might go to an IM-ing (busy) agent...
        /// </summary>
        public static int LongestIdleComparer(AcdAgent x, AcdAgent y)
        {
            // Nulls sort first. Among agents, the earlier idle start sorts first, and agents not
            // Online hold MaxValue and sort last. For example, Online 10 minutes ago sorts before
            // Online 2 minutes ago.
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }

                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return x._presenceIdleStart.CompareTo(y._presenceIdleStart);
        }

        /// <summary>
        /// This defines a comparer for a sortable (SortedList-alike) or searchable (BinarySearch-alike) collection
        /// that will define the order of the idle availability agents. Agents that hadn't been allocated for
        /// a longer time will be front row of the collection
        /// WARNING: Remember: all unallocated agents are IDLE! 
        /// </summary>
        public static int RoundRobinComparer(AcdAgent x, AcdAgent y)
        {
            // Nulls sort first. Never-allocated agents hold MinValue and also lead. After them,
            // the agent allocated longest ago comes first.
            if (x == null)
            {
                if (y == null)
                {
                    return 0;
                }

                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            return x._lastAllocatedTime.CompareTo(y._lastAllocatedTime);
        }
    }
}
