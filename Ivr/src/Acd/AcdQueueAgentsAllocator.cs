/*
 * Picks which agents to ring for one queued call, using the queue's agent groups in priority
 * order. AcdQueueAgentsAllocator takes agents from the shared AgentPool, keeps a full set and a
 * remaining set, and takes agents out of the remaining set as they are handed out.
 * AllocateAgentsAsync first tries TryAllocateAgentsImmediate for agents free right now. If none
 * are free, it waits for any remaining agent to become free until the queue time runs out, the
 * caller exits by DTMF, or the incoming call ends. Each result is returned as an
 * AgentsAndMaxCallTime with an alert timeout taken from the group.
 */
using Ivr.Common.Extensions;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Acd
{
    /// <summary>
    /// Result of one allocation: the agents to ring together and how long they may be alerted,
    /// taken from the group's AlertTime or 30 seconds by default.
    /// </summary>
    internal class AgentsAndMaxCallTime
    {
        private IEnumerable<AcdAgent> _agentsToCall;
        private TimeSpan _maxCallTime;

        public IEnumerable<AcdAgent> AgentsToCall { get { return _agentsToCall;  } }
        public TimeSpan MaxCallTime { get { return _maxCallTime; } }

        public AgentsAndMaxCallTime(IEnumerable<AcdAgent> agentsToCall, TimeSpan maxCallTime)
        {
            _agentsToCall = agentsToCall;
            _maxCallTime = maxCallTime;
        }
    }

    /// <summary>
    /// Holds the allocation state for a single AcdQueueEntry, so it is reused across repeated calls
    /// to AllocateAgentsAsync for the same caller.
    /// </summary>
    internal class AcdQueueAgentsAllocator
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private AcdQueueEntry _acdQueueEntry;
        private AcdQueue _ownerQueue;
        private AgentPool _agentPool;

        /// <summary>
        /// Agents not yet offered to this caller in the current cycle; agents are removed once
        /// allocated and the map is refilled from _origAgentsDict when it runs out.
        /// </summary>
        private Dictionary<string, AcdAgent> _remainingAgentsDict;
        /// <summary>
        /// Full set of agents for this caller, copied once at construction; RemoveNoRetryAgents
        /// shrinks it so those agents are not added back on refill.
        /// </summary>
        private Dictionary<string, AcdAgent> _origAgentsDict;

        //--------------------------------------------------------------------------------
        public AcdQueueEntry AcdQueueEntry { get { return _acdQueueEntry; } }

        //--------------------------------------------------------------------------------
        public AcdQueueAgentsAllocator(AcdQueueEntry acdQueueEntry)
        {
            _acdQueueEntry = acdQueueEntry;
            _ownerQueue = acdQueueEntry.OwnerQueue;
            _agentPool = _ownerQueue.QueueManager.IvrApplication.AcdAgentPool;

            // Flattens every group's agents into create settings; an agent listed in several
            // groups yields several settings with the same URI.
            var agentsSettings = _acdQueueEntry.OwnerQueue.AgentsOfGroupsList.SelectMany(g => g.AgentsAndPriorities,
                                                                            (g, a) => new AcdAgentCreateSettings(a.GetUri(), a.AgentData.IgnorePresence));
            // The map is filled by indexer assignment, so a repeated URI collapses to one entry,
            // and agents already in the pool are reused rather than created.
            _remainingAgentsDict = _agentPool.CreateAgentsMap(agentsSettings);
            // Copied, not shared, so removing allocated agents from the remaining map leaves the
            // full set intact.
            _origAgentsDict = new Dictionary<string, AcdAgent>(_remainingAgentsDict);

            // Registers this allocator with the queue entry it serves.
            acdQueueEntry.SetAgentAllocator(this);
            log.Debug("Initialized AcdQueueAgentsAllocator with {0} agents", _remainingAgentsDict.Count); 
        }

        //--------------------------------------------------------------------------------
        public async Task<AgentsAndMaxCallTime> AllocateAgentsAsync(TimeSpan remainingQueueTimeout)
        {
            // A zero or negative remaining timeout fails fast instead of starting a wait that
            // would cancel at once.
            if (remainingQueueTimeout <= TimeSpan.Zero)
            {
                throw new TimeoutException("No more time remaining for calling agents");
            }

            // Once every agent has been offered, the cycle starts again from the full set; if the
            // full set is empty too, the call fails with OperationFailureException.
            if (_remainingAgentsDict.Count == 0)
            {
                // we called all available agents so we refill the dictionary
                if (_origAgentsDict.Count == 0)
                {
                    // No agents for this queue
                    string failMessage = "No more agents left to call";
                    log.Warn(failMessage);
                    throw new Microsoft.Rtc.Signaling.OperationFailureException(failMessage);
                }

                foreach (var kvp in _origAgentsDict)
                {
                    _remainingAgentsDict.Add(kvp.Key, kvp.Value);
                }
            }

            // Agents are only taken while the caller's call is still Established, so no agent is
            // reserved for a call that is gone.
            if (_acdQueueEntry.CallSession.InCall.State != CallState.Established)
            {
                throw new Microsoft.Rtc.Signaling.OperationFailureException("Incoming call is not established");
            }

            // A non-empty result here is returned at once; null or an empty list falls through to
            // the waiting path.
            var allocatedAgents = TryAllocateAgentsImmediate();

            // Allocated agents leave the remaining map so the next call to this method moves on to
            // other agents.
            if (allocatedAgents != null &&
                allocatedAgents.AgentsToCall != null &&
                allocatedAgents.AgentsToCall.Count() > 0)
            {
                // Remove from remaining agents
                foreach (var agent in allocatedAgents.AgentsToCall)
                {
                    _remainingAgentsDict.Remove(agent.Uri);
                }

                return allocatedAgents;
            }

            // The wait ends on whichever fires first: the queue timeout, the DTMF exit token, or
            // the call ending, which cancels the linked source.
            using (var queueTimeoutCts = new CancellationTokenSource(remainingQueueTimeout))
            {
                // use a separate cancellation token to cancel wait for connectivity on call teardown
                // this is required because the AcdCall object might outlive the IncomingCallSession object
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(_acdQueueEntry.DtmfExitCancelToken, queueTimeoutCts.Token))
                {
                    // cancel cts when call closes
                    var call = _acdQueueEntry.CallSession.InCall;
                    EventHandler<CallStateChangedEventArgs> stateChangedHandler = null;
                    // Unsubscribes itself on Terminated so the call object does not keep this
                    // handler and the token source alive.
                    stateChangedHandler = (sender, e) =>
                    {
                        if (e.State == CallState.Terminated)
                        {
                            call.StateChanged -= stateChangedHandler;
                            cts.Cancel();
                        }
                    };

                    call.StateChanged += stateChangedHandler;

                    // Checked after subscribing so that a call which ended just before the handler
                    // was attached still cancels the wait.
                    if (call.State == CallState.Terminated)
                    {
                        call.StateChanged -= stateChangedHandler;
                        cts.Cancel();
                    }

                    try
                    {
                        // Completes with whichever remaining agent becomes free first;
                        // cancellation of cts ends the wait.
                        var allocatedAgent = await AcdAgent.AllocateAnyAsync(_remainingAgentsDict.Values, cts.Token);
                        _remainingAgentsDict.Remove(allocatedAgent.Uri);
                        log.Info("Allocated non-immediate agent: '{0}'", allocatedAgent);

                        var orderedGroups = _acdQueueEntry.OwnerQueue.AgentsOfGroupsList.OrderBy(g => g.GroupPriority.Priority);
                        TimeSpan alertTimeout = TimeSpan.FromSeconds(30);

                        // Uses the first group in priority order that holds the agent and has a
                        // positive AlertTime; groups with zero or negative values are logged and
                        // skipped. With no match the timeout stays 30 seconds.
                        foreach (var g in orderedGroups)
                        {
                            if (g.AgentsAndPriorities.FirstOrDefault(a => a.GetUri() == allocatedAgent.Uri) != null)
                            {
                                var gAlertTicks = g.GroupPriority.AlertTime;
                                if (gAlertTicks > 0)
                                {
                                    alertTimeout = TimeSpan.FromSeconds(gAlertTicks);
                                    break;
                                }
                                else
                                {
                                    log.Warn("Illegal AlertTime: {0}", gAlertTicks);
                                }
                            }
                        }

                        // The waiting path always hands back exactly one agent.
                        return new AgentsAndMaxCallTime(new AcdAgent[] { allocatedAgent }, alertTimeout);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    finally
                    {
                        // Cancelling in finally ends any work still linked to cts, and the handler
                        // is removed on every exit, whether the method returns or throws.
                        cts.Cancel();
                        call.StateChanged -= stateChangedHandler;
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------
        private AgentsAndMaxCallTime TryAllocateAgentsImmediate()
        {
            List<AcdAgent> res = new List<AcdAgent>();

            var orderedGroups = _acdQueueEntry.OwnerQueue.AgentsOfGroupsList.OrderBy(g => g.GroupPriority.Priority);

            // Guards the loop; with no allocation it normally runs at most two rounds, since the
            // second round starts with every agent restored.
            int anomalyDetection = 0;

            // Each round walks the groups in priority order. If nobody can be taken and some
            // agents were left out of this pass, they are restored and the walk repeats. Once every
            // agent of the full set is in the remaining map, everyone was already considered.
            while (true)
            {
                if (++anomalyDetection == 1000)
                {
                    throw new InvalidProgramException("Stuck in TryAllocateAgentsImmediate()!!");
                }
                foreach (var group in orderedGroups)
                {
                    IEnumerable<AcdAgent> orderedAgents;
                    switch (group.GroupPriority.RoutingMethod)
                    {
                        case RoutingMethod.serial:
                            // Serial groups try agents in ascending Priority and stop at the first
                            // one that can be taken.
                            orderedAgents = group.AgentsAndPriorities
                                                .Where(a => _remainingAgentsDict.ContainsKey(a.GetUri()))
                                                .OrderBy(a => a.Priority)
                                                .Select(a => _remainingAgentsDict[a.GetUri()]);
                            break;

                        case RoutingMethod.parallel:
                            // Parallel groups keep the configured order and collect every agent
                            // that can be taken, so several agents may be rung at once.
                            orderedAgents = group.AgentsAndPriorities
                                                .Where(a => _remainingAgentsDict.ContainsKey(a.GetUri()))
                                                .Select(a => _remainingAgentsDict[a.GetUri()]);
                            break;

                        case RoutingMethod.roundRobin:
                            List<AcdAgent> initialRrOrderedAgents = group.AgentsAndPriorities
                                                .Where(a => _remainingAgentsDict.ContainsKey(a.GetUri()))
                                                .Select(a => _remainingAgentsDict[a.GetUri()]).ToList();

                            // Round-robin and longest-idle groups sort only the remaining agents
                            // with the comparer from AcdAgent and then stop at the first one
                            // taken.
                            initialRrOrderedAgents.Sort(AcdAgent.RoundRobinComparer);
                            orderedAgents = initialRrOrderedAgents;
                            break;

                        case RoutingMethod.longestIdle:
                            List<AcdAgent> initialLiOrderedAgents = group.AgentsAndPriorities
                                                .Where(a => _remainingAgentsDict.ContainsKey(a.GetUri()))
                                                .Select(a => _remainingAgentsDict[a.GetUri()]).ToList();

                            initialLiOrderedAgents.Sort(AcdAgent.LongestIdleComparer);
                            orderedAgents = initialLiOrderedAgents;
                            break;

                        case RoutingMethod.attendant:
                            throw new NotImplementedException("RoutingMethod.attendant is not supported");

                        default:
                            throw new InvalidOperationException("Illegal routing method: " + group.GroupPriority.RoutingMethod);
                    }

                    foreach (var agent in orderedAgents)
                    {
                        if (agent.TryAllocateImmediate())
                        {
                            res.Add(agent);
                            // For every method except parallel, one agent is enough, so the scan
                            // of this group ends.
                            if (group.GroupPriority.RoutingMethod != RoutingMethod.parallel)
                            {
                                break;
                            }
                        }
                    }
                    // The first group in priority order that yields any agent decides the result
                    // and its alert time; lower-priority groups are not tried.
                    if (res.Count > 0)
                    {
                        // AlertTime is in seconds; for example 20 gives 20 seconds, while 0 or a
                        // negative value gives the 30-second default.
                        var alertTimeoutFromQueue = group.GroupPriority.AlertTime > 0
                            ? TimeSpan.FromSeconds(group.GroupPriority.AlertTime)
                            : TimeSpan.FromSeconds(30);
                        AgentsAndMaxCallTime tryAgentsResult = new AgentsAndMaxCallTime(res, alertTimeoutFromQueue);

                        return tryAgentsResult;
                    }
                }
                // If the whole set was already available to this round and nobody could be taken,
                // no agent is free right now, so null sends the caller to the waiting path.
                if (_origAgentsDict.Keys.All(k => _remainingAgentsDict.ContainsKey(k)))
                {
                    return null;
                }

                // Adds back agents offered earlier in this cycle so the next round can consider
                // them again before giving up.
                foreach (var kvp in _origAgentsDict)
                {
                    if (!_remainingAgentsDict.ContainsKey(kvp.Key))
                    {
                        _remainingAgentsDict.Add(kvp.Key, kvp.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Removes agents from the full set only; an agent still in the remaining map can still be
        /// offered until that map runs out.
        /// </summary>
        public void RemoveNoRetryAgents(IEnumerable<AcdAgent> noRetryAgents)
        {
            foreach (var agent in noRetryAgents)
            {
                // An agent that is not in the full set, for example one removed earlier, is logged
                // and skipped.
                if (!_origAgentsDict.Remove(agent.Uri))
                {
                    log.Error("AcdQueueAgentsAllocator: _origAgentsDict Failed to find agent to remove: '{0}'", agent.Uri);
                }
            }
        }
    }
}
