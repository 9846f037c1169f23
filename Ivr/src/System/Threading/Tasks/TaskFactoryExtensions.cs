/*
 * Runs tasks one after another by pulling them lazily from an enumerable. Each continuation moves
 * the enumerator on, so a lazy iterator produces its next task only after the previous one
 * finishes. The returned task completes after the last one, or faults on the first faulted task or
 * enumerator exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace System.Threading.Tasks
{
    static public class TaskFactoryExtensions
    {
        public static Task Iterate(this TaskFactory factory, IEnumerable<Task> tasks)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (tasks == null)
            {
                throw new ArgumentNullException("tasks");
            }

            IEnumerator<Task> enumerator = tasks.GetEnumerator();
            if (enumerator == null)
            {
                throw new InvalidOperationException("Invalid enumerable - GetEnumerator returned null");
            }
            var tcs = new TaskCompletionSource<bool>();
            // Disposes the enumerator however the returned task ends.
            tcs.Task.ContinueWith(_ => {
                enumerator.Dispose();
            }, TaskContinuationOptions.ExecuteSynchronously);

            Action<Task> recursiveBody = null;
            // previousTask is null on the first call. A canceled task is not IsFaulted, so
            // iteration carries on past it.
            recursiveBody = previousTask =>
            {
                if (previousTask != null && previousTask.IsFaulted)
                {
                    tcs.TrySetException(previousTask.Exception);
                }
                else
                {
                    try
                    {
                        if (enumerator.MoveNext())
                        {
                            // The enumerable must start each task it yields; this continuation
                            // only fires once that task completes.
                            enumerator.Current.ContinueWith(recursiveBody);
                        }
                        else
                        {
                            tcs.TrySetResult(true);
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetException(e);
                    }
                }
            };

            // Only the first step is scheduled on factory; later steps run as continuations.
            factory.StartNew(() => recursiveBody(null));

            return tcs.Task;
        }
    }
}
