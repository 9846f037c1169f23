/*
 * Places one outbound call to an agent for a queued caller and keeps the agent's allocation in
 * step with that call. CallAsync builds an impersonated call from the caller's session, starts
 * establishment and hooks call-state events. TransferCallToAgentAsync then self-transfers the
 * established call. Failed establishment, a failed transfer, the caller's session ending and the
 * agent call reaching Terminated all lead to InterlockedFreeAgent. Its flag makes the agent's Free
 * run at most once, however many of these paths fire.
 */
using Ivr.Helpers;
using ServiceStack.Text;
using Ivr.ProgressEvent;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Ivr.ServiceModel.Types;
using Ivr.Platform;
using Ivr.Common;
using Ivr.Common.Extensions;

namespace Ivr.Acd
{
    internal class AcdCaller
    {
        private AcdQueueEntry _acdQueueEntry;
        private string _sipUri;
        private AcdAgent _agentToCall;
        private TimeSpan _maxTime;
        private CallEstablishOptions _ceo;

        private AudioVideoCall _callToEstablish;
        /// <summary>
        /// 0 until the agent has been freed, then 1; it changes only through the CompareExchange in
        /// InterlockedFreeAgent.
        /// </summary>
        private int _agentFreed;
        private static Task s_timeoutTask;
        private static Task s_completedTask;
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        public AcdQueueEntry AcdQueueEntry
        {
            get { return _acdQueueEntry; }
        }

        public string SipUri
        {
            get { return _sipUri; }
        }

        public AcdAgent AgentToCall
        {
            get { return _agentToCall; }
        }

        public TimeSpan MaxTime
        {
            get { return _maxTime; }
        }

        public CallEstablishOptions Ceo
        {
            get { return _ceo; }
        }


        static AcdCaller()
        {
            {
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                tcs.TrySetException(new TimeoutException("Timeout calling agent"));
                s_timeoutTask = tcs.Task;
            }

            {
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                tcs.TrySetResult(true);
                s_completedTask = tcs.Task;
            }
        }

        public AcdCaller(AcdQueueEntry acdQueueEntry, string sipUri, AcdAgent agentToCall, TimeSpan maxTime, CallEstablishOptions ceo)
        {
            _acdQueueEntry = acdQueueEntry;
            _sipUri = sipUri;
            _agentToCall = agentToCall;
            _maxTime = maxTime;
            // A null options argument is replaced so later code can pass _ceo on without null
            // checks.
            _ceo = ceo ?? new CallEstablishOptions();

            // If the caller's session ends while the agent call is pending, this handler tears
            // down the agent call and frees the agent. CallAsync removes the handler again on its
            // failure paths.
            _acdQueueEntry.CallSession.CallSessionTerminated += CallSessionTerminated;
        }

        /// <summary>
        /// Terminates the agent call if one was created, then frees the agent in finally. The agent
        /// is released even when termination throws or no call was ever made, and any exception
        /// still reaches the caller.
        /// </summary>
        public async Task TerminateCallAndFreeAgentAsync(IvrReasons ivrReasonCode, string reason, string description)
        {
            try
            {
                if (_callToEstablish != null)
                {
                    await _callToEstablish.TerminateAsync(ivrReasonCode, reason, description);
                }
            }
            finally
            {
                InterlockedFreeAgent();
            }
        }

        /// <summary>
        /// The returned task completes once the agent call is established. It faults only after the
        /// failed call has been terminated and the agent freed. Setup errors thrown here are caught
        /// and reported through the same task rather than thrown.
        /// </summary>
        public Task CallAsync(CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            try
            {
                _callToEstablish = _acdQueueEntry.CallSession.GetNewImpersonatedCall(
                    _ceo, _acdQueueEntry.CallSession.InCall.RemoteEndpoint.Participant);
                // Watching the call's state frees an agent whose call ends on its own, even when
                // no other path terminates it.
                _callToEstablish.StateChanged += CallToAgentStateChanged;
                Util.WeakReferenceTracker.Add(_callToEstablish, "ACD out call", AcdQueueEntry.CallSession.Id);

                var establishTask = _acdQueueEntry.CallSession.EstablishOutCallAsync(_callToEstablish, _sipUri,
                    _maxTime, _ceo, cancellationToken);

                establishTask.ContinueWith(t =>
                {
                    // Faulted and canceled establishment are handled alike. A canceled task has no
                    // Exception, so a TaskCanceledException is made for it, while a fault passes
                    // on its AggregateException.
                    if (t.Exception != null || t.IsCanceled)
                    {
                        _acdQueueEntry.CallSession.CallSessionTerminated -= CallSessionTerminated;
                        string reason = $"Error calling agent '{_agentToCall.Uri}'";
                        TerminateCallAndFreeAgentAsync(IvrReasons.IvrAcdCallFail, reason, null).ContinueWith(_ =>
                        {
                            tcs.TrySetException((Exception)t.Exception ?? new TaskCanceledException(t));
                        });
                    }
                    else
                    {
                        tcs.TrySetResult(true);
                    }
                });
            }
            catch (Exception ex)
            {
                _acdQueueEntry.CallSession.CallSessionTerminated -= CallSessionTerminated;
                string reason = "Error starting CallEstablisher";
                log.WarnException(reason, ex);
                TerminateCallAndFreeAgentAsync(IvrReasons.IvrCallToAgentsError2, reason, null).ContinueWith(_ =>
                {
                    tcs.TrySetException(ex);
                });
            }

            return tcs.Task;
        }

