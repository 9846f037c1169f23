/*
 * Transfers the call to a configured SIP URI as an IVR tree node. Validate checks the URI and
 * forbids a transfer-fail handler on an explicitly blind transfer, and Initialize checks the call
 * session. RunAsync reads the destination, blind flag and normalization flag from the runtime
 * config, optionally normalizes the number, then starts the transfer and completes its own task
 * once the transfer finishes. A failed transfer goes to TransferFailNextId when one is set;
 * otherwise the returned task faults.
 */
using System;
using System.Threading.Tasks;

using NLog;

using Microsoft.Rtc.Signaling;

using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Platform;
using Ivr.ServiceModel.Types;
using Ivr.Common;
using Ivr.ProgressEvent;

using Ivr.Helpers;

namespace Ivr.IvrTree {
  /// <summary>
  /// An IvrNode that implements transferring of the call to another destination.
  /// </summary>
  internal class IvrTransfer : IvrNode {
    private static Logger log = LogManager.GetCurrentClassLogger();

    private static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Transfer].MandatoryConfig;

    private static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Transfer].OptionalConfig;

      #region Properties

    public override string[] MandatoryArgs {
      get {
        return s_mandatoryArgs;
      }
    }
    public override string[] OptionalArgs {
      get {
        return s_optionalArgs;
      }
    }
    public override IvrActions NodeType {
      get {
        return IvrActions.Transfer;
      }
    }
    /// <summary>
    /// Because this is true, the state machine treats an empty next ID after a successful transfer
    /// as a normal end rather than a run error.
    /// </summary>
    public override bool IsLast {
      get {
        // Just in case a next item was specified in the config, we ignore it for this node type.
        return true;
      }
    }

    #endregion Properties

    /// <summary>
    /// Constructor. 
    /// </summary>
    /// <param name="callSession">The containing call session.</param>
    /// <param name="nodeConfig">Configuration for this IVR node.</param>
    public IvrTransfer(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig) : base (callSession, nodeConfig) {
    }

    public override void Validate() {
      base.Validate();

      ValidateSipUriConfig(IvrConfigKeys.TransferUri);

      bool blindTransfer;
      // GetBoolOrDefault returns true only when TransferBlind is present, so with a fail ID set
      // and TransferBlind absent the condition is false and nothing is thrown.
      if (NodeConfig.Config.ContainsKey(IvrConfigKeys.TransferFailNextId) && ConfigValueHelper.GetBoolOrDefault(IvrConfigKeys.TransferBlind, NodeConfig.Config, false, out blindTransfer)) {
        if (blindTransfer) {
          throw new ArgumentException(string.Format("Cannot set a transfer fail handler for blind transfer type"));
        }
      }
    }

    public override void Initialize() {
      ValidateCallSession();
    }

    public override Task<IvrNodeResult> RunAsync() {
      TaskCompletionSource<IvrNodeResult> tcs = new TaskCompletionSource<IvrNodeResult>();

      // These reads sit outside the try, so a missing key or null BoolVal throws from RunAsync
      // itself instead of faulting the returned task; destination must also be read here for the
      // catch block's log.
      string destination = _runtimeConfig[IvrConfigKeys.TransferUri].StringVal;
      bool blindTransfer = _runtimeConfig[IvrConfigKeys.TransferBlind].BoolVal.Value;
      try {
        // Normalize, if possible
        if (_runtimeConfig[IvrConfigKeys.NormalizePhoneNumbers].BoolVal.Value) {
          string normalizedDestination = CallSession.IvrEndpoint.NormalizeDestination(destination);
          CallSession.OnChanged(new ProgressEventArgs(
            ProgressEventType.Normalization,
            ProgressDataType.SourceNumber, destination,
            ProgressDataType.NormalizedNumber, normalizedDestination));
          destination = normalizedDestination;
        }

        var tx = CallSession.TransferDirectAsync(destination, blindTransfer, null);
        tx.ContinueWith(t => {
          IvrNodeResult nodeResult;
          if (t.Exception != null) {
            // Flatten unwraps nested AggregateExceptions, and only the first inner exception is
            // handled or reported.
            Exception ex = t.Exception.Flatten().InnerExceptions[0];
            nodeResult = GetHandledExceptionResults(ex);

            // Null means no fail handler is configured, so the task faults and the state machine
            // falls back to the node's error next ID.
            if (nodeResult == null) {
              log.WarnException("IvrTransfer Error", ex);
              tcs.TrySetException(ex);
            }
            else {
              log.InfoException("IvrTransfer continuing after handled exception", ex);
              tcs.TrySetResult(nodeResult);
            }
          }
          else {
            // NextId is optional, but still checked and validated on Ivr tree
            string nextId = GetDefaultNextId();
            nodeResult = new IvrNodeResult(SessionVars, nextId);
            tcs.TrySetResult(nodeResult);
          }
        });
      }
      catch (Exception ex) {
        log.WarnException(ex, "Error starting transfer to '{0}'", destination);
        tcs.TrySetException(ex);
      }

      return tcs.Task;
    }

    private IvrNodeResult GetHandledExceptionResults(Exception ex) {
      ConfigValueObject cvo;
      // An empty or null StringVal counts as no handler.
      if (this._runtimeConfig.TryGetValue(IvrConfigKeys.TransferFailNextId, out cvo) && cvo != null && !String.IsNullOrEmpty(cvo.StringVal)) {
        return new IvrNodeResult(this.SessionVars, cvo.StringVal);
      }

      return null;
    }

    public override void Cleanup() {
    }
  }
}
