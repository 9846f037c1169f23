using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using NLog;

using Ivr.Common.IvrConfig;
using Ivr.Common.Extensions;
using Ivr.DbServices;
using Ivr.Platform;
using Ivr.ServiceModel.Types;

using Ivr.Common;
using Ivr.ProgressEvent;

using Ivr.Helpers;

namespace Ivr.IvrTree {
  /// <summary>
  /// Generic IVR tree state machine.
  /// Runs all the IVR tree nodes sequentially according to the tree configuration.
  /// </summary>
  internal class IvrStateMachine {
    private static Logger log = LogManager.GetCurrentClassLogger();

    private AvCallReceiveSession _avCallSession = null;

    /// <summary>
    /// Tree configuration, as received for from the configuration stage (service request).
    /// </summary>
    private IvrTreeConfig _treeConfig;

    /// <summary>
    /// Tree level session variables.
    /// </summary> 
    private Dictionary<string, string> _sessionVars;

    private List<IvrNode> _ivrNodes = null;

    #region Public properties
    public AvCallReceiveSession avCallSession {
      get { return _avCallSession; }
    }
    public IvrTreeConfig TreeConfig {
      get { return _treeConfig; }
    }
    public Dictionary<string, string> SessionVars {
      get { return _sessionVars; }
    }
    #endregion Public properties


    private IvrStateMachineConfiguration _IvrStateMachineConfiguration;


    /// <summary>
    /// Constructs an IVR tree state machine.
    /// </summary>
    /// <param name="avCallSession">The containing call session of this IVR instance.</param>
    /// <param name="treeConfig">The entire IVR tree configuration.</param>
    /// <param name="sessionVars">Initial IVR data bag (tree-level variables) for this instance.</param>
    public IvrStateMachine(AvCallReceiveSession avCallSession, IvrTreeConfig treeConfig, Dictionary<string, string> sessionVars) {
      if (avCallSession == null) {
        throw new ArgumentNullException("avCallSession");
      }
      // The tree must hold at least one node config, since the run always begins with the first
      // node of the verified list.
      if (treeConfig == null || treeConfig.IvrNodesConfig == null || treeConfig.IvrNodesConfig.Count == 0) {
        throw new ArgumentException("treeConfig");
      }
      if (sessionVars == null) {
        throw new ArgumentNullException("sessionVars");
      }

      _avCallSession = avCallSession;
      _treeConfig = treeConfig;
      _sessionVars = sessionVars;
    }

    /// <summary>
    /// Starts running the state machine.
    /// </summary>
    public void Start() {
      try {
        if (_avCallSession == null) {
          throw new ArgumentNullException("avCallSession");
        }

        Context context = _avCallSession.IvrCallSessionManager.IvrEndpoint.DbContext;

        // Any failure while building or verifying the tree stops the call session with
        // IvrTreeInitError, and no node is started.
        _IvrStateMachineConfiguration = IvrCreateAndVerify.CreateAndVerifyIvrTree(
          treeConfig : _treeConfig,
          callSession : _avCallSession,
          dbContext : context
        );

        _ivrNodes = _IvrStateMachineConfiguration.IvrNodesList;
      }
      catch (Exception ex) {
        string text = "Failed to init IVR tree";
        log.WarnException(ex, text);

        Stop(reason : text, ivrReasonCode : IvrReasons.IvrTreeInitError);

        return;
      }

      // This must follow tree creation because it reads the first node and the tree defaults. It
      // is applied before any node runs.
      SetRingback();

      TaskFactory taskFactory = Task.Factory;
      // Only a faulted iteration is handled here. The normal end and node failures are reported
      // and stopped from inside GetNextNodeTask.
      taskFactory.Iterate(GetNextNodeTask()).ContinueWith(t => {
        if(t.Exception != null){
          string text = "Error running IVR";
          log.WarnException(t.Exception, text);

          // This stops this instance of the state machine
          // stop this call session, which should stop the call itself
          Stop(ivrReasonCode: IvrReasons.IvrFirstNodeRunError, reason: text);
        }
      });
    }

    /// <summary>
    /// Stops the execution of this IVR Tree.
    /// </summary>
    /// <param name="ivrReasonCode">Reason code.</param>
    /// <param name="reason">Description text.</param>
    public void Stop(IvrReasons ivrReasonCode, string reason) {
      if (_avCallSession != null) {
        // Stop the ivr session
        _avCallSession.Stop(
          ivrReasonCode: ivrReasonCode,
          reason: reason);
      }
    }


    // --- Movement on IVR nodes state machine ---

    private IvrNode GetNextNodeById(string nextId) {
      var nextIvrNode = _ivrNodes.FirstOrDefault(i => i.Id.Equals(nextId));

      return nextIvrNode;
    }

