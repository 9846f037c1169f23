/*
 * Declares an awaitable manual-reset event: Set and Reset, a boolean check that returns without
 * awaiting, and WaitAsync overloads taking a cancellation token, a number of milliseconds or a
 * TimeSpan.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ivr.Util
{
    interface IManualResetEventAsync
    {
        void Set();
        void Reset();
        bool TryZeroWait();
        Task WaitAsync();
        Task WaitAsync(CancellationToken cancelToken);
        Task WaitAsync(int millisecondsDelay);
        Task WaitAsync(TimeSpan timeOut);
    }
}
