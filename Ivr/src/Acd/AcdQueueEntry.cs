/*
 * Represents one established caller waiting in an ACD queue, owning its queue timeout and its
 * completion signal. The constructor refuses non-established calls, hooks the incoming call's
 * termination and the session's end, and starts a timer sized by GetQueueTimeout. When the timer
 * fires, the entry leaves the queue and RunQueueTimeoutActionAsync disconnects, transfers or moves
 * the caller by the queue's configured action. ChangeQueueOwner rearms the same timer for another
 * queue and clears the agent allocator. WaitForEntryCompletionAsync waits on a task that the
 * session's end completes, successfully only if a B2B call was established.
 */
using Ivr.Helpers;
using Ivr.Platform;
using ServiceStack.Text;
using Ivr.ProgressEvent;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Common;
using Ivr.Common.Extensions;
using Ivr.ServiceModel.Types;

namespace Ivr.Acd
{
    internal class AcdQueueEntry
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        // Parent data
        private AcdQueueAgentsAllocator _agentAllocator;
        private AcdQueue _ownerQueue;

        // Call data
        private AvCallReceiveSession _callSession;
        private TimerItem _timer;
        private DateTime _enqueueTime;
        private DateTime _dequeueTime;

        /// <summary>
        /// Completed by OnCallSessionTerminated, or successfully by cancellation in
        /// WaitForEntryCompletionAsync; TrySet keeps whichever outcome comes first.
        /// </summary>
        private TaskCompletionSource<bool> _entryTcs;
        private CancellationToken _dtmfExitCancelToken;
        /// <summary>
        /// Set when the queue timer fires; cleared when the entry is moved to another queue.
        /// </summary>
        private bool _isExpired;

        public AcdQueueAgentsAllocator AgentAllocator
        {
            get { return _agentAllocator; }
        }

        public AcdQueue OwnerQueue
        {
            get { return _ownerQueue; }
        }

        public CancellationToken DtmfExitCancelToken
        {
            get { return _dtmfExitCancelToken; }
        }

        public AvCallReceiveSession CallSession
        {
            get { return _callSession; }
        }

        public DateTime EnqueueTime
        {
            get { return _enqueueTime; }
        }

        public DateTime DequeueTime
        {
            get { return _dequeueTime; }
        }

        public string QueueName
        {
            get { return _ownerQueue.QueueName; }
        }

        public TimeSpan EnqueueDuration
        {
            get
            {
                // Measured in local wall-clock time, matching SetEnqueuedTimes. Before that method
                // runs, it counts from default(DateTime).
                return DateTime.Now - _enqueueTime;
            }
        }

        public string SessionId
        {
            get { return _callSession.Id; }
        }

        public TimeSpan RemainingQueueTime
        {
            get
            {
                // While the timer is not running, the queue maximum is reported instead of a
                // remaining time.
                if (!_timer.IsStarted)
                {
                    return AcdQueue.MaxQueueTimeout;
                }
                else
                {
                    return _timer.RemainingTime;
                }
            }
        }

        public bool IsExpired { get { return _isExpired; } }

        public AcdQueueEntry(AcdQueue ownerQueue, AvCallReceiveSession callSession,
            CancellationToken dtmfExitCancelToken)
        {
            _ownerQueue = ownerQueue;
            _callSession = callSession;
            _dtmfExitCancelToken = dtmfExitCancelToken;
            _entryTcs = new TaskCompletionSource<bool>();

            Util.WeakReferenceTracker.Add(this, "AcdQueueEntry", callSession.Id);

            // Disconnection: to ensure we remove disconnectd calls from queue
            _callSession.InCall.StateChanged += InCallStateChanged;
            // Both handlers are attached before the state check, so a termination landing just
            // after the check still reaches them. If the check fails, both are removed again,
            // leaving nothing attached for a refused call.
            _callSession.CallSessionTerminated += OnCallSessionTerminated;

            if (_callSession.InCall.State != CallState.Established)
            {
                _callSession.InCall.StateChanged -= InCallStateChanged;
                _callSession.CallSessionTerminated -= OnCallSessionTerminated;
                throw new InvalidOperationException("Cannot add a non-established call to queue");
            }

            // Set timeout
            TimeSpan queueTimeout = GetQueueTimeout(ownerQueue);

            // The timer runs on the owner queue's timer wheel, and its expiry calls
            // QueueEntryTimeoutExpired.
            _timer = new TimerItem(ownerQueue.TimerWheel, queueTimeout);
            _timer.Expired += QueueEntryTimeoutExpired;
            _timer.Start();
        }

