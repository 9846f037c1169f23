/*
 * Provides an awaitable manual-reset event: once Set, every current and later wait completes until
 * Reset. Waiters whose token cannot be cancelled share one TaskCompletionSource, which Set
 * completes. Reset installs a fresh source only if the old one was completed, so tasks already
 * handed out stay completed. Waiters with a cancellable token get a source of their own, chained
 * to the shared one and faulted by the token, so cancelling one waiter never affects the others.
 * Timed waits wrap the token path, and the static WaitOneAsync overloads implement wait-any.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    internal class ManualResetEventAsync : IManualResetEventAsync
    {
        static Task s_completedTask, s_timeoutTask, s_canceledTask;
        static TimeoutException s_timeoutException;
        static OperationCanceledException s_cancelledException;

        /// <summary>
        /// Source shared by all waiters in the current unsignaled period; only Reset replaces it.
        /// </summary>
        TaskCompletionSource<bool> _tcs;
        object _syncRoot;
        bool _isSignaled;
        string _name;
        public string Name
        {
            get { return _name; }
        }

        static ManualResetEventAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.SetResult(true);
            s_completedTask = tcs.Task;

            s_timeoutException = new TimeoutException("ManualResetEventAsync timeout");
            var timeoutTcs = new TaskCompletionSource<bool>();
            timeoutTcs.SetException(s_timeoutException);
            s_timeoutTask = timeoutTcs.Task;

            var canceledTcs = new TaskCompletionSource<bool>();
            canceledTcs.SetCanceled();
            s_canceledTask = canceledTcs.Task;

            s_cancelledException = new OperationCanceledException("ManualResetEventAsync was canceled");
        }

        public ManualResetEventAsync(bool initialState)
            : this(initialState, "NoName")
        {
        }

        public ManualResetEventAsync(bool initialState, string name)
        {
            _isSignaled = initialState;
            _syncRoot = new object();
            _tcs = new TaskCompletionSource<bool>();
            _name = name;
        }

        public Task WaitAsync()
        {
            return WaitAsync(CancellationToken.None);
        }

        /// <summary>
        /// An already-cancelled token returns the shared faulted timeout task. A token cancelled
        /// later faults the waiter with the OperationCanceledException instance instead, so callers
        /// can see either exception type.
        /// </summary>
        public Task WaitAsync(CancellationToken cancelToken)
        {
            lock (_syncRoot)
            {
                // Fast path
                if (_isSignaled)
                    return s_completedTask;

                if (!cancelToken.IsCancellationRequested)
                {
                    // Waiters share the current source; the local copy is the one whose completion
                    // releases this waiter.
                    var tcs = _tcs;

                    // In case the cancelToken is signaled, set the task to complete but with exception
                    // This is supposed to bother only the timed-out completion sources
                    // Each cancelable waiter gets its own source, so the shared one is left untouched
                    if (cancelToken.CanBeCanceled)
                    {
                        var waiterTcs = new TaskCompletionSource<bool>();
                        var registration = cancelToken.Register(() =>
                        {
                            waiterTcs.TrySetException(s_cancelledException);
                        }
                        );
                        // When Set completes the shared source, the token registration is released
                        // and the waiter completes. If the token fired first, the TrySetResult is
                        // ignored and the waiter stays faulted.
                        tcs.Task.ContinueWith(t =>
                        {
                            registration.Dispose();
                            waiterTcs.TrySetResult(true);
                        });
                        return waiterTcs.Task;
                    }

                    return tcs.Task;
                }
                else // Otherwise means cancel token already signaled - timeout has occured
                    return s_timeoutTask;
            }
        }

        /// <summary>
        /// Converts to whole milliseconds and accepts -1 (Timeout.Infinite) up to Int32.MaxValue.
        /// For example, 1.9 ms truncates to 1, and -1 ms becomes a wait with no timer.
        /// </summary>
        public Task WaitAsync(TimeSpan timeOut)
        {
            long totalMs = (long)timeOut.TotalMilliseconds;
            if (totalMs < Timeout.Infinite || totalMs > Int32.MaxValue)
                throw new ArgumentOutOfRangeException("timeOut");

            return WaitAsync((int)totalMs);
        }

        /// <summary>
        /// A value of 0 polls and returns the faulted timeout task when the event is not signaled.
        /// Other values run a timer token that is disposed when the wait ends. Negative values
        /// other than -1 reach the CancellationTokenSource constructor, which throws.
        /// </summary>
        public Task WaitAsync(int millisecondsDelay)
        {
            lock (_syncRoot)
            {
                // Fast path
                if (_isSignaled)
                    return s_completedTask;

                if (millisecondsDelay == 0)
                    return s_timeoutTask;

                else if (millisecondsDelay != Timeout.Infinite)
                {
                    var cts = new CancellationTokenSourceWrapper(millisecondsDelay);
                    var task = WaitAsync(cts.Token);
                    task.ContinueWith(t => cts.Dispose());
                    return task;
                }
                else
                    return WaitAsync();
            }
        }

        public bool TryZeroWait()
        {
            return _isSignaled;
        }

        /// <summary>
        /// Only the first Set after a Reset completes the shared source, which releases every
        /// waiter holding its task at once.
        /// </summary>
        public void Set()
        {
            lock (_syncRoot)
            {
                if (!_isSignaled)
                {
                    _isSignaled = true;
                    _tcs.TrySetResult(true);
                }
            }
        }

        /// <summary>
        /// With initialState true, _isSignaled starts set but _tcs was never completed. Reset then
        /// keeps the same source, and later waiters still wait on it.
        /// </summary>
        public void Reset()
        {
            lock (_syncRoot)
            {
                // Reset' to already not-signalled state is a NOP
                if (_isSignaled)
                {
                    _isSignaled = false;
                    if (_tcs.Task.IsCompleted)
                        _tcs = new TaskCompletionSource<bool>();
                }
            }
        }

        public static Task<ManualResetEventAsync> WaitOneAsync(IEnumerable<ManualResetEventAsync> mreas)
        {
            return WaitOneAsync(mreas, CancellationToken.None);
        }

        /// <summary>
        /// A negative timeout faults the returned task with ArgumentException instead of throwing.
        /// Otherwise it copies the token overload's outcome. With more than one event, it then
        /// cancels the timer token, which faults the per-waiter sources still pending on the other
        /// events.
        /// </summary>
        public static Task<ManualResetEventAsync> WaitOneAsync(IEnumerable<ManualResetEventAsync> mreas, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<ManualResetEventAsync>();

            if (timeout < TimeSpan.Zero)
            {
                tcs.TrySetException(new ArgumentException("timeout < 0"));
                return tcs.Task;
            }

            var cts = new CancellationTokenSourceWrapper(timeout);

            int completedCnt = 0;
                WaitOneAsync(mreas, cts.Token)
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

                       if (mreas.Count() > 1)
                           cts.Cancel();

                       if (Interlocked.Increment(ref completedCnt) == mreas.Count())
                           cts.Dispose();
                   });

            return tcs.Task;
        }

        public static Task<ManualResetEventAsync> WaitOneAsync(IEnumerable<ManualResetEventAsync> mreas, CancellationToken token)
        {
            // Polling does not consume anything on a manual event, so returning early loses no
            // signal. After the first success, later successes are simply dropped because there is
            // nothing to give back.
            var tcs = new TaskCompletionSource<ManualResetEventAsync>();

            foreach (var mrea in mreas)
            {
                if (mrea.TryZeroWait())
                {
                    tcs.TrySetResult(mrea);
                    return tcs.Task;
                }
            }

            // About success/fail synchronization - also see comment in AutoResetEventAsync
            int successCnt = 0, failCnt = 0;

            foreach (var mrea in mreas)
            {
                var curMrea = mrea;
                mrea.WaitAsync(token)
                   .ContinueWith(t =>
                   {
                       if (t.Exception != null || t.IsCanceled)
                       {
                           if (Interlocked.Increment(ref failCnt) == mreas.Count())
                           {
                               if (t.Exception != null)
                                   tcs.TrySetException(t.Exception);
                               else // External partial timeout doesn't count
                                   tcs.TrySetException(s_timeoutException);
                           }
                       }
                       else if (Interlocked.Increment(ref successCnt) == 1)
                            tcs.TrySetResult(curMrea);
                   });
            }

            return tcs.Task;
        }
    }
}
