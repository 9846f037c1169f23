/*
 * Provides an awaitable auto-reset event: each Set releases one pending waiter, oldest first, or,
 * when nobody waits, latches a signal that the next wait consumes. One lock guards both the
 * signaled flag and the list of pending completion sources. Each waiter gets its own
 * TaskCompletionSource, so a Set completes only the first one in line. Cancellation and timeouts
 * remove a waiter from the list and fault its task with a shared TimeoutException. The static
 * WaitOneAsync overloads build a wait-any over several events from TryZeroWait and WaitAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    internal class AutoResetEventAsync
    {
        /// <summary>
        /// Pre-completed tasks shared by every instance, so the fast paths return without
        /// allocating a new source.
        /// </summary>
        static Task s_completedTask, s_timeoutTask, s_canceledTask;
        /// <summary>
        /// One exception instance reused for every timeout and every token cancellation, including
        /// the faults set by the cancellation callback in WaitAsync.
        /// </summary>
        static TimeoutException s_timeoutException;
        static OperationCanceledException s_cancelledException;

        object _syncRoot;
        /// <summary>
        /// Pending waiters in arrival order; index 0 is the oldest and is the one Set releases.
        /// </summary>
        readonly List<TaskCompletionSource<bool>> _waitList;
        /// <summary>
        /// Latched signal. It only becomes true when Set finds no waiter, and the next successful
        /// wait clears it.
        /// </summary>
        bool _isSignaled;
        string _name;
        public string Name
        {
            get { return _name; }
        }

        static AutoResetEventAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(true);
            s_completedTask = tcs.Task;

            s_timeoutException = new TimeoutException("AutoResetEventAsync timeout");
            var timeoutTcs = new TaskCompletionSource<bool>();
            timeoutTcs.SetException(s_timeoutException);
            s_timeoutTask = timeoutTcs.Task;

            var canceledTcs = new TaskCompletionSource<bool>();
            canceledTcs.SetCanceled();
            s_canceledTask = canceledTcs.Task;

            s_cancelledException = new OperationCanceledException("AutoResetEventAsync was canceled");
        }

        public AutoResetEventAsync(bool initialState)
            : this(initialState, "NoName")
        {
        }

        public AutoResetEventAsync(bool initialState, string name)
        {
            _isSignaled = initialState;
            _syncRoot = new object();
            _waitList = new List<TaskCompletionSource<bool>>();
            _name = name;
        }

        /// <summary>
        /// Hands the signal straight to the oldest waiter without touching _isSignaled, so a signal
        /// is either delivered or latched, never both. Several Sets with no waiter collapse into a
        /// single latched signal.
        /// </summary>
        public void Set()
        {
            lock (_syncRoot)
            {
                if (_waitList.Count > 0)
                {
                    TaskCompletionSource<bool> tcs = _waitList[0];
                    _waitList.RemoveAt(0);
                    tcs.TrySetResult(true);
                }
                else
                {
                    _isSignaled = true;
                }
            }
        }

        public Task WaitAsync()
        {
            return WaitAsync(CancellationToken.None);
        }

        /// <summary>
        /// Consumes a latched signal at once. Otherwise it queues a fresh source. An
        /// already-cancelled token gets the shared faulted timeout task rather than a cancelled
        /// one, so callers see a TimeoutException in both cases.
        /// </summary>
        public Task WaitAsync(CancellationToken cancelToken)
        {
            lock (_syncRoot)
            {
                // Fast path
                if (_isSignaled)
                {
                    _isSignaled = false;
                    return s_completedTask;
                }

                if (!cancelToken.IsCancellationRequested)
                {
                    var tcs = new TaskCompletionSource<bool>();
                    _waitList.Add(tcs);

                    // In case the cancelToken is signaled, set the task to complete but with exception
                    // This is supposed to bother only the timed-out completion sources
                    // However, if an non-signaled completion source gets cancelled due to timeout and tries to re-try wait - this will fail to notify 
                    if (cancelToken.CanBeCanceled)
                    {
                        // The callback takes the same lock as Set, so a waiter is either released
                        // by Set or removed and faulted, not both. If the token is cancelled
                        // meanwhile, Register runs the callback synchronously on this thread,
                        // which already holds the lock (Monitor is re-entrant).
                        cancelToken.Register(() =>
                        {
                            lock (_syncRoot)
                            {
                                _waitList.Remove(tcs);
                                tcs.TrySetException(s_timeoutException);
                            }
                        }
                        );
                    }

                    return tcs.Task;
                }

                // Otherwise means cancel token already signaled
                return s_timeoutTask;
            }
        }

        /// <summary>
        /// A zero timeout is a poll: it returns the faulted timeout task without queuing. Any other
        /// value drives the token overload with a timer-based token source, which is disposed once
        /// the wait ends either way. Per CancellationTokenSource, -1 ms means no timer, and other
        /// negative values throw.
        /// </summary>
        public Task WaitAsync(TimeSpan timeOut)
        {
            lock (_syncRoot)
            {
                // Fast path
                if (_isSignaled)
                {
                    _isSignaled = false;
                    return s_completedTask;
                }

                if (timeOut == TimeSpan.Zero)
                    return s_timeoutTask;

                var cts = new CancellationTokenSourceWrapper(timeOut);
                var task = WaitAsync(cts.Token);

                task.ContinueWith(t => cts.Dispose());

                return task;
            }
        }

        /// <summary>
        /// Non-blocking wait: it consumes the latched signal if there is one and never touches
        /// queued waiters.
        /// </summary>
        public bool TryZeroWait()
        {
            lock (_syncRoot)
            {
                if (_isSignaled)
                {
                    _isSignaled = false;
                    return true;
                }
                else
                    return false;
            }
        }

        // Similar to WaitHandle.WaitAny
        public static Task<AutoResetEventAsync> WaitOneAsync(IEnumerable<AutoResetEventAsync> areas, CancellationToken token)
        {
            // First polls the events in order and returns the first latched one, consuming only
            // that event's signal. Otherwise it waits on all of them. The sequence is enumerated
            // several times, including Count() in each continuation, so it must stay the same
            // throughout. With an empty sequence the returned task never completes.
            var tcs = new TaskCompletionSource<AutoResetEventAsync>();

            foreach (var are in areas)
            {
                if (are.TryZeroWait())
                {
                    tcs.TrySetResult(are);
                    return tcs.Task;
                }
            }

            // About success/fail synchronization
            // If N tasks are waited for concurrently and failed because of specific
            // reason and not external (i.e. timeout not triggered), the whole multiple-waiting
            // for completion fails
            int successCnt = 0, failCnt = 0;

            foreach (var are in areas)
            {
                var curArea = are;
                are.WaitAsync(token)
                   .ContinueWith(t =>
                   {
                       // The result faults only when every wait has failed. It then carries that
                       // last wait's AggregateException, nested one level deeper. Example: three
                       // events and a cancelled token give three faulted waits, and the third
                       // continuation sees failCnt 3 and faults the result.
                       if (t.Exception != null || t.IsCanceled)
                       {
                           if (Interlocked.Increment(ref failCnt) == areas.Count())
                           {
                               if (t.Exception != null)
                                   tcs.TrySetException(t.Exception);
                               else // External partial timeout doesn't count
                                   tcs.TrySetException(s_timeoutException);
                           }
                       }
                       else
                       {
                           // The first success wins. Any later success re-Sets its own event, so
                           // the signal this wait-any consumed there is given back to other
                           // waiters.
                           if (Interlocked.Increment(ref successCnt) == 1)
                                tcs.TrySetResult(curArea);
                           else
                                curArea.Set();
                       }
                   });
            }

            return tcs.Task;
        }

        // Similar to WaitHandle.WaitAny with timeout
        public static Task<AutoResetEventAsync> WaitOneAsync(IEnumerable<AutoResetEventAsync> areas, TimeSpan timeout)
        {
            // Runs the token overload under a timer token and copies its outcome into a separate
            // source. With more than one event, the token is then cancelled, which faults the
            // waits still queued on the losing events so they leave their wait lists. Their
            // failures land on an already completed source and are ignored.
            var cts = new CancellationTokenSourceWrapper(timeout);
            var tcs = new TaskCompletionSource<AutoResetEventAsync>();

            int completedCnt = 0;

            WaitOneAsync(areas, cts.Token)
               .ContinueWith(t =>
               {
                   if (t.Exception != null || t.IsCanceled)
                   {
                       if (t.Exception != null)
                           tcs.TrySetException(t.Exception);
                       else
                           tcs.TrySetException(s_timeoutException);
                   }
                   else
                       tcs.TrySetResult(t.Result);

                   if (areas.Count() > 1)
                       cts.Cancel();

                   if (Interlocked.Increment(ref completedCnt) == areas.Count())
                       cts.Dispose();
               });

            return tcs.Task;
        }

        public static Task<AutoResetEventAsync> WaitOneAsync(IEnumerable<AutoResetEventAsync> areas)
        {
            return WaitOneAsync(areas, CancellationToken.None);
        }
    }
}
