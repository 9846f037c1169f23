/*
 * Places an outgoing audio/video call for the IVR session and finishes the node only after both
 * call establishment and the media flow have succeeded. RunAsync refuses to start while an earlier
 * out call is still live, creates the new call as the in call's remote participant, and wires
 * handlers for in-call termination, flow configuration and flow state, plus a continuation on the
 * establish task. A shared countdown of two decides when success may be reported, and SetCompleted
 * uses _completeCount so that only the first outcome settles the task. Initialize resets that
 * counter, so it has to run before each RunAsync.
 */
using Ivr.Common;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.IvrTree
{
    internal class IvrCallOut : IvrNode
    {
        static private Logger log = LogManager.GetCurrentClassLogger();

        static private string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.CallOut].MandatoryConfig;
        static private string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.CallOut].OptionalConfig;

        /// <summary>
        /// Counts calls to SetCompleted across the competing callbacks (flow active, flow
        /// terminated, establish done or failed); only the call that raises it from 0 to 1 settles
        /// the task.
        /// </summary>
        private int _completeCount;

        public IvrCallOut(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig) :
            base(callSession, nodeConfig)
        {
        }

        public override IvrActions NodeType
        {
            get { return IvrActions.CallOut; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        public override void Validate()
        {
            base.Validate();

            // Adds a check on the CallOutDestination setting, which RunAsync later dials, on top
            // of the base argument checks.
            ValidateSipUriConfig("CallOutDestination");
        }

        public override void Initialize()
        {
            ValidateCallSession();

            // Without this reset a reused node would find the count already above 1, SetCompleted
            // would return at once and the task from RunAsync would never finish.
            _completeCount = 0;
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            var tcs = new TaskCompletionSource<IvrNodeResult>();

            try
            {
                // A previous out call may only be replaced once it is terminating or terminated;
                // any other state throws, and the catch below turns that into a CallOutFail event
                // and a faulted task.
                if (CallSession.CurrentOutCall != null)
                {
                    var state = CallSession.CurrentOutCall.State;
                    if (state != CallState.Terminating && state != CallState.Terminated)
                    {
                        throw new InvalidOperationException(string.Format("An existing out call on state '{0}' already exists", state));
                    }
                }

                var dest = ConfigValueHelper.GetSafeString("CallOutDestination", _runtimeConfig);

                var maxCallOutTime = ConfigValueHelper.GetSafeInt("MaxCallOutEstablishTime", _runtimeConfig);
                // The setting is read as seconds: a value of 30 gives EstablishOutCallAsync a 30
                // second limit.
                var callOutTimeout = TimeSpan.FromSeconds(maxCallOutTime.Value);

                // Success needs two events, the establish continuation and the flow turning
                // Active; each decrements this with Interlocked, and whichever takes it from 1 to
                // 0 calls SetCompleted with no error. Failure paths call SetCompleted directly
                // without touching it.
                var taskToComplete = 2;
                CallEstablishOptions options = new CallEstablishOptions();

                // Add custome headers to the destination
                var extraHeaders = PlatformBase.GetExtraHeaders();
                if (extraHeaders != null)
                {
                    options.Headers.AddRange(extraHeaders);
                }
                var outCall = CallSession.GetNewImpersonatedCall(options, CallSession.InCall.RemoteEndpoint.Participant); // The out call will use the remote participant in the in call

                EventHandler<CallStateChangedEventArgs> stateChangedHandler = null;
                // The handler unsubscribes itself before terminating the out call, so an in-call
                // termination triggers at most one TerminateAsync.
                stateChangedHandler = (sender, e) =>
                {
                    if (e.State == CallState.Terminated)
                    {
                        //IVR In Call Terminated so stop waiting for the out call
                        CallSession.InCall.StateChanged -= stateChangedHandler;
                        outCall.TerminateAsync(IvrReasons.IvrInCallTerminated, "Terminating out call due to in call termination", null);
                    }
                };
                CallSession.InCall.StateChanged += stateChangedHandler;
                // Subscribing first and then checking the state covers an in call that ends
                // between the two steps; if it has already terminated, the handler is removed and
                // the node fails before dialing.
                if (CallSession.InCall.State == CallState.Terminated)
                {
                    CallSession.InCall.StateChanged -= stateChangedHandler;
                    throw new InvalidOperationException("in call not established");
                }

                EventHandler<MediaFlowStateChangedEventArgs> flowStateChangedHandler = null;
                // This handler is one-shot and removes itself on the first flow state change.
                // Active counts as one of the two required events, and Terminated fails the node
                // at once.
                flowStateChangedHandler = (sender, e) =>
                {
                    outCall.Flow.StateChanged -= flowStateChangedHandler;
                    if (e.State == MediaFlowState.Active)
                    {
                        if (Interlocked.Decrement(ref taskToComplete) == 0)
                        {
                            SetCompleted(outCall, null, tcs);
                        }
                    }
                    else if (e.State == MediaFlowState.Terminated)
                    {
                        // AV flow terminated prior to becoming active - treat as an error
                        SetCompleted(outCall, new OperationFailureException("Unexpected flow termination"), tcs);
                    }
                };

                EventHandler<AudioVideoFlowConfigurationRequestedEventArgs> flowConfigurationRequestedHandler = null;
                // The flow only becomes reachable when its configuration is requested, which is
                // why the state handler is attached here; this handler also removes itself, so the
                // flow handler is attached once.
                flowConfigurationRequestedHandler = (sender, e) =>
                {
                    outCall.AudioVideoFlowConfigurationRequested -= flowConfigurationRequestedHandler;
                    // Attach a handler for MediaFlowStateChanged so we can tell when the AV flow is ready or fails.
                    e.Flow.StateChanged += flowStateChangedHandler;
                };

                // This is subscribed before EstablishOutCallAsync starts, so the configuration
                // request raised during establishment is not missed.
                outCall.AudioVideoFlowConfigurationRequested += flowConfigurationRequestedHandler;

                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.CallOutStart, ProgressDataType.CallOutDest, dest, ProgressDataType.CallOutMaxTime, maxCallOutTime.Value));

                CallSession
                    .EstablishOutCallAsync(outCall, dest, callOutTimeout, options, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        // A faulted establish reports CallOutFail and settles the task at once
                        // with the AggregateException, whatever the countdown holds.
                        if (t.Exception != null)
                        {
                            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.CallOutFail, ProgressDataType.CallOutDest, dest));
                            SetCompleted(outCall, t.Exception, tcs);
                        }
                        else if (Interlocked.Decrement(ref taskToComplete) == 0)
                        {
                            // CallOutSuccess is raised only when this continuation is the second
                            // event; if the flow turns Active last, SetCompleted runs from the
                            // flow handler and this event is not sent.
                            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.CallOutSuccess, ProgressDataType.CallOutDest, dest, ProgressDataType.CallOutCallId, outCall.CallId));
                            SetCompleted(outCall, null, tcs);
                        }
                    });
            }
            catch (Exception ex)
            {
                // This handles failures raised while setting up: a live out call, an in call that
                // is already terminated, or errors reading configuration. This progress event
                // carries no destination, and the task is returned already faulted.
                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.CallOutFail));
                log.WarnException(ex, "Error starting out call");
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Settles the node's task once. Success requires no error, an Established out call and an
        /// Active flow. In that case the call is stored on the session and the default next node id
        /// is returned. Otherwise the task faults with the given exception, or with a generic "Out
        /// call failed" when none was given.
        /// </summary>
        private void SetCompleted(AudioVideoCall outCall, Exception ex, TaskCompletionSource<IvrNodeResult> tcs)
        {
            if (Interlocked.Increment(ref _completeCount) > 1)
            {
                return; // Run once
            }

            string nextId = null;
            // The live state is checked again here rather than relying on the caller, because the
            // call or flow may have changed since the event that led here.
            if (ex == null && outCall != null && outCall.State == CallState.Established && (null != outCall.Flow) && outCall.Flow.State == MediaFlowState.Active)
            {
                try
                {
                    CallSession.SetOutCall(outCall);
                    nextId = GetDefaultNextId();
                    tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                }
                catch (Exception ex2)
                {
                    log.WarnException(ex2, "Error setting out Call");
                    // If storing the call or resolving the next id throws, that error faults the
                    // task in place of a result.
                    tcs.TrySetException(ex2);
                }
            }
            else
            {
                if (ex == null)
                {
                    ex = new OperationFailureException("Out call failed");
                }
                tcs.TrySetException(ex);
            }
        }

        /// <summary>
        /// Nothing is released here; a successful out call stays registered on the session through
        /// SetOutCall.
        /// </summary>
        public override void Cleanup()
        {
        }
    }
}
