/*
 * Bridges an incoming audio/video call to a second outbound leg, and drives the establishment of
 * single outgoing calls for an IVR session. B2bSession creates an impersonated outgoing call when
 * constructed. One of its two EstablishAsync overloads then builds a BackToBackCall, either
 * dialling a destination URI under an optional timeout or replacing an already established call
 * through a SIP Replaces header. Once built, it registers itself with the owning session and
 * relays REFER transfers received on either leg to the opposite leg. CallEstablisher runs one
 * outgoing call attempt against a timer, raising progress events and outcome counters, and an
 * interlocked flag lets the timer and call termination count at most one of the timeout, fail or
 * terminated-locally outcomes.
 */
using System;
using System.Threading;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Ivr.Common.Extensions;
using Ivr.Helpers;
using Ivr.ProgressEvent;
using Ivr.Util;
using System.Threading.Tasks;
using Ivr.Common;
using System.Linq;

namespace Ivr.Platform
{
    /// <summary>
    /// Pairs the Id read from the given AvCallReceiveSession with a ProgressEventArgs payload; both
    /// are captured once in the constructor and exposed read-only.
    /// </summary>
    class IvrSessionProgressEventArgs : EventArgs
    {
        string _sessionId;
        public string SessionId { get { return _sessionId; } }

        ProgressEventArgs _eventData;
        public ProgressEventArgs EventData { get { return _eventData; } }

        public IvrSessionProgressEventArgs(AvCallReceiveSession ivrSession, ProgressEventArgs args)
        {
            _sessionId = ivrSession.Id;
            _eventData = args;
        }
    }

    /// <summary>
    /// Holds both legs of one back-to-back bridge; _b2bCall stays null until an EstablishAsync
    /// overload runs InitB2bCallCommon.
    /// </summary>
    class B2bSession
    {       
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        AvCallReceiveSession _callSession;
        public AvCallReceiveSession AvCallReceiveSession { get { return _callSession; } }

        AudioVideoCall _incomingCall;
        public AudioVideoCall IncomingCall { get { return _incomingCall; } }
        
        AudioVideoCall _outgoingCall;
        public AudioVideoCall OutgoingingCall { get { return _outgoingCall; } }

        BackToBackCall _b2bCall;
        public BackToBackCall B2bCall { get { return _b2bCall; } }

        DateTime _startTime;
        public DateTime StartTime { get { return _startTime; } }

        DateTime _establishTime;
        public DateTime EstablishTime { get { return _establishTime; } }

        bool _wasEstablished;
        public bool WasEstablished { get { return _wasEstablished; } }
        
        /// <summary>
        /// One options object shared by the outgoing call creation in the constructor and the
        /// outgoing BackToBackCallSettings, so headers added to it later land on that same object.
        /// </summary>
        CallEstablishOptions _ceo;                        

        public B2bSession(AvCallReceiveSession callSession, AudioVideoCall incomingCall, ConversationParticipant impersonationInfo)
        {
            _callSession = callSession;
            _incomingCall = incomingCall;
            _startTime = DateTime.Now;
                        
            _ceo = new CallEstablishOptions();
            // The outgoing leg is created here, before any destination is known; the destination
            // or replaced call is supplied only when EstablishAsync builds the bridge.
            _outgoingCall = callSession.GetNewImpersonatedCall(_ceo, impersonationInfo);
          
            WeakReferenceTracker.Add(incomingCall, "B2B in", callSession.Id);
            WeakReferenceTracker.Add(_outgoingCall, "B2B out", callSession.Id);
            
            new DependentCallsTerminator(incomingCall, _outgoingCall);
        }

