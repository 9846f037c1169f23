/*
 * Provides extension methods that give a task a deadline. The result is a proxy task that mirrors
 * the original's outcome, or faults with TimeoutException if a one-shot timer fires first. Both
 * overloads follow the same steps, and MarshalTaskResults copies the finished task's status into
 * the proxy. A task that is already complete, or an infinite timeout, returns the original task
 * unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    internal static class TaskTimeoutExtensions
    {
        public static Task<TResult> TimeoutAfter<TResult>(this Task<TResult> task, int millisecondsTimeout)
        {
            // If the task has complete. short circuit the delay
            if (task.IsCompleted || millisecondsTimeout == Timeout.Infinite)
                return task;

            // Nothing would've handled a "delay" of 0 ms, so handle that here.
            var tcs = new TaskCompletionSource<TResult>();
            if (millisecondsTimeout == 0)
            {
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }

            // Period Infinite makes the timer fire once. The timer and the continuation both use
            // Try methods, so whichever reaches the proxy first wins. Only the continuation
            // disposes the timer, so after a timeout it lives until the original task finishes.
            var timer = new Timer(state => ((TaskCompletionSource<TResult>)state).TrySetException(new TimeoutException(string.Format("Task timeout after configured {0} ms", millisecondsTimeout))), tcs, millisecondsTimeout, Timeout.Infinite);
            // The timer and the proxy travel in the state tuple, and the continuation runs
            // synchronously on the default scheduler.
            task.ContinueWith((antecedent, state) =>
            {
                var t = (Tuple<Timer, TaskCompletionSource<TResult>>)state;
                t.Item1.Dispose();
                MarshalTaskResults(antecedent, t.Item2);
            }, Tuple.Create(timer, tcs), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return tcs.Task;
        }

        public static Task TimeoutAfter(this Task task, int millisecondsTimeout)
        {
            // If the task has complete. short circuit the delay
            if (task.IsCompleted || millisecondsTimeout == Timeout.Infinite)
                return task;

            // Nothing would've handled a "delay" of 0 ms, so handle that here.
            var tcs = new TaskCompletionSource<bool>();
            if (millisecondsTimeout == 0)
            {
                tcs.SetException(new TimeoutException());
                return tcs.Task;
            }

            // Same timer race as the generic overload, with a bool proxy standing in for the
            // missing result type.
            var timer = new Timer(state => ((TaskCompletionSource<bool>)state).TrySetException(new TimeoutException(string.Format("Task timeout after configured {0} ms", millisecondsTimeout))), tcs, millisecondsTimeout, Timeout.Infinite);
            task.ContinueWith((antecedent, state) =>
            {
                var t = (Tuple<Timer, TaskCompletionSource<bool>>)state;
                t.Item1.Dispose();
                MarshalTaskResults(antecedent, t.Item2);
            }, Tuple.Create(timer, tcs), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return tcs.Task;
        }

        /// <summary>
        /// Faulted copies the inner exceptions so the proxy's fault is not nested. A non-generic
        /// source completes the proxy with default(TResult), which is how the bool proxy finishes.
        /// Calling it on an unfinished task throws.
        /// </summary>
        internal static void MarshalTaskResults<TResult>(Task source, TaskCompletionSource<TResult> proxy)
        {
            switch (source.Status)
            {
                case TaskStatus.Faulted:
                    proxy.TrySetException(source.Exception.InnerExceptions);
                    break;
                case TaskStatus.Canceled:
                    proxy.TrySetCanceled();
                    break;
                case TaskStatus.RanToCompletion:
                    var castedSource = source as Task<TResult>;
                    proxy.TrySetResult(castedSource == null ? default(TResult) : castedSource.Result);
                    break;
                 default:
                    throw new InvalidOperationException("The task was not completed.");
            }
        }
    }
}
