/*
 * Rings a set of agents at once for one queued call and hands the caller to the first agent who
 * answers. RunAsync creates one AcdCaller per agent with its own headers, announces the attempt
 * through a progress event and starts every call. The first successful establishment wins through
 * a compare-exchange and is self-transferred, and the other callers are terminated and their
 * agents freed. If every attempt fails, the returned task faults with
 * AcdParallelCallCanceledException when cancellation was requested, or else with
 * AcdParallelCallException. That exception lists the agents that failed for reasons other than an
 * establish timeout.
 */
using Ivr.Helpers;
using ServiceStack.Text;
using Ivr.ProgressEvent;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Common;
using Ivr.Platform;
using Ivr.ServiceModel.Types;

namespace Ivr.Acd
{
    /// <summary>
    /// Raised when every parallel attempt failed; NoRetryAgents holds the agents whose failure was
    /// not an establish timeout.
    /// </summary>
    internal class AcdParallelCallException : Exception
    {
        private IEnumerable<AcdAgent> _noRetryAgents;

        public IEnumerable<AcdAgent> NoRetryAgents
        {
            get { return _noRetryAgents; }
        }

        public AcdParallelCallException(IEnumerable<AcdAgent> noRetryAgents, string message) : base(message)
        {
            _noRetryAgents = noRetryAgents;
        }
    }

    /// <summary>
    /// Raised instead of AcdParallelCallException when every attempt failed and cancellation had
    /// been requested by then.
    /// </summary>
    internal class AcdParallelCallCanceledException : Exception
    {
        public AcdParallelCallCanceledException(string message) : base(message)
        {
            
        }
    }

    internal class AcdParallelCaller
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        private AcdQueueEntry _acdQueueEntry;
        private IEnumerable<AcdAgent> _agentsToCall;
        private TimeSpan _maxTime;

        /// <summary>
        /// Put first in the headers of every agent call built by CreateAcdHeaders.
        /// </summary>
        public static SignalingHeader NoVoicemailHeader = new SignalingHeader("Ms-Target-Class", "Secondary");

        public AcdQueueEntry AcdQueueEntry
        {
            get { return _acdQueueEntry; }
        }

        public IEnumerable<AcdAgent> AgentsToCall
        {
            get { return _agentsToCall; }
        }

        public TimeSpan MaxTime
        {
            get { return _maxTime; }
        }

        public AcdParallelCaller(AcdQueueEntry acdQueueEntry, IEnumerable<AcdAgent> agentsToCall, TimeSpan maxTime)
        {
            _acdQueueEntry = acdQueueEntry;
            _agentsToCall = agentsToCall;
            _maxTime = maxTime;
        }

