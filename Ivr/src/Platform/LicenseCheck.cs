/*
 * Caps how many incoming calls may be active at once, using the maximum concurrent call count from
 * the license manager. A call is counted when TryAddLicensedConcurrentCall admits it, and released
 * when that call raises StateChanged with Terminated. Calls that are refused are neither counted
 * nor watched.
 */
using Ivr.License;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using NLog;
using System;
using System.Threading;

namespace Ivr.Platform
{
    internal class LicenseCheck
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        private IvrLicenseManager _ivrLicenseMAnager;
        private readonly int _maxConcurrentCalls;
        private int _currentLicensedConcurrentCalls;
        public IvrLicenseManager IvrLicenseManager
        {
            get { return _ivrLicenseMAnager; }
        }
        public int MaxConcurrentCalls
        {
            get { return _maxConcurrentCalls; }
        }
        public int CurrentLicensedConcurrentCalls
        {
            get { return _currentLicensedConcurrentCalls; }
        }

        /// <summary>
        /// Reads the limit once; a limit of zero or below makes construction fail with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public LicenseCheck(IvrLicenseManager ivrLicenseManager)
        {
            _ivrLicenseMAnager = ivrLicenseManager;
            _maxConcurrentCalls = ivrLicenseManager.MaxConcurrentCalls;
            if (_maxConcurrentCalls <= 0)
            {
                throw new ArgumentOutOfRangeException(string.Format("Invalid license max concurrent calls: {0}", _maxConcurrentCalls));
            }
        }

        /// <summary>
        /// The handler is attached before the state check, so a call that terminates right after
        /// being admitted still releases its slot. The count is raised first and rolled back when
        /// it exceeds the limit, so two concurrent callers cannot both take the last slot. Example:
        /// with a limit of 2 and two calls active, the increment returns 3, is decremented back to
        /// 2, and the method returns false.
        /// </summary>
        public bool TryAddLicensedConcurrentCall(AudioVideoCall incomingCall)
        {
            incomingCall.StateChanged += IncomingCallStateChanged;

            if (incomingCall.State != CallState.Incoming)
            {
                incomingCall.StateChanged -= IncomingCallStateChanged;
                log.Warn("Call to license must be incoming. Current state: '{0}'", incomingCall.State);
                return false;
            }

            int newConcurrentCallsCount = Interlocked.Increment(ref _currentLicensedConcurrentCalls);
            if (newConcurrentCallsCount > _maxConcurrentCalls)
            {
                Interlocked.Decrement(ref _currentLicensedConcurrentCalls);
                incomingCall.StateChanged -= IncomingCallStateChanged;
                return false;
            }
            return true;
        }

        private void IncomingCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                AudioVideoCall incomingCall = sender as AudioVideoCall;
                incomingCall.StateChanged -= IncomingCallStateChanged;

                // If the count drops below zero, an error is logged and the count is set back to
                // zero.
                int concurrentCalls = Interlocked.Decrement(ref _currentLicensedConcurrentCalls);
                if (concurrentCalls < 0)
                {
                    log.Error("Negative CurrentLicensedConcurrentCalls. Fixing");
                    _currentLicensedConcurrentCalls = 0;
                }
            }
        }
    }
}