        /// <summary>
        /// Returns a task driven by a TaskCompletionSource, so errors thrown synchronously while
        /// building the bridge come back as a faulted task instead of being thrown to the caller.
        /// </summary>
        public Task EstablishAsync(string destUri, TimeSpan maxEstablishTime)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            TimerItem timer = null;
            try
            {                   
                InitB2bCallToDest(destUri);

                // TimeSpan.Zero means no limit and no timer; any other value, e.g. 30 seconds,
                // arms a timer that terminates the outgoing leg if it has not been stopped by
                // then.
                if (maxEstablishTime != TimeSpan.Zero)
                {
                    timer = new TimerItem(_callSession.TimerWheel, maxEstablishTime);
                    timer.Expired += _timer_Expired;
                    timer.Start();
                }

                // The timer is stopped first in the continuation so a late expiry cannot terminate
                // a leg whose establish attempt has already finished.
                _b2bCall.EstablishAsync().ContinueWith(t =>
                    {
                        if (timer != null)
                        {
                            TimerCleanup(timer);
                        }
                        if (t.Exception != null)
                        {
                            // The state checked is the session's InCall; while it is Active or
                            // Established the failure is wrapped in TransferFailException,
                            // otherwise the original exception faults the task.
                            if ((_callSession.InCall.State == CallState.Active) ||
                                (_callSession.InCall.State == CallState.Established))
                            {
                                //we are in call                                            
                                string err = "B2B call recoverable establish error";
                                log.InfoException(err, t.Exception);
                                // Use TransferFail exception just to get recoverable error ...If B2B call fails, we should not terminate initial call! 
                                tcs.TrySetException(new TransferFailException(err, t.Exception));
                            }
                            else
                            {
                                log.WarnException(t.Exception, "B2B call establish error");
                                tcs.TrySetException(t.Exception);
                            }
                        }
                        else
                        {
                            // _establishTime is set only on success, so it keeps its default value
                            // when establishment fails.
                            _establishTime = DateTime.Now;
                            log.Info("B2B call successfully established");
                            tcs.TrySetResult(true);
                        }
                    });                
            }
            catch (Exception e)
            {
                log.WarnException("Error establishing B2B call", e);
                if (timer != null)
                {
                    TimerCleanup(timer);
                }
                tcs.TrySetException(e);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Replace path: no timer, and the establish is awaited directly, so its exceptions
        /// propagate to the caller unchanged.
        /// </summary>
        public async Task EstablishAsync(AudioVideoCall outgoingCallToReplace)
        {
            // The call being replaced must be Established because its Call-ID, local tag and
            // remote tag are put into the Replaces header.
            if ((outgoingCallToReplace != null) && (outgoingCallToReplace.State != CallState.Established))
            {
                throw new OperationFailureException(string.Format("outgoingCallToReplace must be established (currently: '{0}')", outgoingCallToReplace.State));
            }

            InitB2bCallToReplace(outgoingCallToReplace);
            await _b2bCall.EstablishAsync();
            _establishTime = DateTime.Now;
            log.Info("B2B call successfully established");
        }        
                        
        private void InitB2bCallToDest(string destUri)
        {
            BackToBackCallSettings incomingSettings = new BackToBackCallSettings(_incomingCall);
            BackToBackCallSettings outgoingSettings = new BackToBackCallSettings(_outgoingCall, destUri);
                        
            outgoingSettings.CallEstablishOptions = _ceo;

            InitB2bCallCommon(incomingSettings, outgoingSettings);
        }

        private void InitB2bCallToReplace(AudioVideoCall outgoingCallToReplace)
        {
            BackToBackCallSettings incomingSettings = new BackToBackCallSettings(_incomingCall);
            // The new outgoing leg is dialled to the remote URI of the call it replaces.
            string replaceString = outgoingCallToReplace.RemoteEndpoint.Uri;
            BackToBackCallSettings outgoingSettings = new BackToBackCallSettings(_outgoingCall, replaceString);
            
            // Inserting "Replaces" header
            // See RFC3891 - section 6.2 and example 3.2 in section 3.2
            var replacesHeaderValue = string.Format("{0};from-tag={1};to-tag={2}", outgoingCallToReplace.CallId, outgoingCallToReplace.LocalTag, outgoingCallToReplace.RemoteTag);

            // Headers are added to _ceo itself, the same options object used when the outgoing
            // call was created in the constructor.
            outgoingSettings.CallEstablishOptions = _ceo;
            outgoingSettings.CallEstablishOptions.Headers.Add(new SignalingHeader("Replaces", replacesHeaderValue));            
            // Replace path only: the destination path does not add the caller User-Agent header.
            AddCustomCallerUserAgentHeader(outgoingSettings);

            InitB2bCallCommon(incomingSettings, outgoingSettings);
        }

        private void InitB2bCallCommon(BackToBackCallSettings incomingSettings, BackToBackCallSettings outgoingSettings)
        {
            // Both Init methods end here, and it must run before _b2bCall.EstablishAsync, which
            // needs the bridge object created from the two settings.
            _b2bCall = new BackToBackCall(incomingSettings, outgoingSettings);

            // A REFER on either leg goes to the same handler, which tells the legs apart by
            // sender; both subscriptions are removed when the bridge reaches Terminated.
            _incomingCall.TransferReceived += B2bTransferHandler;
            _outgoingCall.TransferReceived += B2bTransferHandler;

            _b2bCall.StateChanged += _b2bCall_StateChanged;

            _callSession.AddB2bSession(this);
        }

        void _b2bCall_StateChanged(object sender, BackToBackCallStateChangedEventArgs e)
        {
            if (e.State == BackToBackCallState.Established)
            {
                // _wasEstablished is never reset, so it still reads true after the bridge has
                // terminated.
                _wasEstablished = true;
            }
            else if (e.State == BackToBackCallState.Terminated)
            {
                _incomingCall.TransferReceived -= B2bTransferHandler;
                _outgoingCall.TransferReceived -= B2bTransferHandler;
            }
        }

        /// <summary>
        /// A REFER received on one leg is accepted locally and re-issued as a transfer on the
        /// opposite leg, and the transfer progress of that leg is sent back as notifications to the
        /// original REFER. The progress event is raised before the sender is checked, so a transfer
        /// from an unknown call is still reported.
        /// </summary>
        void B2bTransferHandler(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            AudioVideoCall callToTransfer = null;
            _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTransferReceived, ProgressDataType.B2bTransferDestination, e.TransferDestination, ProgressDataType.B2bTransferedBy, e.TransferredBy));
                                   
