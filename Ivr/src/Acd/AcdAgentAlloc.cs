using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Util;

namespace Ivr.Acd
{
    // Brings agent allocation and presence together for the awaitability pattern
    class AcdAgentAlloc
    {
        private object _syncRoot;
        private string _name;
        /// <summary>
        /// Allocation token: a successful wait or TryZeroWait takes it, and Release sets it again
        /// so one more caller can take the agent.
        /// </summary>
        private AutoResetEventAsync _agentEvent;
        /// <summary>
        /// Presence gate, opened and closed by SetPresenceAvailable. When presence is ignored it is
        /// a NullManualResetEventAsync that never blocks.
        /// </summary>
        private IManualResetEventAsync _presenceEvent;
        private bool _ignorePresence;

        public string Name
        {
            get { return _name; }
        }

        public bool IgnorePresence
        {
            get { return _ignorePresence; }
        }

        /// <summary>
        /// One shared instance is used on every cancellation path, so waits surface cancellation as
        /// a fault rather than as a Canceled task.
        /// </summary>
        private static TimeoutException s_timeoutException = new TimeoutException("Timeout due to canceled task (shouldn't happen)");

        public AcdAgentAlloc(bool initialState, bool initialPresence, bool ignorePresence) :
            this(initialState, initialPresence, ignorePresence, "NoName")
        {
        }

        public AcdAgentAlloc(bool initialState, bool initialPresence, bool ignorePresence, string name)
        {
            _syncRoot = new object();
            _name = name;
            _ignorePresence = ignorePresence;

            _agentEvent = new AutoResetEventAsync(initialState, name);

            // For ignore presence - we need to be constantly avaialble (null event) to avoid impact on the "agent event"
            if (ignorePresence)
            {
                _presenceEvent = new NullManualResetEventAsync();
            }
            else
            {
                _presenceEvent = new ManualResetEventAsync(initialPresence, name);
            }
        }

        /// <summary>Updates behavior with the notion of ignoring presence
        /// </summary>
        /// <param name="ignorePresence">Describes whether it should ignore presence</param>
        public void UpdateIgnorePresence(bool ignorePresence)
        {
            // No-op when the setting is unchanged, so the current presence event and anyone
            // waiting on it are kept.
            if (ignorePresence.Equals(_ignorePresence))
            {
                return;
            }

            if (ignorePresence)
            {
                // Change to null behavior with immediate availability if no longer dependent on presence
                SetPresenceAvailable(true);
                _presenceEvent = new NullManualResetEventAsync();
            }
            else
            {
                // Change to manual reset behavior with initial false since now dependent on presence
                _presenceEvent = new ManualResetEventAsync(false, _name);
            }

            _ignorePresence = ignorePresence;
        }

        /// <summary>Asynchronously waits for the agent to be available with both the allocation event
        /// and the presence event.
        /// If the availability event has been signalled, the agent presence might be still to be resolved
        /// </summary>
        public Task WaitAsync()
        {
            return WaitAsync(CancellationToken.None);
        }

        public Task WaitAsync(TimeSpan timeout)
        {
            // The token source is disposed once the wait finishes, whether it succeeded or not.
            CancellationTokenSourceWrapper cts = new CancellationTokenSourceWrapper(timeout);

            Task t = WaitAsync(cts.Token);

            t.ContinueWith(continuation =>
            {
                cts.Dispose();
            });

            return t;
        }

