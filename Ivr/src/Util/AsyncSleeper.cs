/*
 * Returns a task that completes once after duration, using a one-shot Timer that disposes itself
 * in its callback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    static class AsyncSleeper
    {
        public static Task SleepAsync(TimeSpan duration)
        {
            var tcs = new TaskCompletionSource<bool>();
            Timer timer = null;
            timer = new Timer(state => {
                timer.Dispose();
                tcs.TrySetResult(true);
            }, null, Timeout.InfiniteTimeSpan, TimeSpan.FromMilliseconds(-1));
            // The timer is created dormant and only armed here, so timer is already assigned when
            // the callback runs.
            timer.Change(duration, TimeSpan.FromMilliseconds(-1));
            return tcs.Task;
        }
    }
}