        public void ChangeQueueOwner(AcdQueue newQueue)
        {
            if (newQueue == null) throw new ArgumentNullException("newQueue");

            // Clears the expired state so the entry can time out again under the new queue.
            _isExpired = false;

            // Set timeout
            TimeSpan queueTimeout = GetQueueTimeout(newQueue);
            // QueueEntryTimeoutExpired unsubscribes itself when it fires, so the handler is
            // attached again before the timer is reset to the new queue's timeout.
            _timer.Expired += QueueEntryTimeoutExpired;
            _timer.Reset(queueTimeout);

            // Clear current agent allocator
            _agentAllocator = null;

            _ownerQueue = newQueue;
        }

        /// <summary>
        /// Uses the configured TimeOutPeriod in seconds when the timeout is enabled and positive,
        /// e.g. 90 gives 1 min 30 s. An enabled value of zero or less, or a disabled timeout, falls
        /// back to AcdQueue.MaxQueueTimeout with a log line.
        /// </summary>
        private static TimeSpan GetQueueTimeout(AcdQueue ownerQueue)
        {
            TimeSpan queueTimeout = AcdQueue.MaxQueueTimeout;

            if (ownerQueue.DbQueueData.QueueData.IsEnabledTimeOutPeriod)
            {
                int customQueueTimeout = ownerQueue.DbQueueData.QueueData.TimeOutPeriod;
                if (customQueueTimeout > 0)
                {
                    queueTimeout = TimeSpan.FromSeconds(customQueueTimeout);
                }
                else
                {
                    log.Warn("Queue '{0}' timeout enabled but timeout value is zero. Using default value: {1}",
                        ownerQueue.DbQueueData.Name, AcdQueue.MaxQueueTimeout);
                }
            }
            else
            {
                log.Info("Queue '{0}' no timeout defined. Using default value: {1}",
                    ownerQueue.DbQueueData.Name, AcdQueue.MaxQueueTimeout);
            }
            return queueTimeout;
        }

        /// <summary>
        /// Success means the session reached an agent through a B2B call; any other end of the
        /// session faults the entry task.
        /// </summary>
        private void OnCallSessionTerminated(object sender, EventArgs e)
        {
            if (_callSession.WasB2bEstablished)
            {
                _entryTcs.TrySetResult(true);
            }
            else
            {
                _entryTcs.TrySetException(new OperationFailureException(
                    "ACD completed without establishing call to agent"));
            }
        }

        /// <summary>
        /// One allocator per entry and owner queue: a second call throws until ChangeQueueOwner
        /// clears it.
        /// </summary>
        public void SetAgentAllocator(AcdQueueAgentsAllocator agentAllocator)
        {
            if (_agentAllocator != null)
            {
                throw new InvalidOperationException($"Queue '{_ownerQueue.QueueName}' agent allocator already set");
            }

            _agentAllocator = agentAllocator;
        }