        /// <summary>
        /// Precondition: CallAsync has succeeded, so the call exists and is Established; otherwise
        /// this throws before anything is touched.
        /// </summary>
        public async Task TransferCallToAgentAsync()
        {
            if (_callToEstablish == null || _callToEstablish.State != CallState.Established)
                throw new ArgumentException("Call to establish is null or not established");


            Exception exception = null;

            try
            {
                await _acdQueueEntry.CallSession.SelfTransferForB2bAsync(_callToEstablish);
            }
            catch (Exception ex)
            {
                exception = ex;
            }


            // On transfer failure the agent call is terminated and the agent freed before the
            // original exception is rethrown.
            if (exception != null)
            {
                string reason = $"Error transferring call to agent '{_agentToCall.Uri}'";
                await TerminateCallAndFreeAgentAsync(IvrReasons.IvrAcdCallTransferFail, reason, null);
                throw exception;
            }
        }

        /// <summary>
        /// Compare-exchange from 0 to 1 lets only the first of any concurrent or repeated callers
        /// invoke Free; later callers see 1 and do nothing.
        /// </summary>
        private void InterlockedFreeAgent()
        {
            if (Interlocked.CompareExchange(ref _agentFreed, 1, 0) == 0)
            {
                _agentToCall.Free();
            }
        }

        private void CallToAgentStateChanged(object sender, CallStateChangedEventArgs e)
        {
            // Establishment only stops the watching and does not free the agent; only Terminated
            // frees it here.
            if (e.State == CallState.Established)
            {
                ((Call) sender).StateChanged -= CallToAgentStateChanged;
            }
            else if (e.State == CallState.Terminated)
            {
                ((Call) sender).StateChanged -= CallToAgentStateChanged;
                InterlockedFreeAgent();
            }
        }

        /// <summary>
        /// Unsubscribes first so this runs once, then starts terminate-and-free without awaiting
        /// it.
        /// </summary>
        private void CallSessionTerminated(object sender, EventArgs e)
        {
            ((AvCallReceiveSession) sender).CallSessionTerminated -= CallSessionTerminated;

            string reason = "Terminating call to agent because session terminated";
            TerminateCallAndFreeAgentAsync(IvrReasons.IvrCallToAgentsSessionTerminated, reason, null);
        }

        /// <summary>
        /// Ends a still-pending agent call when the queue entry times out. An established call is
        /// left alone and a call already Terminating or Terminated is not touched. Any other state
        /// is terminated with the queue-timeout reason, and the outcome is only logged.
        /// </summary>
        private void QueuEntryTimeoutExpired(object sender, EventArgs e)
        {
            var callToEstablish = _callToEstablish;
            if (callToEstablish == null)
            {
                log.Error("QueuEntryTimeoutExpired: Unexpected null callToEstablish");
                return;
            }


            var state = callToEstablish.State;
            if (state == CallState.Established)
            {
                log.Warn("Got queue entry timeout but out call is established. Not terminating");
                return;
            }


            if (state != CallState.Terminating && state != CallState.Terminated)
            {
                string diagnostics = "Queue entry timeout";
                callToEstablish.TerminateAsync(IvrReasons.IvrQueueTimeout, diagnostics, null).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.ErrorException(t.Exception, "Unexpected call terminate error");
                    }
                    else
                    {
                        log.Info("Queue '{0}' terminated call to '{1}' due to queue entry timeout", AcdQueueEntry.QueueName,
                            _sipUri);
                    }
                });
            }

            return;
        }
    }
}
