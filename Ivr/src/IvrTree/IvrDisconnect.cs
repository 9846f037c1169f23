/*
 * Implements the IVR node that hangs up: it ends whichever call GetInOrOutCall returns and reports
 * itself as the last node. Validate adds one rule on top of the base checks, tying RunOnOutCall to
 * NextId. RunAsync wraps the terminate call so that its outcome, success or failure, arrives only
 * through the returned task.
 */
using System;
using System.Threading.Tasks;
using Ivr.Common;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ServiceModel.Types;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Handle disconnecting...
    /// </summary>
    internal class IvrDisconnect : IvrNode
    {
        private static readonly Logger log = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read once from the Disconnect action metadata and shared by every instance.
        /// </summary>
        private static readonly string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Disconnect].MandatoryConfig;
        private static readonly string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Disconnect].OptionalConfig;
        /// <summary>
        /// CTOR
        /// </summary>
        public IvrDisconnect(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig) :
            base(callSession, nodeConfig)
        {
        }

        /// <summary>
        /// Get node type
        /// </summary>
        public override IvrActions NodeType
        {
            get { return IvrActions.Disconnect; }
        }

        /// <summary>
        /// Return mandatory parameters for Disconnect
        /// </summary>
        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        /// <summary>
        /// Return optional parameters for Disconnect
        /// </summary>
        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        /// <summary>
        /// Get true indication this is the last nodeConfig if call
        /// </summary>
        public override bool IsLast
        {
            get { return true; }
        }

        public override void Validate()
        {
            base.Validate();

            // A missing RunOnOutCall counts as false.
            bool runOnOutCall = ConfigValueHelper.GetSafeBool("RunOnOutCall", NodeConfig.Config) ?? false;
            string nextId = ConfigValueHelper.GetSafeString("NextId", NodeConfig.Config);

            // Both set or both clear: for example, RunOnOutCall true with an empty NextId throws,
            // and so does RunOnOutCall false or absent with NextId 'x'.
            if ((runOnOutCall && string.IsNullOrEmpty(nextId)) ||
                (runOnOutCall == false && string.IsNullOrEmpty(nextId) == false))
            {
                throw new ArgumentException(string.Format("'{0}' and '{1}' must both be set or clear", "RunOnOutCall", "NextId"));
            }
        }

        public override void Initialize()
        {
            // Only the call session is checked; this node has nothing else to prepare.
            ValidateCallSession();
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            // RunAsync does not throw; failures, whether synchronous or from the terminate task,
            // are put into this task.
            var tcs = new TaskCompletionSource<IvrNodeResult>();

            try
            {
                AudioVideoCall call = GetInOrOutCall();

                if (call == null)
                {
                    throw new ArgumentException("null call to terminate");
                }

                // The returned task completes only after TerminateAsync does, from inside this
                // continuation.
                call.TerminateAsync(IvrReasons.IvrTerminateNodeTermination, "Terminated by IVR terminate node")
                    .ContinueWith(t =>
                        {
                            // t.Exception is the AggregateException of the terminate task; it is
                            // passed on as is, so callers see it nested inside the faulted task's
                            // own AggregateException.
                            if (t.Exception != null)
                            {
                                log.ErrorException(t.Exception, "Call TerminateAsync end failed ??");
                                tcs.TrySetException(t.Exception);
                            }
                            else
                            {
                                // On success the result carries the session variables and the
                                // node's default next ID.
                                tcs.TrySetResult(new IvrNodeResult(SessionVars, this.GetDefaultNextId()));
                            }
                        });
            }
            catch (Exception ex)
            {
                log.ErrorException(ex, "Call TerminateAsync start failed ??");
                // A failure before termination starts, such as having no call, leaves the task
                // faulted instead of throwing to the caller.
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Called on teardown for node resources cleanup
        /// </summary>
        public override void Cleanup()
        {
        }
    }
}