        /// <summary>
        /// The returned task's result is the winning agent once its transfer succeeds.
        /// establishFailCnt counts failed attempts across the continuations. The all-failed outcome
        /// is chosen only when that count reaches agentsCnt, so a single success keeps that branch
        /// from ever running.
        /// </summary>
        public Task<AcdAgent> RunAsync(CancellationToken cancellationToken)
        {
            int completedCnt = 0;
            int establishFailCnt = 0;
            AcdCaller winner = null;
            TaskCompletionSource<AcdAgent> tcs = new TaskCompletionSource<AcdAgent>();

            int agentsCnt = _agentsToCall.Count();
            List<AcdCaller> acdCallerList = new List<AcdCaller>(agentsCnt);
            foreach (var agent in _agentsToCall)
            {
                // Each agent gets its own CallEstablishOptions. It holds the ACD headers for its
                // SIP URI, then any platform-wide extra headers when GetExtraHeaders returns them.
                var destSipUri = _acdQueueEntry.CallSession.IvrEndpoint.ConvertDestinationToSipUri(agent.Uri);
                IEnumerable<SignalingHeader> newHeaders = CreateAcdHeaders(destSipUri);

                CallEstablishOptions ceo = new CallEstablishOptions();
                ceo.Headers.AddRange(newHeaders);

                // Add new headers
                var extraHeaders = PlatformBase.GetExtraHeaders();
                if (extraHeaders != null)
                {
                    ceo.Headers.AddRange(extraHeaders);
                }

                acdCallerList.Add(new AcdCaller(_acdQueueEntry, destSipUri, agent, _maxTime, ceo));
            }

            // One agent gives just its Uri; several are comma-joined with no spaces, e.g. two
            // agents give "uriA,uriB". The same string is reused in the all-failed progress event.
            string agentsToCallString = _agentsToCall.Count() == 1
                ? _agentsToCall.ElementAt(0).Uri
                : string.Join(",", _agentsToCall.Select(s => s.Uri).ToArray());

            _acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdTryCallAgents,
                ProgressDataType.QueueName, _acdQueueEntry.QueueName, ProgressDataType.AcdAllAgents, agentsToCallString,
                ProgressDataType.AcdMaxCallTime, _maxTime));

            // Run calls
            var noRetryAgents = new List<AcdAgent>(agentsCnt);


            // Iterate and call and all of them call too
            foreach (var acdCaller in acdCallerList)
            {
                acdCaller.CallAsync(cancellationToken)
                    .ContinueWith(t =>
                    {
                        // A successful attempt may still lose: only the attempt that swaps winner
                        // from null becomes the winner and starts the self-transfer.
                        if (t.Exception == null)
                        {
                            // CompareExchange lets exactly one successful attempt become the
                            // winner.
                            if (Interlocked.CompareExchange(ref winner, acdCaller, null) == null)
                            {
                                winner = acdCaller;
                                winner.TransferCallToAgentAsync()
                                    .ContinueWith(t2 =>
                                    {
                                        // A failed transfer terminates the winning call and frees
                                        // its agent, then faults the returned task with the
                                        // transfer's exception; no other agent is tried.
                                        if (t2.Exception != null)
                                        {
                                            string reason =
                                                $"Error self transferring call to agent '{winner.AgentToCall.Uri}'";
                                            winner.TerminateCallAndFreeAgentAsync(IvrReasons.IvrAcdCallSelfTransferError,
                                                reason, null).ContinueWith(_ =>
                                                {
                                                    tcs.TrySetException(t2.Exception);
                                                });
                                        }
                                        else
                                        {
                                            tcs.TrySetResult(winner.AgentToCall);
                                        }
                                    });
                            }


                            // Every successful continuation runs this loop, so each caller other
                            // than the winner is told to terminate and free its agent. Repeated
                            // frees are absorbed by InterlockedFreeAgent's once-only flag.
                            foreach (var otherCaller in acdCallerList)
                            {
                                if (otherCaller != winner)
                                {
                                    otherCaller.TerminateCallAndFreeAgentAsync(IvrReasons.IvrAgentLoser,
                                        $"Agent lost to '{winner.AgentToCall.Uri}'", null);
                                }
                            }
                        }
                        else
                        {
                            // An establish timeout means the agent did not answer in time, so that
                            // agent stays eligible; any other failure puts the agent on the
                            // no-retry list. Flatten is used because the fault here is an
                            // AggregateException that may wrap another one passed on by CallAsync.
                            if (!(t.Exception.Flatten().InnerException is EstablishTimeoutException))
                            {
                                // Several continuations may add at once, so each Add locks on the
                                // list itself.
                                lock (noRetryAgents)
                                {
                                    noRetryAgents.Add(acdCaller.AgentToCall);
                                }
                            }

                            // Only the last failing attempt gets here, e.g. with 3 agents the
                            // third failure raises the count to 3. Cancellation is checked at this
                            // point to choose between the canceled and the failed outcome.
                            if (Interlocked.Increment(ref establishFailCnt) == agentsCnt)
                            {
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    _acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(
                                        ProgressEventType.AcdCancelRequested,
                                        ProgressDataType.QueueName, _acdQueueEntry.QueueName));

                                    tcs.TrySetException(
                                        new AcdParallelCallCanceledException(
                                            $"ACD call canceled to all {agentsCnt} agents"));
                                }
                                else
                                {
                                    _acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(
                                        ProgressEventType.AcdFailCallAllAgents, ProgressDataType.QueueName,
                                        _acdQueueEntry.QueueName, ProgressDataType.AcdAllAgents, agentsToCallString));

                                    tcs.TrySetException(
                                        new AcdParallelCallException(noRetryAgents,
                                            $"Call failed to all {agentsCnt} agents"));
                                }
                            }
                        }
                    });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Builds the headers for one agent call: the no-voicemail header and two HISTORY-INFO
        /// entries. Index 1 carries this endpoint's URI marked as a 302 with
        /// ms-retarget-reason=acd, and index 1.1 carries the agent's URI.
        /// </summary>
        private IEnumerable<SignalingHeader> CreateAcdHeaders(string agentUri)
        {
            List<SignalingHeader> newHeaders = new List<SignalingHeader>()
            {
                NoVoicemailHeader
            };

            {
                // Add history info to support call forwarding reasons
                // This is the original call before transfer
                string val = $"<{AcdQueueEntry.CallSession.EndpointUri}?Reason=SIP&cause=302&text=Accepted>;index=1;ms-retarget-reason=acd";
                newHeaders.Add(new SignalingHeader("HISTORY-INFO", val));
            }

            {
                // This is the agent call
                string val = $"<{agentUri}>;index=1.1";
                newHeaders.Add(new SignalingHeader("HISTORY-INFO", val));
            }

            return newHeaders;
        }
    }
}
