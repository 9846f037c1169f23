/*
 * Subclasses CancellationTokenSource without adding behaviour: it exposes the no-delay constructor
 * and the TimeSpan and millisecond delays after which the token cancels itself.
 */
using System;
using System.Threading;

namespace Ivr.Util
{
    internal class CancellationTokenSourceWrapper : CancellationTokenSource
    {
        public CancellationTokenSourceWrapper()
            : base()
        {
        }

        public CancellationTokenSourceWrapper(TimeSpan timeout)
            : base(timeout)
        {
        }

        public CancellationTokenSourceWrapper(int millisecondsDelay)
            : base(millisecondsDelay)
        {
        }
    }
}
