/*
 * Answers an incoming audio/video call as one step of an IVR flow. Once the call is both
 * established and its media flow is active, it hands back the configured next node id. Initialize
 * validates the call session and caches the default next id. RunAsync returns a task that is
 * completed later by event handlers on the call and its flow, so the result depends on signaling
 * and media events arriving in either order. A runtime DoNotAnswer flag skips answering entirely,
 * and Cleanup has nothing to release.
 */
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Ivr.Common.IvrConfig;
using Ivr.Platform;
using Ivr.Helpers;
using Ivr.ServiceModel.Types;
using System.Threading.Tasks;
using System;
using NLog;
namespace Ivr.IvrTree
{
    /// <summary>
    /// IvrAccept node definition:
    /// 
    /// 'accept': {being handled by the host node}
    /// , 'nextId': '{'if': {'condition': 'answerResult == 0', 'true': '<NEXT-ID>', 'false': '<ERROR-HANDLING-NODE-ID>'} }'
    /// </summary>        
    class IvrAccept : IvrNode
    {
        #region members

        
        static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both argument lists are looked up once per type from the shared Accept action metadata,
        /// so every instance reports the same arrays.
        /// </summary>
        static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Accept].MandatoryConfig;
        static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Accept].OptionalConfig;

        /// <summary>
        /// Next node id returned on success. Initialize sets it and every completion path of
        /// RunAsync reads it, so it is still null if RunAsync runs before Initialize.
        /// </summary>
        string _nextId;

        #endregion members

        #region properties

        public override Common.IvrConfig.IvrActions NodeType
        {
            get
            {
                return Common.IvrConfig.IvrActions.Accept;
            }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }


        #endregion properties

        #region public methods

        public IvrAccept(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        public override void Validate()
        {
            base.Validate();
        }

        public override void Initialize()
        {
            ValidateCallSession();
            _nextId = GetDefaultNextId();
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            TaskCompletionSource<IvrNodeResult> tcs = new TaskCompletionSource<IvrNodeResult>();

            // A null result from GetSafeBool is handled like false, so the call is answered unless
            // DoNotAnswer is present and true.
            var nonAnswer = ConfigValueHelper.GetSafeBool("DoNotAnswer", _runtimeConfig);
            if (nonAnswer != null && (bool)nonAnswer)
            {
                log.Info("Continuing flow without answering because DoNotAnswer is set");

                // The call is left unanswered, but the flow still advances to the default next
                // node with the current session variables.
                tcs.TrySetResult(new IvrNodeResult(SessionVars, _nextId));
                return tcs.Task;
            }

            var inCall = CallSession.InCall;

            // Both handlers share these flags through their closures. Whichever of call
            // establishment or flow activation happens second sees the other flag already set and
            // completes the task.
            bool isEstablished = false;
            bool isFlowActive = false;
            EventHandler<CallStateChangedEventArgs> StateChangedHandler = null;
            EventHandler<AudioVideoFlowConfigurationRequestedEventArgs> AudioVideoFlowConfigurationRequestedHandler = null;

            StateChangedHandler = (sender, e) =>
            {

                if (e.State == CallState.Established)
                {
                    // Unsubscribing first means repeated Established notifications cannot re-enter
                    // this branch. If the flow is not yet active, the flow handler completes the
                    // task later.
                    inCall.StateChanged -= StateChangedHandler;

                    isEstablished = true;
                    if (isFlowActive)
                    {
                        tcs.TrySetResult(new IvrNodeResult(SessionVars, _nextId));
                        return;
                    }
                }
                else if (e.State == CallState.Terminated)
                {
                    // On termination this handler leaves the task unset; the AcceptAsync
                    // continuation or the flow handler can complete it then.
                    inCall.StateChanged -= StateChangedHandler;
                    inCall.AudioVideoFlowConfigurationRequested -= AudioVideoFlowConfigurationRequestedHandler;
                }
            };

            AudioVideoFlowConfigurationRequestedHandler = (sender, e) =>
            {
                // Only the first flow configuration request is handled: the handler removes itself
                // and then watches that flow's state instead.
                inCall.AudioVideoFlowConfigurationRequested -= AudioVideoFlowConfigurationRequestedHandler;
                EventHandler<MediaFlowStateChangedEventArgs> FlowStateChangedHandler = null;
                FlowStateChangedHandler = (flow, flowState) =>
                {
                    if (flowState.State == MediaFlowState.Active)
                    {
                        e.Flow.StateChanged -= FlowStateChangedHandler;
                        isFlowActive = true;
                        if (isEstablished)
                        {
                            tcs.TrySetResult(new IvrNodeResult(SessionVars, _nextId));
                            return;
                        }
                    }
                    else if (flowState.State == MediaFlowState.Terminated)
                    {
                        e.Flow.StateChanged -= FlowStateChangedHandler;
                        // If the media flow ends before completion, the node result becomes a
                        // cancelled task.
                        tcs.TrySetCanceled();
                    }
                };

                e.Flow.StateChanged += FlowStateChangedHandler;               
            };
            
            // Both handlers are attached before AcceptAsync so that events raised while accepting
            // are not lost.
            inCall.StateChanged += StateChangedHandler;
            inCall.AudioVideoFlowConfigurationRequested += AudioVideoFlowConfigurationRequestedHandler;
                      

            try
            {
                // The continuation reports only failure or cancellation; a successful accept
                // leaves completion to the state handlers. The TrySet calls make it harmless when
                // several paths race to finish the same task.
                inCall.AcceptAsync().ContinueWith((t) =>
                {
                    if (t.Exception != null)
                    {
                        tcs.TrySetException(t.Exception);
                        return;
                    }
                    if (t.IsCanceled)
                    {
                        tcs.TrySetCanceled();
                        return;
                    }
                    return;
                }, System.Threading.Tasks.TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (Exception e)
            {
                // Covers AcceptAsync throwing synchronously instead of returning a faulted task.
                tcs.TrySetException(e);
            }

            return tcs.Task;
        }

        public override void Cleanup()
        {
        }

        #endregion public methods
    }
}