        /// <summary>
        /// Runs when the incoming call terminates or the wait is canceled. It detaches the
        /// call-state handler, takes the entry out of its queue and stops the timeout so it cannot
        /// fire for a gone call. The session-terminated handler stays attached, so the entry task
        /// can still be completed.
        /// </summary>
        private void Cleanup()
        {
            _callSession.InCall.StateChanged -= InCallStateChanged;

            if (_ownerQueue.RemoveCall(this))
            {
                log.Debug("Removed call from queue '{0}'", _ownerQueue.DbQueueData.Name);
            }

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= QueueEntryTimeoutExpired;
            }
        }

        private void InCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                Cleanup();
            }
        }

        /// <summary>
        /// Unsubscribes first so one expiry is handled once, marks the entry expired and removes it
        /// from the queue. It then runs the timeout action without awaiting; if that action fails,
        /// the incoming call is terminated as a last resort.
        /// </summary>
        private void QueueEntryTimeoutExpired(object sender, EventArgs e)
        {
            ((TimerItem)sender).Expired -= QueueEntryTimeoutExpired;

            _isExpired = true;

            string queueName = _ownerQueue.DbQueueData.Name;
            if (_ownerQueue.RemoveCall(this))
            {
                log.Warn("Removed timeout expired call from queue '{0}'", queueName);
            }

            RunQueueTimeoutActionAsync().ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    // Not really much left to do besides logging
                    string reason = "Queue timeout expired and timeout action also failed. I have no choice but to disconnect the caller";
                    log.WarnException(t.Exception, reason);
                    _callSession.InCall.TerminateAsync(IvrReasons.IvrQueueTimeoutAndTimeoutActionFailed, reason, null);
                }
            });
        }

        /// <summary>
        /// Each failure lands in the outer catch: a non-established call, a failed transfer, a
        /// failed move to another queue or an unknown action. That catch logs, disconnects the
        /// incoming call and rethrows to the caller.
        /// </summary>
        public async Task RunQueueTimeoutActionAsync()
        {
            Exception qtoEx = null;
            try
            {
                string ownerQueueName = _ownerQueue.QueueName;
                log.Debug("Running queue timeout actions for call '{0}' in queue '{1}'", CallSession.Id, ownerQueueName);

                string reason;
                // A call no longer established cannot be transferred or moved, so it is
                // disconnected and the error raised.
                if (_callSession.InCall.State != CallState.Established)
                {
                    reason = "Incoming call for timeout action is not established";
                    await DisconnectCallAsync(IvrReasons.IvrAcdExpriredNotEstablished, reason);
                    throw new InvalidOperationException(reason);
                }

                Queue dbQueue = _ownerQueue.DbQueueData;

                switch (dbQueue.QueueData.TimeOutPeriodAction)
                {
                    case EAction.Disconnect:
                        reason = "Disconnecting expired queue call";
                        log.Debug(reason);
                        await DisconnectCallAsync(IvrReasons.IvrAcdExprired, reason);
                        break;

                    case EAction.TelNumber:
                    case EAction.SipAddress:
                    case EAction.VoiceMail:
                        // Here reason holds the configured destination, which is passed to the
                        // fault transfer.
                        reason = dbQueue.QueueData.TimeOutDest;
                        // Only VoiceMail asks for voicemail; TelNumber and SipAddress
                        // transfer without it.
                        bool goToVoiceMail = (dbQueue.QueueData.TimeOutPeriodAction == EAction.VoiceMail);

                        Exception transferException = null;
                        try
                        {
                            await _ownerQueue.RunQueueFaultTransferAsync(_callSession, reason, goToVoiceMail);
                        }
                        catch (Exception transferEx)
                        {
                            transferException = transferEx;
                        }

                        if (transferException != null)
                        {
                            string errStr = $"Error transferring timed out call to '{reason}'";
                            log.WarnException(transferException, errStr);
                            await DisconnectCallAsync(IvrReasons.IvrAcdExpriredTransfer, errStr);
                            throw transferException;
                        }

                        break;

                    // Moves the caller to the queue with TimeOutQueueId; a failure disconnects the
                    // call and rethrows.
                    case EAction.OtherQueue:
                        Exception otherQueueException = null;
                        try
                        {
                            long otherQueueId = dbQueue.QueueData.TimeOutQueueId;
                            await _ownerQueue.RunQueueFaultAddOtherQueueAsync(this, otherQueueId);
                        }
                        catch (Exception otherQueueEx)
                        {
                            otherQueueException = otherQueueEx;
                        }

                        if (otherQueueException != null)
                        {
                            string otherQueueErr = "Failed to forward call to other queue";
                            log.WarnException(otherQueueException, otherQueueErr);
                            await DisconnectCallAsync(IvrReasons.IvrAcdExpriredOtherQueueError, otherQueueErr);
                            throw otherQueueException;
                        }

                        break;

                    // Actions not listed above disconnect the call and fail with
                    // NotImplementedException.
                    default:
                        reason = $"Unsupported queue timeout action '{dbQueue.QueueData.TimeOutPeriodAction}'";
                        await DisconnectCallAsync(IvrReasons.IvrAcdExpriredInvalidAction, reason);
                        throw new NotImplementedException(reason);
                }
            }
            catch (Exception ex)
            {
                qtoEx = ex;
            }

            if (qtoEx != null)
            {
                string reason = "Unexpected queue timeout handling exception";
                log.WarnException(qtoEx, reason);
                await DisconnectCallAsync(IvrReasons.IvrAcdUnexpectedTimeoutHanfleError, reason);
                throw qtoEx;
            }
        }

        public Task DisconnectCallAsync(IvrReasons ivrReasonCode, string reason, string description = null)
        {
            return _callSession.InCall.TerminateAsync(ivrReasonCode, reason, description);
        }

        /// <summary>
        /// A default DateTime marks "not yet dequeued", so enqueueing again restarts both times.
        /// </summary>
        public void SetEnqueuedTimes()
        {
            _enqueueTime = DateTime.Now;
            _dequeueTime = new DateTime();
        }

        public void SetDequeuedTimes()
        {
            // Only the first dequeue after SetEnqueuedTimes is recorded; later calls keep that
            // time.
            if (_dequeueTime == new DateTime()) _dequeueTime = DateTime.Now;
        }

        /// <summary>
        /// Stops the timeout without removing the entry from its queue or detaching call handlers,
        /// unlike Cleanup.
        /// </summary>
        public void DisableQueueTimeout()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Expired -= QueueEntryTimeoutExpired;
            }
        }

        public void SetCallToAgentsTask(Task task)
        {
            _callSession.SetCallToAgentsTask(task);
        }

        /// <summary>
        /// Cancellation cleans the entry up and completes the entry task successfully rather than
        /// as canceled, so awaiting callers return normally. The registration is disposed after the
        /// await, so a later cancel has no effect.
        /// </summary>
        public async Task WaitForEntryCompletionAsync(CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(() =>
            {
                Cleanup();

                // We complete entry Task - something terrible is happening!
                _entryTcs.TrySetResult(true);
            }))
            {
                await _entryTcs.Task;
            }
        }
    }
}
