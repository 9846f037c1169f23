/*
 * Runs a set of timers, one per Enum key in all, as a single unit, with GetTimerInstance mapping
 * each key to its SSimpleTimer. Start runs the base start and then TryStart. Only when both
 * succeed does it set UpState and call the ReadyToTest hook; any failure ends in Stop. Stop and
 * Dispose first ask the base class, then walk the same keys and handle each timer on its own, so
 * one failing timer does not keep the rest from being stopped or disposed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace F2MHelper
{
    public abstract class AManager : ABase
    {
        /// <summary>
        /// Every element is cast to Enum in the loops, so an element of another type throws and
        /// lands in the surrounding catch.
        /// </summary>
        protected IEnumerable all;
        protected string _namespace, _name_instance;

        #region ================ Initialization ==================

        public abstract void Load();

        #endregion // ================ Initialization ==================

        /// <summary>
        /// A null result is fatal in TryStart but is skipped silently by Stop and Dispose.
        /// </summary>
        protected abstract SSimpleTimer GetTimerInstance(Enum timer);
        /// <summary>
        /// Called for each timer right after it starts; returning true only skips the trace message
        /// that follows it in the loop.
        /// </summary>
        protected abstract bool PauseTimerInstance(SSimpleTimer timer);


        public override bool Start()
        {
            logger.Info("Starting timer instaces.");
            if (base.Start() && TryStart())
            {
                UpState = true;
                ReadyToTest();
                return true;
            }
            Stop();
            return false;
        }

        protected virtual void ReadyToTest()
        {
        }

        /// <summary>
        /// Works through the keys in order and gives up at the first key whose timer is missing,
        /// returns false or throws. It then calls Stop and returns false, so later keys are never
        /// started. Example: with keys A, B, C and B failing, A is started, Stop runs and C is
        /// untouched.
        /// </summary>
        protected virtual bool TryStart()
        {
            try
            {
                foreach (Enum each in all)
                {
                    SSimpleTimer timer = GetTimerInstance(each);
                    if (timer != null)
                    {
                        logger.Trace("Starting timer instance of : {0}", each);
                        bool bOk = false;
                        // A throw from Start leaves bOk false, so it takes the same fatal path as
                        // a false return.
                        try
                        {
                            bOk = timer.Start();
                        }
                        catch (System.Exception ex)
                        {
                            logger.Error("Failed to start the timer: {0}. Error: {1}", timer.Name, ex.Message);
                        }

                        if (bOk)
                        {
                            if (PauseTimerInstance(timer))
                            {
                                continue;
                            }

                            logger.Trace("Start timer for handling {0} files.", timer.Name);
                        }
                        else
                        {
                            logger.Fatal("Failed to start the timer: {0}", each);
                            Stop();
                            return false;
                        }
                    }
                    else
                    {
                        logger.Fatal("Failed to start the timer that has no INSTANCE: {0}", each);
                        Stop();
                        return false;
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                // Reached on a cast failure or on a throw from GetTimerInstance or
                // PauseTimerInstance. Stop is not called here; Start calls it after this false.
                logger.Error("Failed to start files handling. Error: '{0}'.", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Returns false when base.Stop() refuses. Otherwise it returns true even if some timers
        /// failed, since each failure is only logged.
        /// </summary>
        public override bool Stop()
        {
            if (base.Stop())
            {
                try
                {
                    logger.Info("Stopping timer instaces.");
                    foreach (Enum each in all)
                    {
                        SSimpleTimer timer = GetTimerInstance(each);
                        if (timer != null)
                        {
                            bool bOk = false;
                            try
                            {
                                bOk = timer.Stop();
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error("Failed to stop the timer: {0}. Error: {1}", timer.Name, ex.Message);
                            }
                            if (bOk)
                            {
                                logger.Info("Stopped timer: {0}.", timer.Name);
                            }
                        }
                    }

                    return true;

                }
                catch (Exception ex)
                {
                    logger.Error("Failed to stop files handling. Error: '{0}'.", ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Same shape as Stop: gated by base.Dispose(), per-timer errors logged and skipped, true
        /// once the loop finishes.
        /// </summary>
        public override bool Dispose()
        {
            if (base.Dispose())
            {
                try
                {
                    logger.Info("Disposing timer instaces.");
                    foreach (Enum each in all)
                    {
                        SSimpleTimer timer = GetTimerInstance(each);
                        if (timer != null)
                        {
                            bool bOk = false;
                            try
                            {
                                bOk = timer.Dispose();
                            }
                            catch (System.Exception ex)
                            {
                                logger.Error("Failed to Dispose the timer: {0}. Error: {1}", timer.Name, ex.Message);
                            }
                            if (bOk)
                            {
                                logger.Info("Disposed timer: {0}.", timer.Name);
                            }
                        }
                    }

                    return true;

                }
                catch (Exception ex)
                {
                    logger.Error("Failed to dispose this object. Error: '{0}'.", ex.Message);
                }
            }
            return false;
        }

        #region ======================= Some properties =====================

        bool _upState = false;
        /// <summary>
        /// Both accessors lock on this instance through MethodImplOptions.Synchronized, so reads
        /// and writes of the flag are serialized across threads.
        /// </summary>
        [DefaultValue(false)]
        public bool UpState
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return _upState; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected set
            {
                _upState = value;
            }
        }
        
        #endregion // ======================= Some properties =====================
    }
}
