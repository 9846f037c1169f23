/*
 * Base for named periodic jobs that run on a System.Timers.Timer with AutoReset off, so each tick
 * fires once and must be restarted after handling. Init creates the worker thread and Start
 * launches it. That thread only builds and starts the timer, with Interval seconds converted to
 * milliseconds, and then exits. On each elapse a keep-alive check runs first, then the subclass's
 * HandleTimerElapsed, then AfterHandleTimerElapsed restarts the timer. Each stage has its own
 * catch, so a failure in one still lets the next run. A non-positive Interval disables Start, Stop
 * and Dispose.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using NLog;

namespace F2MHelper
{
    public abstract class SimpleTimer : ABase
    {
        /// <summary>
        /// Measured in minutes and compared with the minutes elapsed since _last_keep_alive.
        /// </summary>
        protected int KEEP_ALIVE_TIMEOUT = 10;


        /// <summary>
        /// Holds DateTime.MinValue until Start or the first tick sets it.
        /// </summary>
        protected DateTime _last_keep_alive;

        #region Properties

        [DefaultValue(0)]
        public long Interval { get; set; }

        [DefaultValue(null)]
        public Thread ThreadBase { get; protected set; }

        [DefaultValue(null)]
        public System.Timers.Timer ThreadTimer { get; protected set; }

        [DefaultValue("Base")]
        public string Name { get; protected set; }

        public string Root { get; protected set; }

        #endregion Properties

        protected override void Init()
        {
            base.Init();
            // Only creates the thread; nothing runs until Start calls ThreadBase.Start.
            InitTread();
        }

        protected void InitTread()
        {
            try
            {
                logger.Trace("Start to initialize new thread timer: '{0}.'", Name);
                ThreadBase = new Thread(StartedListener);
            }
            catch (Exception e)
            {
                logger.Error("Failed to init thread. Error: '{0}'.", e.Message);
            }
        }

        protected virtual void Init(int intervalInSeconds)
        {
            Init();
            // Uses the runtime type name as the timer name, so a subclass named MailTimer gets the
            // Name "MailTimer".
            SetProperties(GetType().Name, intervalInSeconds);
        }

        protected virtual void Init(string name, int intervalInSeconds)
        {
            Init();
            SetProperties(name, intervalInSeconds);
        }

        protected void SetProperties(string name, int timeout)
        {
            try
            {
                SetProperties(name, (long)timeout);
            }
            catch (Exception e)
            {
                logger.Error("Failed to set tmer properties, name: '{0}', timeout: '{1}'. Set default 60 seconds. Error: '{2}'.", name, timeout, e.Message);
                SetProperties(name, 60);
            }
        }
        protected void SetProperties(string name, long timeout)
        {
            // Does not touch an existing ThreadTimer, so the new value takes effect only when
            // StartedListener, ResetInterval or SetInterval next sets the timer's Interval.
            Interval = timeout;
            Name = name;
            logger.Trace("Timer name = {0}, interval = {1} seconds.", name, timeout);
        }

        // START - The interface protected API member for start timer event operations.

        #region Listener

        protected void StartedListener()
        {
            // A zero or negative Interval leaves ThreadTimer null, so later members that use it
            // fail inside their own catches.
            if (Interval > 0)
            {
                try
                {
                    logger.Trace("Starts '{0}' timer listener.", Name);
                    ThreadTimer = new System.Timers.Timer();
                    // With AutoReset off, each start gives exactly one tick, and the restart must
                    // come from AfterHandleTimerElapsed or a subclass.
                    ThreadTimer.AutoReset = false;
                    ThreadTimer.Interval = GetInterval();
                    ThreadTimer.Elapsed += timerBase_Elapsed;
                    ThreadTimer.Start();
                }
                catch (Exception e)
                {
                    logger.Error("Failed to start '{0}' timer. Error: '{1}'.", Name, e.Message);
                }
            }

        }

        protected void timerBase_Elapsed(object o, ElapsedEventArgs args)
        {
            logger.Trace("Timer: {0} elapsed.", Name);
            try
            {
                // If a tick arrives while the field is still unset, the keep-alive window starts
                // at this tick.
                if (_last_keep_alive.Equals(DateTime.MinValue))
                {
                    _last_keep_alive = DateTime.Now;
                }

                // For example, a tick 12 minutes after the last keep-alive gives 12, which is
                // above the limit of 10. The tick is logged and the window restarts now. At 8
                // minutes nothing is logged.
                var timeout = (DateTime.Now - _last_keep_alive).TotalMinutes;
                if (timeout > KEEP_ALIVE_TIMEOUT)
                {

                    if (Name.Equals("MailTimer"))
                    {
                        // TEST ONLY
                        logger.Fatal("======= NOT FATAL ERROR TEST ONLY !!!!!. M2F service Keep alive of the '{0}' timer elapsed after '{1}' minutes.  !!!!!!  NOT FATAL ERROR TEST ONLY ", Name, timeout);
                    }
                    
                    logger.Debug("Keep alive of the '{0}' timer listener succeeded after '{1}' minutes.", Name, timeout);

                    _last_keep_alive = DateTime.Now;
                }
            }
            catch (Exception e)
            {
                logger.Warn("Failed to handle '{0}' timer elapsed. Stop timer before handling. Error: {1}", Name, e.Message);
            }

            // The separate try blocks stop a failing handler from skipping
            // AfterHandleTimerElapsed, so the timer is still restarted.
            try
            {
                HandleTimerElapsed();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to handle '{0}' timer elapsed. Handle timer event. Error: {1}", Name, e.Message);
            }

            try
            {
                AfterHandleTimerElapsed();
            }
            catch (Exception e)
            {
                logger.Warn("Failed to handle '{0}' timer elapsed. Start timer after handling. Error: {1}", Name, e.Message);
            }
        }

        protected abstract void HandleTimerElapsed();

        protected virtual void AfterHandleTimerElapsed()
        {
            // Restarts the timer for one more tick. If StopListener has nulled ThreadTimer in the
            // meantime, this throws and timerBase_Elapsed logs it.
            ThreadTimer.Start();
        }

        protected void StopListener()
        {
            try
            {
                if (ThreadTimer != null)
                {
                    logger.Trace("Stops '{0}' timer listener.", Name);
                    ThreadTimer.AutoReset = false;
                    // Unhooks the handler before stopping, so later elapses no longer reach
                    // timerBase_Elapsed.
                    ThreadTimer.Elapsed -= timerBase_Elapsed;
                    ThreadTimer.Stop();
                    ThreadTimer.Enabled = false;
                    ThreadTimer.Dispose();
                    // Once this is null, ThreadTimerStart, ThreadTimerStop, ResetInterval and
                    // SetInterval all fail until StartedListener runs again.
                    ThreadTimer = null;
                }
                else
                {
                    logger.Warn("ThreadTimer OF THE '{0}' is  NULL.", Name);
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to stop '{0}' timer. Error: '{1}'.", Name, e.Message);
            }
        }

        #endregion Listener

        // START - The interface virtual API member for start timer event operations.

        #region API

        protected virtual long GetInterval()
        {
            // Converts seconds to milliseconds: an Interval of 5 gives 5000.
            long result = Interval * 1000;
            logger.Trace("Calculated next timer: '{0}' interval = '{1}' milliseconds.", Name, result);
            return result;
        }

        protected virtual void ResetInterval()
        {
            logger.Trace("Starting to reset timer interval.");
            try
            {
                // Stopping and then starting applies the new period and restarts the countdown
                // from zero.
                long interval = GetInterval();
                logger.Trace("Stopping timer.");
                ThreadTimer.Stop();
                logger.Trace("Set new timer interval: '{0}'.", interval);
                ThreadTimer.Interval = interval;
                logger.Trace("Starting timer with new interval = {0} miliseconds.", interval);
                ThreadTimer.Start();
                logger.Trace("Successfully started timer with new interval = {0} miliseconds.", interval);
            }
            catch (Exception e)
            {
                logger.Error("Failed to reset timer interval. Error: '{0}'.", e.Message);
            }
        }

        public void ThreadTimerStart()
        {
            try
            {
                ThreadTimer.Start();
            }
            catch (Exception e)
            {
                logger.Error("Failed to START thread timer: {0}. Error: {1}.", Name, e.Message);
            }
        }

        public void ThreadTimerStop()
        {
            try
            {
                ThreadTimer.Stop();
            }
            catch (Exception e)
            {
                logger.Error("Failed to STOP thread timer: {0}. Error: {1}.", Name, e.Message);
            }
        }

        protected void SetInterval(long seconds)
        {
            Interval = seconds;
            // Updates both the stored seconds and the live timer's period. ThreadTimer must
            // already have been created by StartedListener.
            ThreadTimer.Interval = GetInterval();
        }

        #endregion API

        // START - The interface Public API member for start timer event operations.

        #region Public API

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Start(long timeOutSec)
        {
            // The method is synchronized on the instance, so concurrent callers cannot interleave
            // setting Interval with starting.
            Interval = timeOutSec;
            Start();
        }

        public override bool Start()
        {
            // base.Start is asked only when Interval is positive. A thread can be started only
            // once, so a second Start throws ThreadStateException here and returns false.
            if (Interval > 0 && base.Start())
            {
                try
                {
                    logger.Trace("Start '{0}' timer with timeout = '{1}' seconds.", Name, Interval);
                    // Opens the keep-alive window, so the first keep-alive log comes more than ten
                    // minutes after start.
                    _last_keep_alive = DateTime.Now;
                    ThreadBase.Start();
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("Failed to start '{0}' thread. Error: '{1}'.", Name, e.Message);
                }
            }
            return false;
        }

        public override bool Stop()
        {
            // Uses the same Interval gate as Start, so a timer with zero Interval reports false
            // and leaves everything untouched.
            if ((Interval > 0 && base.Stop()))
            {
                logger.Trace("Stop '{0}' timer with timeout = '{1}' seconds.", Name, Interval);
                StopListener();
                return true;
            }
            return false;
        }

        public override bool Dispose()
        {
            // Also gated on Interval. When base.Dispose returns false, the timer and thread are
            // left as they are.
            if (Interval > 0 && base.Dispose())
            {
                try
                {
                    logger.Info("Disposes '{0}' timer listener.", Name);
                    if (ThreadTimer != null)
                    {
                        ThreadTimer.Dispose();
                    }
                    if (ThreadBase != null)
                    {
                        ThreadBase.Abort();
                    }
                    return true;
                }
                catch (Exception e)
                {
                    logger.Error("Failed to dispose the '{0}' resources. Error: '{1}'.", Name, e.Message);
                }
            }
            return false;
        }

        #endregion Public API
    }
}
