/*
 * Base for timers that poll a folder. On each tick it asks its folder to handle files and keeps
 * the returned code. When that code is anything other than UNKNOWN, it hands control to the shared
 * SmtpRecovery singleton. Derived timers assign folder in their Init, because TimerRaised
 * dereferences it.
 */
using System;

using F2MHelper;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;

namespace Fax_To_Email
{
    //for single thread
    //Abstract Timer
    public abstract class ATimer : SSimpleTimer
    {
        #region Properties

        protected BaseFolder folder = null;
        /// <summary>
        /// Holds the last result of folder.HandleFiles. The synchronized accessors lock on this
        /// timer instance.
        /// </summary>
        private ConfigOptionalNames _Error = ConfigOptionalNames.UNKNOWN;
        [DefaultValue(ConfigOptionalNames.UNKNOWN)]
        public ConfigOptionalNames Error 
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return _Error; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            protected set
            {
                _Error = value;
            }
        }

        #endregion

        #region Protected Methods

        protected override void AfterHandleTimerElapsed()
        {
            //do nothing.
        }

        #endregion

        #region Public Methods

        public override void TimerRaised()
        {
            try
            {
                // Files are handled only while no SMTP error is recorded globally. Otherwise
                // HandleFiles is skipped, and the check below sees the Error kept from the last
                // handled tick.
                if (SmtpRecovery.Instance.Error == ConfigOptionalNames.UNKNOWN)
                {
                    Error = folder.HandleFiles();
                }                

                if (Error != ConfigOptionalNames.UNKNOWN)
                {
                    if (SmtpRecovery.Instance.LoopFlag)
                    {
                        logger.Trace("SMTP in recovery state. Continue wait SMTP success UP state.");
                    }
                    else
                    {
                        logger.Warn("SMTP IS DOWN. Start SMTP recovery process from folder: '{0}', by timer: '{1}'.", folder, Name);
                        // Set at once, so that no new files are handled until recovery finds SMTP up.
                        SmtpRecovery.Instance.Error = Error;
                        SmtpRecovery.Instance.Start();
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from a null folder, is logged and ends this tick
                // without touching recovery state.
                logger.Error("Failed to handle timer elapsed event. Error: '{0}'.", e.Message);
            }
        }

        #endregion 
    }
}