            if (sender == _incomingCall)
            {
                callToTransfer = _outgoingCall;
            }
            else if (sender == _outgoingCall)
            {
                callToTransfer = _incomingCall;
            }
            else
            {
                log.Error("TransferReceived from unknown call");
                return;
            }

            try
            {                
                // Implicit notifications are turned off so the status sent back to the referring
                // side comes from the other leg's real transfer progress, relayed by
                // transferStateChangedHandler below.
                e.ImplicitNotificationDisabled = true;
                // Any call returned by Accept is not used for the bridge; it is terminated once
                // the relayed transfer attempt ends, on success or failure.
                var callNotUsed = e.Accept(null);

                // Обработка Refer-To с Replaces                
                SignalingHeader referToHeader = e.MessageData.SignalingHeaders.FirstOrDefault(h => h.Name.Equals("REFER-TO", StringComparison.OrdinalIgnoreCase));
                // Default target is the plain transfer destination; it is rebuilt below only when
                // the Refer-To URI carries a Replaces header parameter.
                string referToUri = e.TransferDestination;

                if (referToHeader != null)
                {
                    // Может быть, следует еще определить, что референт - SignalingNetwork.
                    // Но я не уверен, что это критично.
                    SipUriParser uri = new SignalingHeaderParser(referToHeader).Uri;

                    if (uri != null)
                    {
                        // When the Refer-To URI holds a Replaces header, it is appended to a URI
                        // parsed from TransferDestination, so the relayed transfer asks the far
                        // side to replace the same dialog.
                        SignalingHeader replaceHeader = uri.FindHeader("REPLACES");
                        if (replaceHeader != null)
                        {
                            SipUriParser parser = new SipUriParser(referToUri);

                            parser.AddHeader(replaceHeader);

                            referToUri = parser.ToString();
                        }
                    }
                }

                // Only states with a positive StatusCode are relayed as a notification on the
                // original REFER, copying status text and remaining SIP fragment when they are
                // non-empty; a zero or negative code sends nothing. Send failures are only logged.
                EventHandler<TransferStateChangedEventArgs> transferStateChangedHandler = (sender2, transferStateChangedArgs) =>
                {
                    if (transferStateChangedArgs.StatusCode > 0)
                    {
                        try
                        {
                            var options = new CallTransferNotificationOptions();
                            if (!string.IsNullOrEmpty(transferStateChangedArgs.StatusText))
                            {
                                options.ResponseText = transferStateChangedArgs.StatusText;
                            } 
                            if(!string.IsNullOrEmpty(transferStateChangedArgs.RemainingSipFragment))
                            {
                                options.RemainingSipFragment = transferStateChangedArgs.RemainingSipFragment;
                            }
                            e.SendTransferNotificationAsync(transferStateChangedArgs.StatusCode, options).ContinueWith(t =>
                                {
                                    if (t.Exception != null)
                                    {
                                        log.InfoException(t.Exception, "Error end sending transfer notification");
                                    }
                                }, TaskContinuationOptions.OnlyOnFaulted);

                        }
                        catch (Exception ex)
                        {

                            log.WarnException(ex, "Error start sending transfer notification");
                        }                        
                    }
                };

                // Declared as null first so the lambda can refer to itself and unsubscribe.
                EventHandler<CallStateChangedEventArgs> callToTranferStateChanged = null;
                callToTranferStateChanged = (sender3, stateChangedArgs) =>
                {
                    // On Terminating or Terminated both handlers are detached, so no further
                    // transfer states from this leg are relayed.
                    if ((stateChangedArgs.State == CallState.Terminated) ||
                        (stateChangedArgs.State == CallState.Terminating))
                    {
                        callToTransfer.StateChanged -= callToTranferStateChanged;
                        callToTransfer.TransferStateChanged -= transferStateChangedHandler;
                    }
                };

                callToTransfer.TransferStateChanged += transferStateChangedHandler;
                callToTransfer.StateChanged += callToTranferStateChanged;

                try
                {
                    _callSession.LogTransferFailDetails(callToTransfer);
                    callToTransfer.TransferAsync(referToUri).ContinueWith(t =>
                    {
                        // The unused call from Accept is terminated before the outcome is
                        // examined, so it is cleaned up on both results.
                        if (callNotUsed != null)
                        {
                            // terminating call after transfer attempt                        
                            callNotUsed.TerminateAsync(IvrReasons.IvrTransferCallNotUsed, "Call not used");
                        }
                        if (t.Exception != null)
                        {
                            _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTransferFail));
                            log.WarnException(t.Exception, "B2B call transfer end failed");
                            
                        }
                        else
                        {
                            _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTransferSuccess));
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Same cleanup and failure event when TransferAsync throws before returning a
                    // task.
                    if (callNotUsed != null)
                    {
                        // terminating call after transfer attempt                        
                        callNotUsed.TerminateAsync(IvrReasons.IvrTransferCallNotUsed, "Call not used");
                    }
                    _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTransferFail));
                    log.WarnException(ex, "Call transfer start failed");
                }                
            }
            catch(Exception ex)
            {
                // This catch handles failures from Accept, header parsing or handler setup; a
                // failed transfer is reported the same way as in the inner paths.
                _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTransferFail));
                log.WarnException(ex, "B2B call transfer start failed");
            }
        }

        /// <summary>
        /// Copies the original caller's User-Agent from the session's request data into a header
        /// named by PlatformBase.CustomCallerUserAgentHeader; nothing is added when the value is
        /// null or empty, and options are created if the settings have none.
        /// </summary>
        private void AddCustomCallerUserAgentHeader(BackToBackCallSettings outgoingSettings)
        {
            string callerUserAgentHeaderValue = _callSession.CallArgs.RequestData.UserAgent;
            if (!string.IsNullOrEmpty(callerUserAgentHeaderValue))
            {                
                if (outgoingSettings.CallEstablishOptions == null)
                {
                    outgoingSettings.CallEstablishOptions = new CallEstablishOptions();
                }

                outgoingSettings.CallEstablishOptions.Headers.Add(new SignalingHeader(PlatformBase.CustomCallerUserAgentHeader, callerUserAgentHeaderValue)); 
            }
        }

        /// <summary>
        /// The handler detaches itself so one timer acts once. It terminates only the outgoing leg
        /// and does not complete the task; the task fails later, in the establish continuation.
        /// </summary>
        void _timer_Expired(object sender, EventArgs e)
        {
            (sender as TimerItem).Expired -= _timer_Expired;
            string err = "Timeout establishing B2B call";
            _outgoingCall.TerminateAsync(IvrReasons.IvrB2bTimeout, err);
            log.Warn(err);
        }

        /// <summary>
        /// Called from both the establish continuation and the synchronous error path, so a timer
        /// that was started is always stopped there.
        /// </summary>
        void TimerCleanup(TimerItem timer)
        {
            if (timer != null)
            {
                timer.Stop();
                timer.Expired -= _timer_Expired;
            }
        }
    }

    /// <summary>
    /// One-shot runner: the constructor creates the timer and the TaskCompletionSource, so each
    /// instance backs a single RunAsync.
    /// </summary>
    class CallEstablisher
    {
        private static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        AvCallReceiveSession _callSession;
        public AvCallReceiveSession CallSession { get { return _callSession; } }

        AudioVideoCall _callToEstablish;
        public AudioVideoCall CallToEstablish { get { return _callToEstablish; } }

        string _destUri;
        public string DestUri { get { return _destUri; } }

        TimeSpan _maxEstablishTime;
        public TimeSpan MaxEstablishTime { get { return _maxEstablishTime; } }

        CallEstablishOptions _ceo;
        public CallEstablishOptions Ceo { get { return _ceo; } }

        TimerItem _timer;
        TaskCompletionSource<bool> _tcs;

        /// <summary>
        /// 0 until the first of the Terminated handler or the timer claims it with
        /// Interlocked.CompareExchange; only the claimer increments an outcome counter.
        /// </summary>
        int _setEstablishResult;

        IvrCallSessionManager _callSessionManager;

        /// <summary>
        /// Set by the timer so the establish continuation reports the failure as a timeout instead
        /// of inspecting the SIP response.
        /// </summary>
        bool _isEstabilshTimeout;

        public CallEstablisher(AvCallReceiveSession callSession,
                                AudioVideoCall callToEstablish,
                                string destUri,
                                TimeSpan maxEstablishTime,
                                CallEstablishOptions ceo)
        {             
            _callSession = callSession;
            _callToEstablish = callToEstablish;

            var ep = callSession.IvrEndpoint;
            var dstUri = ep.FixDestUri(destUri, ep.OwnerUri);
            _destUri = dstUri;                                

            _maxEstablishTime = maxEstablishTime;
            _timer = new TimerItem(callSession.TimerWheel, maxEstablishTime);
            _tcs = new TaskCompletionSource<bool>();
            _timer.Expired += _timer_Expired;

            // A null options argument is replaced with fresh default options.
            _ceo = ceo ?? new CallEstablishOptions();

            _setEstablishResult = 0;

            _callSessionManager = callSession.IvrCallSessionManager;
        }

        /// <summary>
        /// Handlers are attached before the Idle check; a non-Idle call detaches the establish
        /// handler and throws, and the catch below terminates the call and faults the task.
        /// </summary>
        public Task RunAsync(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                _callSession.InCall.StateChanged += OrigCallStateChanged;
                _callToEstablish.StateChanged += CallToEstablishStateChanged;

                if (_callToEstablish.State != CallState.Idle)
                {
                    _callToEstablish.StateChanged -= CallToEstablishStateChanged;
                    throw new InvalidOperationException("Call to establish must be idle. Not establishing new outgoing call");
                }

                // The timer starts before EstablishAsync so the limit covers the whole attempt;
                // OutCallTry is counted once per started attempt.
                _timer.Start();
                _callSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.OutCallTry);

                _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishStart, ProgressDataType.EstablishUri, _destUri));

                _callToEstablish.EstablishAsync(_destUri, _ceo, cancellationToken).ContinueWith(t =>
                {
                    // Cleanup runs first so the timer cannot fire after the establish attempt has
                    // finished.
                    Cleanup();

                    if (t.Exception != null)
                    {
                        // On timeout the timer has already faulted _tcs with
                        // EstablishTimeoutException, so the TrySetException below leaves that
                        // result unchanged.
                        if (_isEstabilshTimeout)
                        {
                            _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishFail, ProgressDataType.EstablishUri, _destUri, ProgressDataType.EstablishFailTimeout, true));
                        }
                        else
                        {
                            // Trying to give more details about establish fail
                            FailureResponseException fre = t.Exception.Flatten().InnerException as FailureResponseException;
                            if ((fre != null) && (fre.ResponseData != null))
                            {
                                // SIP 487 (Request Terminated) is reported as EstablishCancel
                                // rather than EstablishFail, and it is not logged as a warning.
                                if (fre.ResponseData.ResponseCode == 487)
                                {
                                    // reporting cancel
                                    _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishCancel, ProgressDataType.EstablishUri, _destUri));                                    
                                }
                                else
                                {
                                    log.Warn("Error response {0} '{1}' establishing outgoing call to: '{2}'", fre.ResponseData.ResponseCode, fre.ResponseData.ResponseText, _destUri);
                                    _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishFail, ProgressDataType.EstablishUri, _destUri, ProgressDataType.EstablishFailCode, fre.ResponseData.ResponseCode, ProgressDataType.EstablishFailText, fre.ResponseData.ResponseText));
                                }
                            }
                            else
                            {
                                log.WarnException(t.Exception, "Error establishing outgoing call to '{0}'", _destUri);
                                _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishFail, ProgressDataType.EstablishUri, _destUri));
                            }
                        }

                        _tcs.TrySetException(t.Exception);
                    }
                    else
                    {
                        // Success raises EstablishSuccess and counts OutSuccess; this path does
                        // not use the _setEstablishResult flag.
                        _callSession.OnChanged(new ProgressEventArgs(ProgressEventType.EstablishSuccess, ProgressDataType.EstablishUri, _destUri));
                        _callSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.OutSuccess);
                        _tcs.TrySetResult(true);
                    }
                });
            }
            catch (Exception e)
            {
                // Covers the non-Idle check and any synchronous failure: the call is terminated,
                // the timer cleaned up and the task faulted.
                string err = "Error starting CallEstablisher";
                log.WarnException(err, e);
                _callToEstablish.TerminateAsync(IvrReasons.IvrCallEstablisherStartFail, err);
                Cleanup();
                _tcs.TrySetException(e);
            }

            return _tcs.Task;
        }

        /// <summary>
        /// Detaches on Established or Terminated. Only Terminated counts an outcome, split by
        /// transition reason. If the timer already fired and counted OutTimeout, the Terminated
        /// that follows finds the flag at 1 and counts nothing.
        /// </summary>
        void CallToEstablishStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Established)
            {
                _callToEstablish.StateChanged -= CallToEstablishStateChanged;
            }
            else if (e.State == CallState.Terminated)
            {
                _callToEstablish.StateChanged -= CallToEstablishStateChanged;

                if (Interlocked.CompareExchange(ref _setEstablishResult, 1, 0) == 0)
                {
                    if (e.TransitionReason == CallStateTransitionReason.TerminatedLocally)
                    {
                        _callSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.OutTerminatedLocally);
                    }
                    else
                    {
                        _callSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.OutFail);
                    }
                }
            }
        }

        /// <summary>
        /// When the session's InCall starts Terminating, the pending outgoing attempt is terminated
        /// with reason IvrAgentLoser and this handler detaches itself.
        /// </summary>
        void OrigCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminating)
            {
                _callSession.InCall.StateChanged -= OrigCallStateChanged;
                _callToEstablish.TerminateAsync(IvrReasons.IvrAgentLoser, "Terminating call to establish because original call terminated");
            }
        }

        void _timer_Expired(object sender, EventArgs e)
        {
            _timer.Expired -= _timer_Expired;
            // The flag is set before the call is terminated, so the failure caused by that
            // termination is reported as a timeout.
            _isEstabilshTimeout = true;

            if (Interlocked.CompareExchange(ref _setEstablishResult, 1, 0) == 0)
            {
                _callSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.OutTimeout);
            }

            string err = string.Format("Timeout establishing call to '{0}'", _destUri);
            log.Info(err);            
            _callToEstablish.TerminateAsync(IvrReasons.IvrEstablishTimeout, err);
            // The task is faulted here directly, without waiting for the establish attempt to
            // finish failing.
            _tcs.TrySetException(new EstablishTimeoutException(err));
        }

        /// <summary>
        /// Stops the timer and detaches the expiry handler; it is called from both the continuation
        /// and the start-failure path.
        /// </summary>
        void Cleanup()
        {
            _timer.Stop();
            _timer.Expired -= _timer_Expired;
        }
    }
}
