// Part of the UCMA stand-in: runs the Begin/End operations of the platform, endpoints and calls as tasks,
// so that they complete on the thread pool as the real asynchronous operations do.
using System;
using System.Threading.Tasks;

namespace Microsoft.Rtc.Signaling
{
    internal static class AsyncOperation
    {
        public static IAsyncResult Begin(Action work, AsyncCallback userCallback, object state)
        {
            return Begin<object>(() => { work(); return null; }, userCallback, state);
        }

        public static IAsyncResult Begin<T>(Func<T> work, AsyncCallback userCallback, object state)
        {
            return FromTask(Task.Run(work), userCallback, state);
        }

        /// <summary>Completes the returned IAsyncResult (carrying <paramref name="state"/>) when the task ends.</summary>
        public static IAsyncResult FromTask<T>(Task<T> task, AsyncCallback userCallback, object state)
        {
            var tcs = new TaskCompletionSource<T>(state);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted) tcs.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled) tcs.TrySetCanceled();
                else tcs.TrySetResult(t.Result);
                userCallback?.Invoke(tcs.Task);
            }, TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        public static T End<T>(IAsyncResult result)
        {
            return ((Task<T>)result).GetAwaiter().GetResult();
        }

        public static void End(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }
    }
}