    /// <summary>
    /// Passes one node at a time to the ITaskScheduler configured in TaskFactory
    /// </summary>
    /// <returns></returns>
    private IEnumerable<Task> GetNextNodeTask() {
      // The run starts at the first node of the list. Each yield hands over the continuation task
      // rather than RunAsync itself. So ivrNode has already been reassigned when the loop
      // condition is tested again, as long as the iterator is advanced only after the yielded task
      // completes.
      IvrNode ivrNode = _ivrNodes[0];
      bool runError = true;

      while (ivrNode != null) {
        // This is reset for every node. Only a found next node, or a last node ending without a
        // next ID, clears it.
        runError = true; //I verify at the end of state machine

        // Pre-run actions
        InitNode(ivrNode);
        _avCallSession.UpdateCurrentIvrNode(ivrNode);
        // yes, before we actually know we managed to start the node, it would be too late otherwise.
        _avCallSession.OnChanged(new ProgressEventArgs(
          ProgressEventType.IvrStartNode,
          ProgressDataType.NodeName, ivrNode.Name,
          ProgressDataType.NodeType, ivrNode.NodeType,
          ProgressDataType.NodeId, ivrNode.Id));

        // The continuation runs whether the node succeeded, faulted or was canceled, so the end
        // event and Cleanup happen for every outcome.
        yield return ivrNode.RunAsync().ContinueWith(t => {
          // Post-run actions
          _avCallSession.OnChanged(new ProgressEventArgs(
            ProgressEventType.IvrEndNode,
            ProgressDataType.NodeName, ivrNode.Name,
            ProgressDataType.NodeType, ivrNode.NodeType,
            ProgressDataType.NodeId, ivrNode.Id));
          ivrNode.Cleanup();

          string nextId;
          IvrNode nextIvrNode = null;

          // Result is read only in the success branch, because reading it from a faulted or
          // canceled task would throw.
          if (t.Exception != null || t.IsCanceled) {
            if (t.Exception != null) {
              log.WarnException(t.Exception, "IVR node '{0}' completed with error", ivrNode.Name);
            }
            else {
              log.Warn("IVR node '{0}' was canceled", ivrNode.Name);
            }

            // string.Empty NextIdOnError is allowed, and used to stop the state machine
            nextId = ivrNode.GetErrorNextId();
          }
          else {
            nextId = t.Result.NextId;
            if (string.IsNullOrEmpty(nextId)) {
              // An empty next ID is a normal end only for a node whose IsLast is true. Otherwise
              // the loop ends with runError still set.
              if (ivrNode.IsLast) {
                log.Info("Current IVR node '{0}' is the last node", ivrNode.Name);
                runError = false;
              }
              else {
                log.Warn("Null/empty nextId after successful completion of non-last?");
              } //bad: task is not last node but has no NextId
            }
          }

          if (!string.IsNullOrEmpty(nextId)) {
            // Nodes without an ID are never matched. With duplicate IDs, the first node in the
            // list wins.
            nextIvrNode = _ivrNodes.FirstOrDefault(next => {
              return !string.IsNullOrEmpty(next.Id) && next.Id.Equals(nextId);
            });
            // An unknown ID ends the loop just like an empty one, with runError still set.
            if (nextIvrNode == null) {
              log.Warn("Failed to find next IVR node with ID '{0}'", nextId);
            }
            else {
              runError = false; // We completed a flow that updated the nextIvrNode
            }
          }

          ivrNode = nextIvrNode;
        });
      }

      // sanity after the above while (ivrnode != null) loop
      _avCallSession.OnChanged(new ProgressEventArgs(ProgressEventType.IvrEnd, ProgressDataType.IvrName, _avCallSession.IvrName, ProgressDataType.IvrEndError, runError));
      // The IvrEnd event is raised in both outcomes, before the call session is stopped on error.
      if (runError) {
        string text = "Node run error";

        // Nothing to execute --> abort the call.
        // stop this call session, which should stop the call itself
        Stop(ivrReasonCode: IvrReasons.IvrNodeRunError, reason: text);
      }
     }

    // --- Internal methods ---

    private void InitNode(IvrNode ivrNode) {
      // This is called every time a node is entered, so a node visited more than once is set up
      // again from the current session variables.
      ivrNode.InitRuntimeConfiguration(_sessionVars, _IvrStateMachineConfiguration);
      ivrNode.Initialize();
    }

    private void SetRingback() {
      IvrNode firstNode = this._ivrNodes[0];

      bool? ringbackEnabled = ConfigValueHelper.GetSafeBool(
        ivrConfigKey: IvrConfigKeys.EnableRingback, 
        configDict: firstNode.NodeConfig.Config
      );

      // A value on the first node overrides the tree default. Example: node unset and default
      // false gives RingBackDisabled = true. If neither holds a value, the call argument is left
      // as it was.
      if (!ringbackEnabled.HasValue) {
        ringbackEnabled = ConfigValueHelper.GetSafeBool(
          ivrConfigKey : IvrConfigKeys.EnableRingback, 
          configDict : _IvrStateMachineConfiguration.StaticIvrTreeDefaultValues
        );
      }

      if (ringbackEnabled.HasValue) {
        _avCallSession.CallArgs.RingBackDisabled = !(ringbackEnabled.Value);
      }
    }


  }
}
