// Part of the UCMA stand-in (Microsoft.Rtc.Signaling): the timer wheel and its timer
// items. An item started on a wheel raises Expired once its span has passed, unless stopped or reset.
using System;
using System.Threading;

namespace Microsoft.Rtc.Signaling
{
    public class TimerWheel
    {
        /// <summary>
        /// The wheel does nothing in this stub: each TimerItem runs its own System.Threading.Timer.
        /// In UCMA the wheel itself drives the expiry of the items started on it.
        /// </summary>
        public TimerWheel()
        {
        }
    }

    public class TimerItem
    {
        private readonly object _sync = new object();
        private Timer _timer;
        private DateTime _due;
        private int _generation;

        public TimerItem(TimerWheel timerWheel, TimeSpan span)
        {
            if (span < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(span));
            TimerWheel = timerWheel ?? throw new ArgumentNullException(nameof(timerWheel));
            Span = span;
        }

        public TimerWheel TimerWheel { get; }
        public TimeSpan Span { get; private set; }

        public event EventHandler Expired;

        public bool IsStarted
        {
            get { lock (_sync) return _timer != null; }
        }

        public TimeSpan RemainingTime
        {
            get
            {
                lock (_sync)
                {
                    if (_timer == null) return TimeSpan.Zero;
                    var left = _due - DateTime.UtcNow;
                    return left > TimeSpan.Zero ? left : TimeSpan.Zero;
                }
            }
        }

        public void Start()
        {
            lock (_sync)
            {
                if (_timer != null) return;
                Arm();
            }
        }

        public void Reset()
        {
            Reset(Span);
        }

        /// <summary>Restarts the item with a new span.</summary>
        public void Reset(TimeSpan span)
        {
            lock (_sync)
            {
                Disarm();
                Span = span;
                Arm();
            }
        }

        public void Stop()
        {
            lock (_sync) Disarm();
        }

        private void Arm()
        {
            int generation = ++_generation;
            _due = DateTime.UtcNow + Span;
            _timer = new Timer(_ => Fire(generation), null, Span, Timeout.InfiniteTimeSpan);
        }

        private void Disarm()
        {
            _generation++;
            _timer?.Dispose();
            _timer = null;
        }

        private void Fire(int generation)
        {
            lock (_sync)
            {
                if (generation != _generation) return;
                Disarm();
            }
            Expired?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Rtc.Signaling
{
    /// <summary>A state change from one value to another.</summary>
    public class StateChangedEventArgs<TState> : EventArgs
    {
        public StateChangedEventArgs(TState previousState, TState state)
        {
            PreviousState = previousState;
            State = state;
        }

        public TState PreviousState { get; }
        public TState State { get; }
    }
}
