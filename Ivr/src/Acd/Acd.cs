/*
 * Holds incoming calls in named queues and runs one endless loop per queue that takes the oldest
 * call, allocates agents for it and rings them in parallel. AcdQueueManager creates each queue on
 * first request by name, starts its loop, then applies the queue's settings from the database on
 * every request. AddEntry is the single way in: it enforces the per-queue call limit and runs the
 * configured overflow action. A call leaves the queue when agents are allocated, when allocation
 * fails, or through RemoveCall. The removal event updates the wait-time statistics. A failed
 * parallel call can put the call back in the queue with the call limit bypassed.
 */
using Ivr.Common.Extensions;
using Ivr.DbServices;
using Ivr.ProgressEvent;
using Ivr.Helpers;
using Ivr.Platform;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using Ivr.Util;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Acd
{
  internal class AcdQueue
  {
    private static Logger log = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Hard upper bound on queued calls; a configured MaxNumOfCalls only takes effect when it is
    /// strictly below this value.
    /// </summary>
    const int s_maxCalls = 50;
    static readonly TimeSpan s_minCallTime = TimeSpan.FromSeconds(5);
    static readonly TimeSpan s_defaultCallTime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Upper bound on how long a call may wait; a configured TimeOutPeriod is only used when it is
    /// strictly shorter than this.
    /// </summary>
    public static readonly TimeSpan MaxQueueTimeout = TimeSpan.FromMinutes(30);
    AcdQueueManager _queueManager;
    string _name;
    Queue _dbQueueData;
    List<AgentsWithPrioriryOfGroupWIthPriority> _agentsOfGroupsList = new List<AgentsWithPrioriryOfGroupWIthPriority>();
    QueueAsync<AcdQueueEntry> _callQueue;
    int _effectiveMaxCalls;
    TimeSpan _effectiveQueueTimeout;
    TimerWheel _timerWheel;
    AgentPool _agentPool;
    IEnumerable<string> _allAgents;
    /// <summary>
    /// Both change counters start at -1 so the first ReconfigureAsync call does not return early,
    /// unless the database and presence counters also report -1.
    /// </summary>
    long _lastDbChangeCount;
    Context _dbContext;
    int _lastPresenceManagerChangeCount;
    /// <summary>
    /// Instance counters are updated under _syncRoot and cover this queue only. The static
    /// counterparts sum over every queue and are updated with Interlocked, because each queue locks
    /// only its own _syncRoot.
    /// </summary>
    int _enqueueCount;
    static int s_enqueueCount;
    int _returnToQueueCount;
    static int s_returnToQueueCount;
    TimeSpan _queuedTime;
    static TimeSpan s_queuedTime;

    /// <summary>
    /// Holds a task that is already completed, created once for the whole class.
    /// </summary>
    static Task s_completedTask;
    static AcdQueue()
    {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      tcs.TrySetResult(true);
      s_completedTask = tcs.Task;
    }

    // *********
    public AcdQueueManager QueueManager {
      get { return _queueManager; }
    }
    public string QueueName {
      get { return _name; }
    }
    public Queue DbQueueData {
      get { return _dbQueueData; }
    }
    public List<AgentsWithPrioriryOfGroupWIthPriority> AgentsOfGroupsList {
      get { return _agentsOfGroupsList; }
    }
    public TimerWheel TimerWheel {
      get { return _timerWheel; }
    }
    public Context DbContext {
      get { return _dbContext; }
    }    

    // *********
    public int QueuedCallsCount {
      get { return _callQueue.Count; }
    }
    public int EnqueueCount {
      get { return _enqueueCount; }
    }
    public int ReturnToQueueCount {
      get { return _returnToQueueCount; }
    }
    public TimeSpan QueuedCallsTime {
      get { return GetTotalQueueTime(); }
    }
    public TimeSpan AverageCallQueueTime {
      // Uses QueuedCallsTime, which also counts the wait of calls still queued. For example, 3
      // enqueues and 90 s in total give 30 s.
      get { return (_enqueueCount > 0) ? TimeSpan.FromTicks(QueuedCallsTime.Ticks / _enqueueCount) : TimeSpan.Zero; }
    }


    // *********
    public int TotalEnqueueCount {
      get { return s_enqueueCount; }
    }
    public int TotalReturnToQueueCount {
      get { return s_returnToQueueCount; }
    }
    public TimeSpan TotalQueuedCallsTime {
      get { return _queueManager.GetAllTotalQueueTime(); }
    }
    public TimeSpan AllAverageCallQueueTime {
      // Divides the wait time summed over all queues by the static enqueue count. Both include
      // return-to-queue entries.
      get { return (s_enqueueCount > 0) ? TimeSpan.FromTicks(TotalQueuedCallsTime.Ticks / s_enqueueCount) : TimeSpan.Zero; }
    }


    // *********
    object _syncRoot = new object();

    /// <summary>
    /// Takes the timer wheel, agent pool and database context from the manager's application, so
    /// the manager must be fully constructed first. Limits start at the hard maxima until
    /// ReconfigureAsync applies the database values.
    /// </summary>
    public AcdQueue(AcdQueueManager queueManager, string name)
    {
      _queueManager = queueManager;
      _name = name;
      _callQueue = new QueueAsync<AcdQueueEntry>();
      // Every removal from the queue, including removal by the dequeue loop, passes through
      // CallQueueEntryRemoved, which records the wait time.
      _callQueue.EntryRemoved += CallQueueEntryRemoved;
      _timerWheel = queueManager.IvrApplication.TimerWheel;
      _effectiveMaxCalls = s_maxCalls;
      _effectiveQueueTimeout = MaxQueueTimeout;
      _agentPool = QueueManager.IvrApplication.AcdAgentPool;
      _lastDbChangeCount = -1;
      _lastPresenceManagerChangeCount = -1;
      _dbContext = queueManager.IvrApplication.DbContext;
    }

    /// <summary>
    /// The catch only sees exceptions thrown synchronously while the loop is being started.
    /// RunDequeueTasksAsync never returns normally, so its continuation runs only if the loop
    /// faults or is canceled.
    /// </summary>
    public void Start()
    {
      try {
        RunDequeueTasksAsync().ContinueWith(t => {
          if (t.Exception != null)
            log.ErrorException(t.Exception, "Queue '{0}': terminated dequeue tasks with error", _name);
          else if (t.IsCanceled)
            log.Error("Queue '{0}': dequeue tasks canceled", _name);
          else
            log.Error("Queue '{0}': dequeue tasks completed without error?", _name);

        });
      }
      catch (Exception e) {
        log.ErrorException(e, "Queue '{0}': Error starting dequeue tasks", _name);
      }
    }

    public void Stop()
    {
    }

    /// <summary>
    /// The entry is peeked rather than dequeued, so it stays counted against the call limit and
    /// visible in snapshots while agents are allocated. Agent calling is started but not awaited,
    /// so the loop moves on to the next call while earlier calls still ring agents.
    /// </summary>
    async Task RunDequeueTasksAsync()
    {
      while (true) {
        AcdQueueEntry entry = null;
        try {
          entry = await _callQueue.PeekAsync();
        }
        catch (Exception e) {
          log.WarnException(e, "Queue '{0}' dequeue error", _name);
          continue;
        }

        // An allocator already attached to the entry is reused; otherwise a new one is built
        // around the entry.
        AcdQueueAgentsAllocator agentsAllocator = entry.AgentAllocator;
        if (agentsAllocator == null)
          agentsAllocator = new AcdQueueAgentsAllocator(entry);

        AgentsAndMaxCallTime allocatedAgents = null;
        try {
          allocatedAgents = await agentsAllocator.AllocateAgentsAsync(_effectiveQueueTimeout);
          if (allocatedAgents == null) {
            log.Error("AllocateAgentsAsync() returned null");
            continue;
          }
        }
        catch (Exception) {
          continue;
        }
        finally {
          // Runs whether allocation succeeded, returned null or threw. In each of these cases the
          // entry has already left the queue before the loop continues.
          _callQueue.Remove(entry);
        }

        // Agents allocated. Call them!
        try {
          // The continuation decides the entry's fate once the parallel call ends. The allocator
          // and agents are passed in directly, so a retry starts from the allocator's current
          // state.
          Task callTask = CallAgentsAsync(agentsAllocator, allocatedAgents).ContinueWith((Task t) =>
          {
            if (t.Exception != null) {
              // Agents parallel call failed
              Exception innerE = t.Exception.Flatten().InnerException;
              // Retry happens only when the caller is still connected, the entry has not expired
              // and no other queue has taken ownership. It goes back in as a return-to-queue,
              // which skips the max-calls check in AddEntry.
              if (innerE is AcdParallelCallException) {
                log.Info("Queue '{0}': error calling agents", _name);
                Call incomingCall = entry.CallSession.InCall;
                if (incomingCall.State == CallState.Established) {
                  // lets retry
                  if (!entry.IsExpired && entry.OwnerQueue == this)
                    AddEntry(entry, true);
                  else
                    log.Warn("Not returning expired entry to queue");
                }
              } // if (innerE is AcdParallelCallException
              else {
                // For cancellation, unexpected errors and success, the entry is no longer waiting,
                // so its queue timeout is turned off before any disconnect.
                entry.DisableQueueTimeout();
                if (innerE is AcdParallelCallCanceledException)
                  log.Info("Queue '{0}': agents calling was canceled", _name);
                else {
                  log.WarnException(t.Exception, "Queue '{0}': error calling agents", _name);
                  string reason = "Call to agents failed unexpectedly. Not retrying";
                  log.Warn(reason);
                  entry.DisconnectCallAsync(IvrReasons.IvrCallToAgentsError3, reason, null);
                }
              }
            }
            else {
              // No error
              entry.DisableQueueTimeout();
              log.Debug("Queue '{0}': successfully completed calling agents tasks", _name);
            }

          });
          // The entry keeps the continuation task, not the raw CallAgentsAsync task.
          entry.SetCallToAgentsTask(callTask);
        }
        catch (Exception e) {
          log.WarnException(e, "Queue '{0}': error start calling agents", _name);
        }

      } // while
    }

    /// <summary>
    /// Applies the queue's database settings and keeps agent presence subscriptions in sync with
    /// the configured agents. It does nothing when neither the database change count nor the
    /// presence change count has moved since the last run.
    /// </summary>
    public async Task ReconfigureAsync(QueueResponse queueResponse)
    {
      Queue queue = queueResponse.Queue;

      long dbChangeCount = _dbContext.GetDBChangeCount();
      int presenceChangeCount = _agentPool.PresenceManager.RpvChangeCount;
      if (_lastDbChangeCount == dbChangeCount && presenceChangeCount == _lastPresenceManagerChangeCount)
        return;

      log.Info("Reconfiguring queue '{0}'", _name);
      _dbQueueData = queue;

      // Timeout
      _effectiveQueueTimeout = MaxQueueTimeout;
      // Example: TimeOutPeriod 120 gives 2 minutes, which is used. A value of 3600 gives 60
      // minutes, which is ignored, so the timeout stays at 30 minutes. The timeout is reset to the
      // maximum first, so disabling it in the database restores the maximum.
      if (_dbQueueData.QueueData.IsEnabledTimeOutPeriod) {
        TimeSpan timeout = TimeSpan.FromSeconds(_dbQueueData.QueueData.TimeOutPeriod);
        if (timeout < MaxQueueTimeout)
          _effectiveQueueTimeout = TimeSpan.FromSeconds(_dbQueueData.QueueData.TimeOutPeriod);
        else
          log.Warn("Ignoring configured Q timeout '{0}' because it exceeds MaxQueueTimeout '{1}'", 
            timeout, MaxQueueTimeout);
      }

      // Agents
      _agentsOfGroupsList = queueResponse.AgentsOfGroupsList;

      // Max calls
      _effectiveMaxCalls = s_maxCalls;
      // Example: MaxNumOfCalls 20 gives a limit of 20, and 80 keeps 50. A value of exactly 50 also
      // triggers the warning, but the limit is the same.
      if (_dbQueueData.QueueData.IsEnabledOverFlow) {
        if (_dbQueueData.QueueData.MaxNumOfCalls < s_maxCalls)
          _effectiveMaxCalls = _dbQueueData.QueueData.MaxNumOfCalls;
        else
          log.Warn("Ignoring configured Q max calls '{0}' because it exceeds max calls '{1}'",
            _dbQueueData.QueueData.MaxNumOfCalls, s_maxCalls);
      }

      // An agent that belongs to several groups yields one settings entry per group. This lazy
      // query is enumerated again for the URI list below, which removes duplicates with Distinct.
      IEnumerable<AcdAgentCreateSettings> allAgents = 
        queueResponse.AgentsOfGroupsList.SelectMany(
        g => g.AgentsAndPriorities,
        (g,a) => new AcdAgentCreateSettings(a.GetUri(), a.AgentData.IgnorePresence));
      _agentPool.CreateOrUpdateAgents(allAgents);

      // Calculate the new agents to subscribe presence
      IEnumerable<string> allAgentsUri = 
        allAgents.Select(a => a.Uri).Distinct();
      IEnumerable<string> subscribeAgentsUri = null;
      // On the first run, or when the presence manager's count has changed, every agent is
      // subscribed again. Otherwise only the difference from the previous agent set is subscribed
      // or unsubscribed.
      if (_allAgents == null || presenceChangeCount != _lastPresenceManagerChangeCount)
        subscribeAgentsUri = allAgentsUri;
      else {
        // Subscribe to new ones
        subscribeAgentsUri = allAgentsUri.Except(_allAgents);
        // Remove ones which are not in use anymore
        IEnumerable<string> unsubscribeUri = _allAgents.Except(allAgentsUri);
        if (unsubscribeUri.Count() > 0) {
          log.Info("Queue '{0}': {1} new agents deleted. Unsubscribing to their presence: '{2}'",
            _name, unsubscribeUri.Count(), string.Join(", ", unsubscribeUri.ToArray()));
          UnsubscribeToAgentsPresence(unsubscribeUri);
        }
      }

      // The new agent set and database count are stored before subscribing, so a failed
      // subscription does not make the next run treat the same agents as new.
      _allAgents = allAgentsUri;
      _lastDbChangeCount = dbChangeCount;
      if (subscribeAgentsUri != null &&  subscribeAgentsUri.Count() > 0) {
        log.Info("Queue '{0}': {1} new agents added. Subscribing to their presence: '{2}'",
          _name, subscribeAgentsUri.Count(), string.Join(", ", subscribeAgentsUri.ToArray()));
        int rpvCount = _agentPool.PresenceManager.RpvChangeCount;
        try {
          await SubscribeToAgentsPresenceAsync(subscribeAgentsUri);
        }
        catch (Exception e) {
          log.WarnException(e, "Error subscribing to agents presence. Ignoring");
        }
        // Recorded after the subscription attempt, even when it failed, and only when there was
        // something to subscribe.
        _lastPresenceManagerChangeCount = _agentPool.PresenceManager.RpvChangeCount; 
      }
    }


    async Task SubscribeToAgentsPresenceAsync(IEnumerable<string> agentsToSuscribe)
    {
      try {
        await _agentPool.AddPresenceSubscriptionsAsync(agentsToSuscribe);
        log.Info("PresenceManager.AddTargets() completed OK for {0} agents", agentsToSuscribe.Count());
      }
      catch (Exception e) {
        log.WarnException(e, "PresenceManager.AddTargets() task error");
        throw;
      }
    }

    void UnsubscribeToAgentsPresence(IEnumerable<string> agentsToUnsuscribe)
    {
      try {
        _agentPool.RemovePresenceSubscriptions(agentsToUnsuscribe);
      }
      catch (Exception e) {
        log.WarnException("PresenceManager.RemoveTargets error", e);
      }
    }


    /// <summary>
    /// Enqueues a new call, or puts back one whose agent call failed. The count check and enqueue
    /// happen under the lock, so concurrent adds cannot both pass the limit. Any failure terminates
    /// the incoming call.
    /// </summary>
    public void AddEntry(AcdQueueEntry acdQueueEntry, bool isReturnToQueue)
    {
      try {
        int currentQueuedCalls;
        lock (_syncRoot) {
          currentQueuedCalls = _callQueue.Count;
          // Return-to-queue entries skip the limit. For example, with a limit of 10 and 10 calls
          // queued, a returning call still becomes the 11th.
          if (!isReturnToQueue && currentQueuedCalls >= _effectiveMaxCalls) {
            log.Warn("Queue '{0}' maximum calls {1} exceeded", _name, _effectiveMaxCalls);
            HandleQueueOverflow(acdQueueEntry);
            // NewCall picks the new call as the overflow victim, so it is not enqueued. With
            // OldCall the oldest call was removed instead, and the new one still goes in.
            if (_dbQueueData.QueueData.ForwardCall == Ivr.ServiceModel.Types.ForwardType.NewCall)
              return;
          }

          // Enqueue times are set before the entry becomes visible, so the wait-time sums in
          // GetTotalQueueTime and the removal handler use the new times.
          acdQueueEntry.SetEnqueuedTimes();
          _callQueue.Enqueue(acdQueueEntry);
          _enqueueCount++;
          if (isReturnToQueue)
            _returnToQueueCount++;
        }

        // The static totals are updated outside the instance lock with Interlocked, since other
        // queues update them concurrently.
        Interlocked.Increment(ref s_enqueueCount);
        if (isReturnToQueue) {
          Interlocked.Increment(ref s_returnToQueueCount);
          // The reported count is the count taken under the lock plus one. For example, 4 queued
          // calls before the add give 5.
          acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdReturnToQueue,
            ProgressDataType.QueueName, _name,
            ProgressDataType.QueueCurrentCalls, currentQueuedCalls + 1));
        }
        else {
          acdQueueEntry.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdAddToQueue,
            ProgressDataType.QueueName, _name,
            ProgressDataType.QueueCurrentCalls, currentQueuedCalls + 1));
        }
      }
      catch (Exception e) {
        // The call is ended with the queue-add-failure reason instead of being left outside every
        // queue.
        string reason = string.Format("Error adding/returning call to queue '{0}'. Terminating", _name);
        log.WarnException(e, reason);
        acdQueueEntry.CallSession.InCall.TerminateAsync(IvrReasons.IvrAcdQueueAddFail, reason);
      }

    }

    /// <summary>
    /// Picks which call to act on, then applies the configured overflow action to that call. Every
    /// action is started without being awaited. A failure while starting or running it terminates
    /// the chosen call.
    /// </summary>
    void HandleQueueOverflow(AcdQueueEntry qEntry)
    {
      AvCallReceiveSession callToForward = qEntry.CallSession;
      // Defaults to the incoming call. Only OldCall replaces it, and only if the oldest entry can
      // be taken without waiting.
      AcdQueueEntry entryToForward = qEntry;
      switch (_dbQueueData.QueueData.ForwardCall) {
        case Ivr.ServiceModel.Types.ForwardType.OldCall:
          log.Debug("Overflow call is oldest call");
          // OldCall picks the oldest queued call as the one to act on. NewCall picks the call
          // being added.
          AcdQueueEntry entry = _callQueue.DequeueZeroWait();
          if (entry == null)
            log.Error("Failed to get oldest call for overflow. Ignoring");
          else {
            callToForward = entry.CallSession;
            entryToForward = entry;
          }
          break;
        case Ivr.ServiceModel.Types.ForwardType.NewCall:
          log.Debug("Overflow call is newest call");
          break;
        default:
          log.Error("Invalid overflow queue call to forward type: '{0}'. Ignoring", _dbQueueData.QueueData.ForwardCall);
          break;
      }

      // Disconnect and any unknown action terminate the call. The three transfer actions send it
      // to OverflowDest, and OtherQueue moves the entry to the queue with OverflowQueueId.
      EAction overFlowAction = _dbQueueData.QueueData.OverFlowAction;
      switch (overFlowAction) {
        case EAction.Disconnect:
          string reason = "Disconnecting overflow call";
          log.Debug(reason);
          callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOverflowTransferStart, reason);
          break;

        case EAction.TelNumber:
        case EAction.VoiceMail:
        case EAction.SipAddress:
          string forwardDest = _dbQueueData.QueueData.OverflowDest;
          // For VoiceMail the destination is later turned into a voicemail URI by
          // RunQueueFaultTransferAsync.
          bool isVoicemail = _dbQueueData.QueueData.OverFlowAction == EAction.VoiceMail;
          log.Info("Transferring overflow out call to '{0}', voicemail: {1}", forwardDest, isVoicemail);
          try {
            // The catch only handles synchronous failures while starting the transfer; failures
            // during the transfer are handled in the continuation.
            RunQueueFaultTransferAsync(callToForward, forwardDest, isVoicemail)
            .ContinueWith(t => {
              if (t.Exception != null) {
                string r = "Error transferring overflow call";
                log.WarnException(t.Exception, r);
                callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOverflowTransfer, r);
              }
            });
          }
          catch (Exception e) {
            reason = "Error start transferring overflow call";
            log.WarnException(e, reason);
            callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOverflowTransferStart, reason);
          }
          break;

        case EAction.OtherQueue:
          try {
            // Runs on the thread pool. AddEntry is still holding this queue's lock here, and
            // moving the entry into another queue then runs outside that lock.
            Task.Run(() => RunQueueFaultAddOtherQueueAsync(entryToForward, _dbQueueData.QueueData.OverflowQueueId))
            .ContinueWith(t => {
              if (t.Exception != null) {
                string r = "Failed to forward call to other queue";
                log.WarnException(t.Exception, r);
                callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOtherQueueRun, r);
              }
            });
          }
          catch (Exception e) {
            reason = "Error start adding overflow call to other queue";
            log.WarnException(e, reason);
            callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOverflowOtherQueueStart, reason);
          }
          break;

        default:
          string str = string.Format("Invalid OverFlowAction '{0}'. Disconnecting", _dbQueueData.QueueData.OverFlowAction);
          log.Error(str);
          callToForward.InCall.TerminateAsync(IvrReasons.IvrAcdCallOverflowTransferStart, str);
          break;
      }

    }


    /// <summary>
    /// Returns whatever QueueAsync gives as its snapshot; this class does not lock around it.
    /// </summary>
    public IEnumerable<AcdQueueEntry> GetSnapshot()
    {
      return _callQueue.GetSnaphot();
    }

    public Task<AcdQueueEntry> DequeueAsync()
    {
      return _callQueue.DequeueAsync();
    }
    public Task<AcdQueueEntry> DequeueAsync(TimeSpan timeOut)
    {
      return _callQueue.DequeueAsync(timeOut);
    }

    /// <summary>
    /// A successful removal also raises CallQueueEntryRemoved, so the wait time is recorded.
    /// </summary>
    public bool RemoveCall(AcdQueueEntry entry)
    {
      return _callQueue.Remove(entry);
    }

    // This is called after entry was removed from queue OR call was terminated while queued
    void CallQueueEntryRemoved(object sender, QueueAsyncEntryRemovedEventArgs<AcdQueueEntry> e)
    {
      // Stamps the dequeue time and reports the time the call waited. The current-calls figure is
      // read from the entry's owner queue, which may differ from this queue after
      // ChangeQueueOwner.
      AcdQueueEntry qEntry = e.Entry;
      qEntry.SetDequeuedTimes();
      TimeSpan queuedTime = qEntry.DequeueTime - qEntry.EnqueueTime;
      qEntry.CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.AcdRemoveFromQueue,
        ProgressDataType.QueueName, _name,
        ProgressDataType.QueueTime, queuedTime,
        ProgressDataType.QueueCurrentCalls, e.Entry.OwnerQueue._callQueue.Count));
      // Only finished waits are added here; calls still waiting are added on demand by
      // GetTotalQueueTime.
      _queuedTime += queuedTime;
      s_queuedTime += queuedTime;
    }

    /// <summary>
    /// Adds the wait so far of every queued call to the finished waits. For example, 40 s finished
    /// plus one call enqueued 10 s ago gives 50 s.
    /// </summary>
    TimeSpan GetTotalQueueTime()
    {
      long nowTicks = DateTime.Now.Ticks;
      long addedTicks = _callQueue.GetSnaphot().Sum(c => nowTicks - c.EnqueueTime.Ticks);
      return _queuedTime + TimeSpan.FromTicks(addedTicks);
    }


    #region Agent call logic
    // This agents tasks are running independently of queue-main-task
    async Task CallAgentsAsync(AcdQueueAgentsAllocator acdQueueAgentsAllocator, AgentsAndMaxCallTime allocatedAgents)
    {
      // Rings the allocated agents in parallel and reports the answering agent back to the entry.
      // Each failure is rethrown for the dequeue loop's continuation to handle.
      IEnumerable<AcdAgent> agents = allocatedAgents.AgentsToCall;
      TimeSpan maxCallTime = allocatedAgents.MaxCallTime;
      AcdQueueEntry qEntry = acdQueueAgentsAllocator.AcdQueueEntry;

      // Consider remaining timeout
      TimeSpan remainingTimeout = qEntry.RemainingQueueTime;
      // The ring time may not outlast the queue time left. For example, 60 s of ring time with 20
      // s of queue time left rings for 20 s.
      if (remainingTimeout < maxCallTime)
        maxCallTime = remainingTimeout;

      AcdParallelCaller acdParallelCaller = new AcdParallelCaller(qEntry, agents,
        maxCallTime);
      try {
        // The entry's DTMF exit token lets the caller stop the agent calls. On success, the agent
        // that answered is linked to the entry.
        AcdAgent pcResult = await acdParallelCaller.RunAsync(qEntry.DtmfExitCancelToken);
        pcResult.SetStartQueueEntry(qEntry);
      }
      catch (AcdParallelCallException e) {
        // Agents flagged as not to retry are removed from the allocator, so a retry of this entry
        // does not ring them again.
        if (e.NoRetryAgents.Count() > 0) {
          // Call for multiple agent: if got busy/noanswer/error -  resume present publication for the agents                  
          string fatalAgentsUri = string.Join(", ", e.NoRetryAgents.Select(a => a.Uri).ToArray());
          log.Info("Acd parallel call failed. Fatal agents: '{0}'", fatalAgentsUri);
          acdQueueAgentsAllocator.RemoveNoRetryAgents(e.NoRetryAgents);
        }
        else
          log.Info("Acd parallel call failed. No fatal agents");
        throw e;
      }
      catch (AcdParallelCallCanceledException e) {
        // Happens when AcdCall ends while calling to agents
        throw e;
      }
      catch (Exception e) {
        log.WarnException(e, "Unexpected acdParallelCaller exception");
        throw e;
      }

    }
    #endregion

    #region Queue fault handling

    /// <summary>
    /// Moves a call to the queue configured by ID. It fails when that queue cannot be loaded or has
    /// the same name as this one. The manager creates and reconfigures the target queue if needed.
    /// </summary>
    public async Task RunQueueFaultAddOtherQueueAsync(AcdQueueEntry qEntry, long otherQueueId)
    {
      AvCallReceiveSession qsession = qEntry.CallSession;
      // Get queue
      QueueResponse otherQueue = _dbContext.GetQueue(otherQueueId);
      if (otherQueue == null) {
        throw new OperationFailureException(string.Format("Cannot get other queue by ID '{0}'", otherQueueId));
      }

      // New queue != current queue?
      if (otherQueue.Queue.Name == this._name) {
        throw new ArgumentException(string.Format("Cannot insert timed out call to same queue '{0}'", this._name));
      }

      // Add to new queue 
      AcdQueue newQueue = await _queueManager.GetQueueAsync(otherQueue);
      try {
        qEntry.ChangeQueueOwner(newQueue);
        newQueue.AddEntry(qEntry, false);
      }
      catch (Exception e) {
        log.WarnException(e, "Error adding call to queue '{0}'", newQueue.DbQueueData.Name);
        throw;
      }
    }

    /// <summary>
    /// Rejects a null or empty destination before any transfer is tried. For voicemail, it converts
    /// the destination with GetVoicemailUriFromUri and then transfers the call session directly.
    /// </summary>
    public async Task RunQueueFaultTransferAsync(AvCallReceiveSession callSession, string forwardDest, bool isVoicemail)
    {
      if (string.IsNullOrEmpty(forwardDest))
        throw new ArgumentException("Null destination for expired queue call");

      if (isVoicemail)
        forwardDest = forwardDest.GetVoicemailUriFromUri();

      log.Info("Transferring queue fault call to '{0}', voicemail: {1}", forwardDest, isVoicemail);
      await callSession.TransferDirectAsync(forwardDest, true, null);
    }

    #endregion
  }


  /// <summary>
  /// Maps queue names to AcdQueue instances, so each name has exactly one queue and one dequeue
  /// loop for the manager's lifetime.
  /// </summary>
  internal class AcdQueueManager
  {
    private static Logger log = LogManager.GetCurrentClassLogger();
    Application _theApp;
    Dictionary<string, AcdQueue> _queueDict;
    object _syncRoot = new object();

    public AcdQueueManager(Application application)
    {
      _theApp = application;
      _queueDict = new Dictionary<string, AcdQueue>();
    }

    public Application IvrApplication {
      get { return _theApp; }
    }


    public async Task<AcdQueue> GetQueueAsync(QueueResponse queueResponse)
    {
      string queueName = queueResponse.Queue.Name;
      AcdQueue acdQueue;
      // Lookup, creation and Start run under one lock, so two concurrent requests for a new name
      // still produce a single queue.
      lock (_syncRoot) {
        if (!_queueDict.TryGetValue(queueName, out acdQueue)) {
          log.Info("Queue '{0}' not found. Creating it.", queueName);
          acdQueue = new AcdQueue(this, queueName);
          _queueDict.Add(queueName, acdQueue);
          acdQueue.Start();
        }
      }

      // Reconfiguring runs outside the lock because it awaits presence subscriptions. It runs on
      // every request, and ReconfigureAsync itself returns early when nothing changed.
      await acdQueue.ReconfigureAsync(queueResponse);
      return acdQueue;
    }


    /// <summary>
    /// Copies the values under the lock, so callers can enumerate the result while queues are being
    /// added.
    /// </summary>
    public IEnumerable<AcdQueue> GetSnapshot()
    {
      lock (_syncRoot)
        return _queueDict.Values.ToArray();
    }


    /// <summary>
    /// Holds the manager lock while each queue computes its own total, including the time of calls
    /// still waiting.
    /// </summary>
    public TimeSpan GetAllTotalQueueTime()
    {
      TimeSpan total = TimeSpan.Zero;
      lock (_syncRoot) {
        foreach (AcdQueue q in _queueDict.Values)
          total += q.QueuedCallsTime;
      }

      return total;
    }
  }

}
