/*
 * Provides a no-op IManualResetEventAsync that behaves as always signaled. Set and Reset do
 * nothing, TryZeroWait always returns true, and every WaitAsync overload returns one shared
 * completed task, whatever the token or timeout.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    internal class NullManualResetEventAsync : IManualResetEventAsync
    {
        static Task s_completedTask;

        static NullManualResetEventAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            tcs.TrySetResult(true);
            s_completedTask = tcs.Task;
        }

        #region IManualResetEvent members

        public void Set()
        {
        }

        public void Reset()
        {
        }

        public bool TryZeroWait()
        {
            return true;
        }

        public Task WaitAsync()
        {
            return s_completedTask;
        }

        public Task WaitAsync(CancellationToken cancelToken)
        {
            return s_completedTask;
        }

        public Task WaitAsync(int millisecondsDelay)
        {
            return s_completedTask;
        }

        public Task WaitAsync(TimeSpan timeOut)
        {
            return s_completedTask;
        }
        #endregion
}
}
