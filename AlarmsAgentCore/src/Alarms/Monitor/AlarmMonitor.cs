/*
 * Init starts a timer that ticks at once and then each interval, and each tick runs the subclass's
 * Check through RunCheck; Dispose drops the timer, and a lock keeps Init and Dispose from racing.
 */
using NLog;
using System;
using System.Threading;

namespace AlarmsAgent.Core.Alarms.Monitor
{
    /// <summary>
    /// A monitor that runs its check at once on Init and then at a fixed interval until Dispose.
    /// IsOn tells whether it runs.
    /// </summary>
    public abstract class AlarmMonitor : IAlarm
    {
        /// <summary>
        /// Named after AlarmMonitor and shared by all subclasses, which is why the messages add
        /// GetType().Name.
        /// </summary>
        protected static readonly Logger log = LogManager.GetCurrentClassLogger();
        private readonly TimeSpan _interval;
        private readonly object _sync = new object();
        private Timer _timer;

        protected AlarmMonitor(TimeSpan interval)
        {
            _interval = interval;
        }

        public bool IsOn()
        {
            return _timer != null;
        }

        public void Init()
        {
            lock (_sync)
            {
                if (_timer == null)
                {
                    log.Info("Starting alarm monitor '{0}'", GetType().Name);
                    // A second Init while running does nothing; with an infinite interval, as in
                    // GeneralAlarmManager, Check runs only once.
                    _timer = new Timer(_ => RunCheck(), null, TimeSpan.Zero, _interval);
                }
            }
        }

        public abstract void SetOnOff(bool isOn);

        protected abstract void Check();

        public void Dispose()
        {
            lock (_sync)
            {
                if (_timer != null)
                {
                    log.Info("Stopping alarm monitor '{0}'", GetType().Name);
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void RunCheck()
        {
            try
            {
                Check();
            }
            catch (Exception ex)
            {
                // Keeps an exception from Check from going unhandled on the timer's pool thread,
                // which would end the process.
                log.Error(ex, "error in alarm monitor '{0}'", GetType().Name);
            }
        }
    }
}