        /// <summary>
        /// Two stages: take the allocation token, then wait for presence. If the presence wait
        /// fails or is cancelled, the token is set back so the agent isn't left taken with no
        /// owner. Cancellation in either stage becomes a TimeoutException.
        /// </summary>
        public Task WaitAsync(CancellationToken cancelToken)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            // Use buildup pattern to decide if we're indefinitely free
            _agentEvent.WaitAsync(cancelToken).ContinueWith(t =>
            {
                lock (_syncRoot)
                {
                    if ((t.Exception != null) || (t.IsCanceled))
                    {
                        if (t.Exception != null)
                        {
                            tcs.TrySetException(t.Exception);
                        }
                        else
                        {
                            tcs.TrySetException(s_timeoutException);
                        }
                    }
                    else
                    {
                        // Checked under _syncRoot, the lock SetPresenceAvailable also takes, so a
                        // Reset can't slip between this check and the result.
                        if (_presenceEvent.TryZeroWait())
                        {
                            // Already present - no need to wait
                            tcs.TrySetResult(true);
                        }
                        else
                        {
                            _presenceEvent.WaitAsync(cancelToken).ContinueWith(t2 =>
                            {
                                lock (_syncRoot)
                                {
                                    if ((t2.Exception != null) || (t2.IsCanceled))
                                    {
                                        // Failing in one of the locks means we have to release the object (so no leaks)
                                        _agentEvent.Set();

                                        if (t2.Exception != null)
                                        {
                                            tcs.TrySetException(t2.Exception);
                                        }
                                        else
                                        {
                                            tcs.TrySetException(s_timeoutException);
                                        }
                                    }
                                    else
                                    {
                                        tcs.TrySetResult(true);
                                    }
                                }
                            });
                        }
                    }
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Used to optimize the AcdAgent calls, for immediate test if the available. This way we can skip Task creation
        /// by simply testing the agent here and then calling SetAgentAllocatedInternal from the external class
        /// </summary>
        /// <returns>True if the agent wait state is zero-wait; otherwise False</returns>
        public bool TryZeroWait()
        {
            // Presence is tested first. The allocation token is tried only after presence passes,
            // so a closed presence gate never touches the token.
            return _presenceEvent.TryZeroWait() && _agentEvent.TryZeroWait();
        }

        public void SetPresenceAvailable(bool avail)
        {
            lock (_syncRoot)
            {
                if (avail)
                {
                    _presenceEvent.Set();
                }
                else
                {
                    _presenceEvent.Reset();
                }
            }
        }

        public void Release()
        {
            // Returns the token taken by WaitAsync or TryZeroWait.
            _agentEvent.Set();
        }

        // Task that completes when any of the agents complete (i.e. available states)
        // Returns the first task
        public static Task<AcdAgentAlloc> WaitOneAsync(IEnumerable<AcdAgentAlloc> agentsAlloc, CancellationToken token)
        {
            // Fast path: the first alloc already ready is taken and returned, and no waits are
            // started.
            TaskCompletionSource<AcdAgentAlloc> tcs = new TaskCompletionSource<AcdAgentAlloc>();
            // Simple zero-wait algorithm for a completed agent - no need to WaitAsync for all agents
            foreach (AcdAgentAlloc agentAlloc in agentsAlloc)
            {
                if (agentAlloc.TryZeroWait())
                {
                    tcs.TrySetResult(agentAlloc);
                    // return out and task will already have result before tcs is returned
                    return tcs.Task;
                }
            }

            // Support single/all agent failure - not just if all agents fail so we wait for all agents to fail
            int completedCnt = 0;
            // The enumerable is walked again below, so it must yield the same items each time it
            // is enumerated.
            int totalCount = agentsAlloc.Count();

            if (totalCount == 0)
            {
                tcs.TrySetException(s_timeoutException);
                return tcs.Task;
            }

            AcdAgentAlloc winner = null;
            foreach (AcdAgentAlloc agent in agentsAlloc)
            {
                AcdAgentAlloc curAgentAlloc = agent;
                agent.WaitAsync(token).ContinueWith(t =>
                {
                    if ((t.Exception != null) || (t.IsCanceled))
                    {
                        // Faults only when every wait has ended badly and no winner exists. A
                        // single failure leaves the others running.
                        if ((Interlocked.Increment(ref completedCnt) == totalCount) && (winner == null))
                        {
                            if (t.Exception != null)
                            {
                                tcs.TrySetException(t.Exception);
                            }
                            else
                            {
                                tcs.TrySetException(s_timeoutException);
                            }
                        }
                    }
                    else
                    {
                        // CompareExchange picks one winner. Every other success gives its token
                        // back with Release, so those agents stay free.
                        if (Interlocked.CompareExchange(ref winner, curAgentAlloc, null) == null)
                        {
                            tcs.TrySetResult(winner);
                        }
                        else
                        {
                            curAgentAlloc.Release();
                        }
                    }
                });
            }

            return tcs.Task;
        }

        /// <summary>WaitOneAsync as a task, gets resolved if the queue enumerable agent collection has at least one agent ready
        /// or the timeout has expired.
        /// </summary>
        public static Task<AcdAgentAlloc> WaitOneAsync(IEnumerable<AcdAgentAlloc> agentsAlloc, TimeSpan timeout)
        {
            // Once a result is in and more than one alloc was given, the remaining waits are
            // cancelled.
            TaskCompletionSource<AcdAgentAlloc> tcs = new TaskCompletionSource<AcdAgentAlloc>();

            CancellationTokenSourceWrapper cts = new CancellationTokenSourceWrapper(timeout);

            int completedCnt = 0;
            int totalCount = agentsAlloc.Count();
            WaitOneAsync(agentsAlloc, cts.Token).ContinueWith(t =>
            {
                if (t.Exception != null || t.IsCanceled)
                {
                    if (t.Exception != null)
                    {
                        tcs.TrySetException(t.Exception);
                    }
                    else
                    {
                        tcs.TrySetException(s_timeoutException);
                    }
                }
                else
                {
                    tcs.TrySetResult(t.Result);
                }

                if (totalCount > 1)
                {
                    cts.Cancel();
                }

                if (Interlocked.Increment(ref completedCnt) == totalCount)
                {
                    cts.Dispose();
                }
            });

            return tcs.Task;
        }
    }
}
