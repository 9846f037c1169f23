/*
 * Joins the in call and the current out call by transferring one onto the other, as a node that
 * ends the tree (IsLast is true). Initialize requires both calls to be Established and reads the
 * transfer direction; any failed check throws from Initialize itself. RunAsync starts
 * TransferAsync and settles its task from the continuation, raising ConnectStart, ConnectSuccess
 * or ConnectFail progress events. By default the in call is transferred to the out call, and
 * setting TransferDirectionOutCallToInCall to true reverses this.
 */
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;
using System;
using System.Threading.Tasks;

namespace Ivr.IvrTree
{
    internal class IvrConnect : IvrNode
    {
        static private Logger log = LogManager.GetCurrentClassLogger();

        static private string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Connect].MandatoryConfig;
        static private string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Connect].OptionalConfig;

        /// <summary>
        /// False means the in call is transferred to the out call; this is changed only when the
        /// setting is present.
        /// </summary>
        bool _transferOutCallToInCall = false;

        public IvrConnect(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig) : base(callSession, nodeConfig) { }

        public override IvrActions NodeType
        {
            get { return IvrActions.Connect; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        public override bool IsLast
        {
            get { return true; }
        }

        public override void Initialize()
        {
            ValidateCallSession();

            // Validate in call
            var state = CallSession.InCall.State;
            if (state != CallState.Established)
            {
                throw new InvalidOperationException(string.Format("Cannot connect incoming call because its state is: '{0}'", state));
            }

            // Validate out call
            var outCall = CallSession.CurrentOutCall;
            if (outCall == null)
            {
                throw new ArgumentNullException("Null connect out call");
            }

            state = outCall.State;
            if (state != CallState.Established)
            {
                throw new InvalidOperationException(string.Format("Cannot connect outgoing call because its state is: '{0}'", state));
            }

            //Should we transfer the in call to out call or vice versa
            var transferOutCallToInCall = ConfigValueHelper.GetSafeBool("TransferDirectionOutCallToInCall", _runtimeConfig);
            // If the setting is missing, the default stays: false or absent leads to
            // InCall.TransferAsync(CurrentOutCall).
            if (transferOutCallToInCall != null)
            {
                _transferOutCallToInCall = transferOutCallToInCall.Value;
            }
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            var tcs = new TaskCompletionSource<IvrNodeResult>();

            try
            {
                AudioVideoCall callToTransfer;
                AudioVideoCall callToTransferTo;
                if (_transferOutCallToInCall)
                {
                    callToTransfer = CallSession.CurrentOutCall;
                    callToTransferTo = CallSession.InCall;
                }
                else
                {
                    callToTransfer = CallSession.InCall;
                    callToTransferTo = CallSession.CurrentOutCall;
                }
                // The event carries the out call's id whichever direction is used.
                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.ConnectStart, ProgressDataType.CallOutCallId, CallSession.CurrentOutCall.CallId));

                // The node finishes only when the transfer task does: success moves on to the
                // default next node, and failure faults with the AggregateException.
                callToTransfer.TransferAsync(callToTransferTo)
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            log.WarnException(t.Exception, "Error end connect transferring calls");
                            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.ConnectFail));
                            tcs.TrySetException(t.Exception);
                        }
                        else
                        {
                            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.ConnectSuccess));
                            tcs.TrySetResult(new IvrNodeResult(SessionVars, GetDefaultNextId()));
                        }
                    });
            }
            catch (Exception ex)
            {
                // Setup errors here fault the task without raising a ConnectFail event, unlike a
                // failed transfer.
                log.WarnException(ex, "Error start connect transferring calls");
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        public override void Cleanup()
        {
        }
    }
}
