/*
 * Tracks one received audio/video call from its arrival until the whole session ends, including
 * any outgoing call and back-to-back (B2B) bridge made on its behalf. The constructor tags the
 * call with this session, registers it with the session manager and reports NewIncoming. Start
 * then loads the IVR definition and runs its state machine, which drives the public methods for
 * transfers, outgoing calls, speech and B2B replacement. Every status change passes through
 * OnChanged, which records the latest event and raises the static Changed event. The session ends
 * when the incoming call terminates, or, once a B2B session is attached, when the B2B call reaches
 * Terminated.
 */
namespace Ivr.Platform
{
    using Ivr.Common.Extensions;
    using Ivr.Helpers;
    using Ivr.ProgressEvent; using Ivr.AsyncSpeech;
    using Ivr.Util;    using Microsoft.Rtc.Collaboration;
    using Microsoft.Rtc.Collaboration.AudioVideo;
    using Microsoft.Rtc.Signaling;
    using NLog;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;


    /// <summary>
    /// One instance exists per received call, and it can be found again through the
    /// ApplicationContext of every call passed to SaveSession.
    /// </summary>
    internal class AvCallReceiveSession
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set once in the static constructor to a task that has already completed with result
        /// true.
        /// </summary>
        private static Task s_completedTask;

        /// <summary>
        /// The current process id followed by a colon; GenerateSessionId appends the counter, so
        /// process 4120 yields ids 4120:1, 4120:2 and so on.
        /// </summary>
        private static string s_idPrefix;

        /// <summary>
        /// Shared across all sessions in the process and only changed through
        /// Interlocked.Increment.
        /// </summary>
        private static int s_id;

        private IvrCallSessionManager _ivrCallSessionManager;
        private CallReceiveEndpointBase _ivrEndpoint;

        private CallReceivedEventArgs<AudioVideoCall> _callArgs;
        private AudioVideoCall _inCall;
        /// <summary>
        /// Stays at default(DateTime) until the incoming call first reaches Established; Duration
        /// and the duration counters test for that default.
        /// </summary>
        private DateTime _startTime;
        private DateTime _answerTime;

        private B2bSession _b2bSession;

        private TimerWheel _timerWheel;
        private PlatformBase _platform;

        private string _Id;

        private Dictionary<string, string> _sessionVars;

        /// <summary>
        /// Set by SelfTransferForB2bAsync to the transferee leg, then read and cleared by
        /// HandleInviteWithReplacesViaB2bAsync when the INVITE with Replaces arrives.
        /// </summary>
        private AudioVideoCall _establishedCallToReplaceViaB2b;

        /// <summary>
        /// Guards the established counters so they are incremented once and decremented only for
        /// calls that were really answered.
        /// </summary>
        private bool _everEstablished;

        /// <summary>
        /// Holds the last event passed to OnChanged and the time it was raised; CallStatusArgs and
        /// CallStatusDuration read them.
        /// </summary>
        private ProgressEventArgs _callStatusProgressArgs;
        private DateTime _callStatusTime;

        /// <summary>
        /// Static, so one subscriber receives progress from every session; the sender is the
        /// session and the args wrap the session together with the event.
        /// </summary>
        public static event EventHandler<IvrSessionProgressEventArgs> Changed;

        #region Do not use public properties

        public IvrCallSessionManager IvrCallSessionManager { get => _ivrCallSessionManager; }

        private string _ivrName;
        private string _currentNodeName;
        private string _currentNodeId;
        private Ivr.Common.IvrConfig.IvrActions _currentNodeType;

        private AsyncSpeechSynthsizer _inCallAsyncSpeechSynthsizer;
        /// <summary>
        /// Holds one synthesizer per outgoing call; an entry is removed when that call terminates.
        /// </summary>
        private Dictionary<AudioVideoCall, AsyncSpeechSynthsizer> _outcallAsyncSpeechSynthsizerDict;


        /// <summary>
        /// Guards both the incoming-call synthesizer and the outgoing-call dictionary while a
        /// synthesizer is looked up or created.
        /// </summary>
        private object _asyncSpeechSynthsizerLock = new object();

        // Task to call agents and workaround implementation - null means no agents, or ran. Exception means error...
        private Task _callToAgentsTask;

        /// <summary>
        /// Set only by SetOutCall, which accepts only an established call.
        /// </summary>
        private AudioVideoCall _currentOutCall;
        #endregion

        public CallReceivedEventArgs<AudioVideoCall> CallArgs { get => _callArgs; }

        public Dictionary<string, string> SessionVars { get => _sessionVars; }

        public AudioVideoCall InCall { get => _inCall; }

        public DateTime StartTime { get => _startTime; }
        public DateTime AnswerTime { get => _answerTime; }

        public B2bSession B2bSession { get => _b2bSession; }

        /// <summary>
        /// Becomes true only after a replacement B2B session finished establishing in
        /// HandleInviteWithReplacesViaB2bAsync.
        /// </summary>
        public bool WasB2bEstablished { get => _wasB2bEstablished; }

        public event EventHandler CallSessionTerminated;

        public TimerWheel TimerWheel { get => _timerWheel; }
        public CallReceiveEndpointBase IvrEndpoint { get => _ivrEndpoint; }
        public string Id { get => _Id; }
        public string EndpointUri { get => _ivrEndpoint.OwnerUri; }

        public AudioVideoCall CurrentOutCall { get => _currentOutCall; }

        /// <summary>
        /// Chooses which leg receives the REFER in SelfTransferForB2bAsync; when true, the outgoing
        /// call is the transferor.
        /// </summary>
        public bool SelfTransferOutCallForB2b { get; set; }

        #region computed properties

        // COMPUTED PROPERTIES

        public TimeSpan Duration {
            get
            {
                // Measured from answer, not from arrival, so a ringing or unanswered call reports
                // zero.
                if (_answerTime == default(DateTime))
                {
                    return TimeSpan.Zero;
                }
                return DateTime.Now - _answerTime;
            }
        }

        #region caller

        /// <summary>
        /// These read the incoming call's remote participant directly, with no null checks.
        /// </summary>
        public string CallerUri { get => _inCall.RemoteEndpoint.Participant.Uri; }
        public string CallerPhone { get => _inCall.RemoteEndpoint.Participant.PhoneUri; }
        public string CallerDisplayName { get => _inCall.RemoteEndpoint.Participant.DisplayName; }

        #endregion

        #region ivr

        public string IvrName { get => _ivrName; }
        public string CurrentNodeName { get => _currentNodeName; }
        public string CurrentNodeId { get => _currentNodeId; }
        public string CurrentNodeType { get => _currentNodeType.ToString(); }
        #endregion

        #region current call status

        public ProgressEventArgs CallStatusArgs { get => _callStatusProgressArgs; }
        /// <summary>
        /// The constructor raises NewIncoming, so the status time is set from construction onward.
        /// </summary>
        public TimeSpan CallStatusDuration { get => DateTime.Now - _callStatusTime; }

        #endregion

        #region peer

        public DateTime PeerAnswerTime
        {
            get
            {
                // Reports the B2B establish time, or default(DateTime) when no B2B session is
                // attached.
                if (_b2bSession != null)
                {
                    return _b2bSession.EstablishTime;
                }
                return default(DateTime);
            }
        }

        public TimeSpan PeerCallDuration
        {
            get
            {
                if (_b2bSession != null)
                {
                    // Counted from the B2B session's establish time up to now.
                    return DateTime.Now - _b2bSession.EstablishTime;
                }
                return TimeSpan.Zero;
            }
        }

        public string PeerUri
        {
            get
            {
                // The peer details are null unless a B2B session exists and its outgoing leg is
                // currently Established.
                if (_b2bSession != null && _b2bSession.OutgoingingCall.State == CallState.Established)
                {
                    return _b2bSession.OutgoingingCall.RemoteEndpoint.Participant.Uri;
                }
                return null;
            }
        }

        public string PeerPhone
        {
            get
            {
                if (_b2bSession != null && _b2bSession.OutgoingingCall.State == CallState.Established)
                {
                    return _b2bSession.OutgoingingCall.RemoteEndpoint.Participant.PhoneUri;
                }
                return null;
            }
        }

        public string PeerDisplayName
        {
            get
            {
                if (_b2bSession != null && _b2bSession.OutgoingingCall.State == CallState.Established)
                {
                    return _b2bSession.OutgoingingCall.RemoteEndpoint.Participant.DisplayName;
                }
                return null;
            }
        }

        #endregion

        #endregion

        static AvCallReceiveSession()
        {
            // Builds the shared completed task by setting the result of a TaskCompletionSource.
            var completedTaskSource = new TaskCompletionSource<bool>();
            completedTaskSource.TrySetResult(true);
            s_completedTask = completedTaskSource.Task;

            s_idPrefix = Process.GetCurrentProcess().Id + ":";
        }

        private static string GenerateSessionId()
        {
            // Interlocked.Increment returns the new value, so the first session gets suffix 1, and
            // concurrent constructors never receive the same id.
            return s_idPrefix + Interlocked.Increment(ref s_id);
        }

        public AvCallReceiveSession(IvrCallSessionManager ivrCallSessionManager, CallReceivedEventArgs<AudioVideoCall> callArgs)
        {
            // The order matters: the call is tagged and subscribed before the manager learns of
            // it, and the NewIncoming event reads the From and To headers of the request.
            _startTime = DateTime.Now;
            _Id = GenerateSessionId();
            _ivrCallSessionManager = ivrCallSessionManager;
            _callArgs = callArgs;
            _inCall = callArgs.Call;
            // Both the session and its incoming call are registered with the tracker under the
            // session id.
            WeakReferenceTracker.Add(this, "CallSession", _Id);
            WeakReferenceTracker.Add(callArgs.Call, "inCall", _Id);

            _ivrEndpoint = ivrCallSessionManager.IvrEndpoint;
            _platform = _ivrEndpoint.EndpointMgr.Platform;

            // Tagging the call lets TryGetSessionWithCallToReplaceViaB2b find this session later
            // from a CallToBeReplaced.
            callArgs.Call.ApplicationContext = this;

            _timerWheel = ivrCallSessionManager.IvrEndpoint.IvrApplication.TimerWheel;

            _outcallAsyncSpeechSynthsizerDict = new Dictionary<AudioVideoCall, AsyncSpeechSynthsizer>();

            // Hooks CleanupApplicationContext so the tag is removed once the incoming call
            // terminates.
            SaveSession(callArgs.Call);

            RegisterEvents(true);

            // Maps the incoming call to this session in the manager; AddB2bSession later adds the
            // outgoing leg.
            ivrCallSessionManager.Add(callArgs.Call, this);

            OnChanged(new ProgressEventArgs(ProgressEventType.NewIncoming,
                                            ProgressDataType.CallerUri, callArgs.RequestData.FromHeader.Uri,
                                            ProgressDataType.ToUri, callArgs.RequestData.ToHeader.Uri,
                                            ProgressDataType.SipCallId, callArgs.Call.CallId));

            // Counts every received call, whether or not it is ever answered.
            ivrCallSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.InCallsReceived);
        }

        /// <summary>
        /// ToString() - returns the unique id/key of this instance. Used for debug
        /// </summary>
        public override string ToString()
        {
            return _Id;
        }

        /// <summary>
        /// The handler is added once in the constructor and removed once, when the incoming call
        /// terminates.
        /// </summary>
        private void RegisterEvents(bool enable)
        {
            if (enable)
            {
                _inCall.StateChanged += InCallStateChanged;
            }
            else
            {
                _inCall.StateChanged -= InCallStateChanged;
            }
        }

        /// <summary>
        /// Reports every state transition of the incoming call. The first Established records the
        /// answer time and CallAcceptTime and raises three counters; Terminated lowers the
        /// established count only for answered calls, then ends the session or hands the ending
        /// over to the B2B handlers.
        /// </summary>
        private void InCallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall call = sender as AudioVideoCall;

            OnChanged(new ProgressEventArgs(ProgressEventType.InCallStateChanged, ProgressDataType.CallPrevState, e.PreviousState,
                                            ProgressDataType.CallState, e.State,
                                            ProgressDataType.TransitionReason, e.TransitionReason));

            if (e.State == CallState.Established)
            {
                if (!_everEstablished)
                {
                    // Marking the flag first keeps the counters from being raised twice if
                    // Established is reported again.
                    _everEstablished = true;

                    _answerTime = DateTime.Now;

                    // Relies on Start having created _sessionVars before the call is answered;
                    // format "u" writes the UTC time in sortable form ending in Z.
                    _sessionVars["CallAcceptTime"] = _answerTime.ToUniversalTime().ToString("u");

                    _ivrCallSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.InCallsEstablished);
                    _ivrCallSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.InCallsEstablishedCurrent);
                    // SessionsCurrent is decremented in SessionTerminatedHandler under the same
                    // _everEstablished condition, which keeps the count balanced.
                    _ivrCallSessionManager.IncrementCallCounter(IvrCallSessionManager.CallCounter.SessionsCurrent);
                }
            }
            else if (e.State == CallState.Terminated)
            {
                if (_everEstablished)
                {
                    _ivrCallSessionManager.DecrementCallCounter(IvrCallSessionManager.CallCounter.InCallsEstablishedCurrent);
                }

                // during B2B mode wait for b2b termination before notify obs
                if (_b2bSession == null)
                {
                    SessionTerminatedHandler();
                }
                else
                {
                    // The B2B legs outlive the incoming call here; B2bCallStateTerminatedFinal
                    // later calls SessionTerminatedHandler.
                    OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallActive));
                }

                // Detaches and disposes the speech connector on the incoming call's flow, along
                // with any synthesizer created for it.
                CleanupSpeechSynthesizer(call);

                // Terminated is the last state, so the handler can be removed.
                RegisterEvents(false);
            }
        }

        /// <summary>
        /// Factory for generation of application-created calls
        /// </summary>
        public AudioVideoCall GetNewImpersonatedCall(CallEstablishOptions ceo, ConversationParticipant impersonationInfo)
        {
            // Throws if there is no system application endpoint manager. The ceo argument is
            // checked only after that.
            var appEndpointMgr = _ivrEndpoint.EndpointMgr.GetSystemAppEndpoint();
            if (appEndpointMgr == null)
            {
                throw new InvalidOperationException("Cannot impersonate. No application endpoint found");
            }

            if (ceo == null)
            {
                throw new ArgumentNullException("ceo");
            }

            ApplicationEndpoint appEndpoint = appEndpointMgr.GetApplicationEndpoint();

            Conversation out_conv;
            // Impersonation happens only on an established application endpoint; otherwise the new
            // conversation uses the incoming call's endpoint and is not impersonated, with a
            // warning logged.
            if (appEndpoint != null && appEndpoint.State == LocalEndpointState.Established)
            {
                // create conv. with the at-thread app 
                out_conv = new Conversation(appEndpoint);

                // Impersonate call with caller details.
                out_conv.Impersonate(impersonationInfo.Uri, impersonationInfo.PhoneUri, impersonationInfo.DisplayName);

                // Transferor is set to this endpoint's owner URI only on the impersonated path.
                ceo.Transferor = EndpointUri;
            }
            else
            {
                if (appEndpoint == null)
                {
                    log.Warn("Cannot impersonate call because application endpoint is null");
                }
                else
                {
                    log.Warn("Cannot impersonate call because application endpoint '{0}' state is '{1}'", appEndpoint.OwnerUri, appEndpoint.State);
                }
                out_conv = new Conversation(_inCall.Conversation.Endpoint);                 
            }

            // Leaves any connection context already in ceo untouched when the platform has none.
            ConnectionContext connContext = _platform.GetCurrentConnectionContext();
            if (connContext != null)
            {
                ceo.ConnectionContext = connContext;
            }

            var outCall = new AudioVideoCall(out_conv);

            // The call is returned unestablished after the platform's encryption policy is applied
            // and it is tied to this session; the caller establishes it.
            _platform.EnforceMediaEncryptionPolicy(outCall);

            SaveSession(outCall);
            return outCall;
        }

        /// <summary>
        /// Subscribes first and checks the state afterwards: a call that is already Terminated
        /// raises no further Terminated event, so the tag and handler are undone at once.
        /// </summary>
        private void SaveSession(AudioVideoCall avCall)
        {
            avCall.ApplicationContext = this;
            avCall.StateChanged += CleanupApplicationContext;
            if (avCall.State == CallState.Terminated)
            {
                avCall.ApplicationContext = null;
                avCall.StateChanged -= CleanupApplicationContext;
            }
        }

        /// <summary>
        /// Clearing the context stops a terminated call from resolving to this session in
        /// TryGetSessionWithCallToReplaceViaB2b.
        /// </summary>
        private void CleanupApplicationContext(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= CleanupApplicationContext;
                (sender as Call).ApplicationContext = null;
            }
        }
        /// <summary>
        /// Maps the outgoing leg to this session and watches the B2B state; from here on, the end
        /// of the session follows the B2B call instead of the incoming call.
        /// </summary>
        public void AddB2bSession(B2bSession b2bSession)
        {
            _b2bSession = b2bSession;
            _ivrCallSessionManager.Add(b2bSession.OutgoingingCall, this);
            b2bSession.B2bCall.StateChanged += B2bCallStateChanged;
        }

        /// <summary>
        /// Established reports the SIP call ids of both legs. Terminating swaps in
        /// B2bCallStateTerminatedFinal, so Terminated is expected only there and is logged as an
        /// error if it arrives here.
        /// </summary>
        private void B2bCallStateChanged(object sender, BackToBackCallStateChangedEventArgs e)
        {
            if (e.State == BackToBackCallState.Established)
            {
                OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallEstablished, ProgressDataType.B2bInSipCallId, _b2bSession.IncomingCall.CallId,
                                                                                      ProgressDataType.B2bOutSipCallId, _b2bSession.OutgoingingCall.CallId));
            }
            else if (e.State == BackToBackCallState.Terminating)
            {
                (sender as BackToBackCall).StateChanged += B2bCallStateTerminatedFinal;
                (sender as BackToBackCall).StateChanged -= B2bCallStateChanged;
            }
            else if (e.State == BackToBackCallState.Terminated)
            {
                log.Error("Unexpected B2B state in handler: {0}", e.State);
            }
        }

        /// <summary>
        /// Only Terminated is expected here; it reports B2bCallTerminated and then ends the
        /// session. Any other state is logged, and the handler stays attached.
        /// </summary>
        private void B2bCallStateTerminatedFinal(object sender, BackToBackCallStateChangedEventArgs e)
        {
            if (e.State == BackToBackCallState.Terminated)
            {
                (sender as BackToBackCall).StateChanged -= B2bCallStateTerminatedFinal;
                OnChanged(new ProgressEventArgs(ProgressEventType.B2bCallTerminated));
                SessionTerminatedHandler();
            }
            else
            {
                log.Error("Unexpected B2B state in handler: {0}", e.State);
            }
        }

        /// <summary>
        /// Runs once per session, either from InCallStateChanged when there is no B2B session or
        /// from B2bCallStateTerminatedFinal. Durations are added in ticks: a call answered 90 s
        /// before this point adds 900,000,000 ticks to SessionDurationTicks.
        /// </summary>
        private void SessionTerminatedHandler()
        {
            if (_everEstablished)
            {
                _ivrCallSessionManager.DecrementCallCounter(IvrCallSessionManager.CallCounter.SessionsCurrent);

                long endTimeTicks = DateTime.Now.Ticks;
                _ivrCallSessionManager.IncrementCallDuration(IvrCallSessionManager.CallCounter.SessionDurationTicks, endTimeTicks - _answerTime.Ticks);

                // has peer-call? adjust durations
                if (B2bSession != null && B2bSession.EstablishTime != default(DateTime))
                {
                    _ivrCallSessionManager.IncrementCallDuration(IvrCallSessionManager.CallCounter.OutCallDurationTicks, endTimeTicks - this.B2bSession.EstablishTime.Ticks);
                }                    
            }

            // With an agents task set, the Terminated event is deferred until that task completes,
            // whether it succeeded, faulted or was canceled.
            var task = _callToAgentsTask;
            if (task == null)
            {
                OnChanged(new ProgressEventArgs(ProgressEventType.Terminated,
                                       ProgressDataType.SessionDuration, DateTime.Now - _startTime));
            }
            else
            {
                task.ContinueWith(t =>
                {
                    OnChanged(new ProgressEventArgs(ProgressEventType.Terminated,
                                           ProgressDataType.SessionDuration, DateTime.Now - _startTime));
                });
            }

            // CallSessionTerminated fires at once, even when the Terminated progress event is
            // still waiting on the agents task.
            if (CallSessionTerminated != null)
            {
                CallSessionTerminated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A blind transfer uses Unattended options; otherwise default options are used, and any
        /// extra headers are added to them. TransferStart reports the destination as given, while
        /// success and failure report the URI returned by FixDestUri, which also receives the
        /// caller's From URI.
        /// </summary>
        public async Task TransferDirectAsync(string destUri, bool isBlindTransfer, System.Collections.Generic.IEnumerable<SignalingHeader> headers = null)
        {
            CallTransferOptions cto;
            if (isBlindTransfer)
            {
                cto = new CallTransferOptions(CallTransferType.Unattended);
            }
            else
            {
                cto = new CallTransferOptions();
            }

            if (headers != null)
            {
                cto.Headers.AddRange(headers);
            }

            OnChanged(new ProgressEventArgs(ProgressEventType.TransferStart, ProgressDataType.TransferDestination, destUri,
                                                                         ProgressDataType.TransferBlind, isBlindTransfer));

            string fixedUri = IvrEndpoint.FixDestUri(destUri, _callArgs.RequestData.FromHeader.Uri);

            // Attached before the REFER is sent so failure NOTIFYs raised during the transfer are
            // reported.
            LogTransferFailDetails(_inCall);
            try
            {
                // Send transfer request
                await _inCall.TransferAsync(fixedUri, cto);

                OnChanged(new ProgressEventArgs(ProgressEventType.TransferSuccess, ProgressDataType.TransferDestination, fixedUri));
            }
            catch (Exception ex)
            {
                OnChanged(new ProgressEventArgs(ProgressEventType.TransferFail, ProgressDataType.TransferDestination, fixedUri));
                // The failure is reported as progress and then rethrown to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// Reports each NOTIFY with a failure status code as a TransferNotifyErrorResposne event,
        /// with the remaining SIP fragment trimmed, or empty if null. Both handlers stay attached
        /// until the call terminates.
        /// </summary>
        public void LogTransferFailDetails(AudioVideoCall call)
        {
            EventHandler<TransferStateChangedEventArgs> transferStateChangedhandler = null;
            transferStateChangedhandler = (object sender, TransferStateChangedEventArgs e) =>
            {
                if (ResponseCode.IsFailureResponse(e.StatusCode))
                {
                    OnChanged(new ProgressEventArgs(ProgressEventType.TransferNotifyErrorResposne, 
                                                    ProgressDataType.TransferNotifyResponse, e.StatusCode, 
                                                    ProgressDataType.TransferNotifyFrag, e.StatusText,
                                                    ProgressDataType.TransferNotifyRemainFrag, e.RemainingSipFragment != null ? e.RemainingSipFragment.Trim() : string.Empty));
                    log.Warn("Transfer notify error '{0} {1}'. See details above", e.StatusCode, e.StatusText);
                }
            };

            EventHandler<CallStateChangedEventArgs> stateChangedHandler = null;
            stateChangedHandler = (object sender, CallStateChangedEventArgs e) =>
            {
                if (e.State == CallState.Terminated)
                {
                    call.TransferStateChanged -= transferStateChangedhandler;
                    call.StateChanged -= stateChangedHandler;
                }
            };

            call.TransferStateChanged += transferStateChangedhandler;
            call.StateChanged += stateChangedHandler;

            //in case call already got terminated
            if (call.State == CallState.Terminated)
            {
                call.TransferStateChanged -= transferStateChangedhandler;
                call.StateChanged -= stateChangedHandler;
            }
        }

        /// <summary>
        /// Picks the transferor and transferee legs and records the transferee as the call that the
        /// coming INVITE with Replaces should replace. The task succeeds when the self transfer
        /// succeeds, or when the transfer fails but the B2B call is Established or later becomes
        /// Established; otherwise it fails with the transfer's exception.
        /// </summary>
        public Task SelfTransferForB2bAsync(AudioVideoCall outCall)
        {
            var tcs = new TaskCompletionSource<bool>();

            // SelfTransferOutCallForB2b is false by default.
            AudioVideoCall transferor;
            AudioVideoCall transferee;
            if (SelfTransferOutCallForB2b)
            {
                //"the INVITE originator is the one who receives the REFER and informs the other side in the place of the Transferor."
                //"INVITE originator should usually be the PSTN" - ms UCMA 5 guide
                transferor = outCall;
                transferee = _inCall;
            }
            else
            {
                //The incoming call is the one that receives the REFER
                transferor = _inCall;
                transferee = outCall;
            }
            // Recorded before the transfer starts, because the replacing INVITE can arrive while
            // the transfer is still running.
            _establishedCallToReplaceViaB2b = transferee;

            try
            {
                LogTransferFailDetails(transferor);

                CallTransferOptions cto = new CallTransferOptions();

                // ExecuteSynchronously runs the continuation on the thread that completes the
                // transfer task.
                _platform.SelfTransferAsync(transferor, cto)
                    .ContinueWith(t =>
                    {
                        if (t.Exception == null)
                        {
                            tcs.TrySetResult(true);
                        }
                        else if (_b2bSession == null || _b2bSession.B2bCall == null)
                        {
                            // Without a B2B call there is nothing whose state could excuse the
                            // failure.
                            log.WarnException(t.Exception, "Self transfer fail and null B2B");
                            tcs.TrySetException(t.Exception);
                        }
                        else
                        {
                            var b2bCall = _b2bSession.B2bCall;
                            var b2bState = b2bCall.State;
                            switch (b2bState)
                            {
                                // The B2B call is still establishing, so the result waits for it
                                // to reach Established or Terminated. The handler subscribes first
                                // and then re-checks the state; TrySet calls make a second signal
                                // harmless.
                                case BackToBackCallState.Establishing:
                                    EventHandler<BackToBackCallStateChangedEventArgs> b2bStateChangedHandler = null;
                                    b2bStateChangedHandler = (object sender, BackToBackCallStateChangedEventArgs e) =>
                                    {
                                        if (e.State == BackToBackCallState.Established)
                                        {
                                            b2bCall.StateChanged -= b2bStateChangedHandler;
                                            log.Info("Ignoring self transfer 'fail' because B2B was Establishing and is now Established");
                                            tcs.TrySetResult(true);
                                        }
                                        else if (e.State == BackToBackCallState.Terminated)
                                        {
                                            b2bCall.StateChanged -= b2bStateChangedHandler;
                                            log.WarnException(t.Exception, "Self transfer fail and B2B was Establishing but did not change to Established");
                                            tcs.TrySetException(t.Exception);
                                        }
                                    };
                                    b2bCall.StateChanged += b2bStateChangedHandler;
                                    //in case reached established between if and sub
                                    if (b2bCall.State == BackToBackCallState.Established)
                                    {
                                        b2bCall.StateChanged -= b2bStateChangedHandler;
                                        log.Info("Ignoring self transfer 'fail' because B2B was Establishing and is now Established");
                                        tcs.TrySetResult(true);
                                    }
                                    else if (b2bCall.State == BackToBackCallState.Terminated)
                                    {
                                        b2bCall.StateChanged -= b2bStateChangedHandler;
                                        log.WarnException(t.Exception, "Self transfer fail and B2B is now Terminated");
                                        tcs.TrySetException(t.Exception);
                                    }
                                    break;
                                // A failure reported for the transfer is treated as success
                                // because the bridge is already up.
                                case BackToBackCallState.Established:
                                    log.Info("Ignoring self transfer 'fail' because B2B is established");
                                    tcs.TrySetResult(true);
                                    break;
                                // In any other B2B state the transfer failure is passed on.
                                default:
                                    log.WarnException(t.Exception, "Self transfer fail and B2B state is '{0}'", b2bState);
                                    tcs.TrySetException(t.Exception);
                                    break;
                            }
                        }
                    },
                    TaskContinuationOptions.ExecuteSynchronously);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error starting self transfer");
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }     
        
        /// <summary>
        /// Starts the shared music-on-hold player for the file on the incoming call's flow. Errors
        /// are logged and swallowed, and the player is removed from the manager only if it never
        /// became prepared.
        /// </summary>
        private async Task InitMohAsync(string musicFile)
        {
            MusicOnHoldPlayer mohPlayer = null;
            try
            {
                mohPlayer = IvrCallSessionManager.IvrEndpoint.IvrApplication.MusicOnHoldManager.GetOrCreateMusicOnHoldPlayer(musicFile);
                await mohPlayer.StartPlayAsync(InCall.Flow);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error playing MOH '{0}'. Ignoring", musicFile);
                if (mohPlayer != null && !mohPlayer.IsPrepared)
                {
                    IvrCallSessionManager.IvrEndpoint.IvrApplication.MusicOnHoldManager.StopAndRemovePlayer(mohPlayer);
                }
            }
        }

        /// <summary>
        /// Bridges CallEstablisher.RunAsync into a task of its own: a fault becomes an exception
        /// (t.Exception is an AggregateException), a cancellation becomes canceled, and anything
        /// else becomes true. A failure to construct or start the establisher also surfaces through
        /// the task instead of being thrown.
        /// </summary>
        public Task EstablishOutCallAsync(AudioVideoCall callToEstablish, string destUri, TimeSpan maxEstablishTime, CallEstablishOptions ceo, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            try
            {
                CallEstablisher ce = new CallEstablisher(this, callToEstablish, destUri, maxEstablishTime, ceo);
                ce.RunAsync(cancellationToken)
                .ContinueWith(t => 
                        {
                            if (t.Exception != null)
                            {
                                tcs.TrySetException(t.Exception);
                            }
                            else if (t.IsCanceled)
                            {
                                tcs.TrySetCanceled();
                            }
                            else
                            {
                                tcs.TrySetResult(true);
                            }
                        });
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error starting CallEstablisher");
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Loads the IVR for this session, tries to impersonate the caller, fills the session
        /// variables and starts the state machine. Any failure other than impersonation is wrapped
        /// in OperationFailureException, logged, and ends the call through Stop with
        /// IvrCallReceiveError; Start itself returns normally either way.
        /// </summary>
        public void Start()
        {
            Exception err = null;
            try
            {
                try
                {
                    Ivr.ServiceModel.Types.TableIvr tIvr = null;
                    try
                    {
                        tIvr = IvrEndpoint.GetDbIvr(this);
                    }
                    catch (Exception ex)
                    {
                        throw new OperationFailureException("Error getting IVR from DB", ex);
                    }

                    // A missing IVR or an IVR without a tree is treated as a failure.
                    if (tIvr == null || tIvr.IvrTree == null)
                    {
                        throw new OperationFailureException("Got null IVR");
                    }

                    // A failure to impersonate is only logged, and the IVR still runs.
                    try
                    {
                        IvrEndpoint.ImpersonateIncomingCall(this, tIvr.Name);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Failed to impersonate incoming SIP call");
                    }

                    // Session variables first exist here, before the state machine that receives
                    // them is built.
                    _sessionVars = new Dictionary<string, string>(20);
                    InitSessionVars();
                    try
                    {
                        var stateMachine = new Ivr.IvrTree.IvrStateMachine(this, tIvr.IvrTree, _sessionVars);
                        // The IVR name is recorded only after the state machine has been
                        // constructed successfully.
                        _ivrName = tIvr.Name;
                        OnChanged(new ProgressEventArgs(ProgressEventType.IvrStart, ProgressDataType.IvrName, tIvr.Name));

                        stateMachine.Start();
                    }
                    catch (Exception ex)
                    {
                        throw new OperationFailureException("Error configuring or starting IVR", ex);
                    }
                }
                catch (Exception ex)
                {
                    err = ex;
                    log.WarnException(ex, "'{0}' IVR error", _ivrCallSessionManager.IvrEndpoint.OwnerUri);
                }
            }
            finally
            {
                if (err != null)
                {
                    Stop(IvrReasons.IvrCallReceiveError, err.Message);
                }
            }
        }

        /// <summary>
        /// Terminates the incoming call without waiting; the returned task is discarded, so its
        /// outcome is not observed here.
        /// </summary>
        public void Stop(IvrReasons ivrReasonCode, string reason)
        {
            if (InCall != null)
            {
                _ = InCall.TerminateAsync(ivrReasonCode, reason);
            }
        }

        /// <summary>
        /// Starts the replacement; the continuation runs only when the task faults or is canceled
        /// and then ends the new incoming call with IvrB2bEstablishFail. A synchronous failure to
        /// start ends it with IvrB2bStartFail.
        /// </summary>
        public void HandleInviteWithReplacesViaB2b(CallReceivedEventArgs<AudioVideoCall> avCallArgs)
        {
            try
            {
                HandleInviteWithReplacesViaB2bAsync(avCallArgs)
                    .ContinueWith(t => 
            {
                string msg;
                if (t.Exception != null)
                {
                    msg = "B2B establish and replace fail";
                    log.WarnException(t.Exception, msg);
                }
                else
                {
                    msg = "B2B establish and replace canceled (?)";
                    log.Warn(msg);
                }

                avCallArgs.Call.TerminateAsync(IvrReasons.IvrB2bEstablishFail, msg);
            }, TaskContinuationOptions.NotOnRanToCompletion);
            }
            catch (Exception ex)
            {
                string msg = "Error starting b2b call";
                log.WarnException(msg, ex);
                avCallArgs.Call.TerminateAsync(IvrReasons.IvrB2bStartFail, msg);
            }
        }

        private bool _wasB2bEstablished;
        /// <summary>
        /// Chooses the leg to bridge to the new incoming call, then impersonates that leg's remote
        /// party where possible and establishes a new B2B session between the new call and that
        /// leg.
        /// </summary>
        private async Task HandleInviteWithReplacesViaB2bAsync(CallReceivedEventArgs<AudioVideoCall> avCallArgs)
        {
            var callToReplace = _establishedCallToReplaceViaB2b;
            var callRequestedToReplace = avCallArgs.CallToBeReplaced;
            // Cleared before any check can throw, so the stored call is used at most once.
            _establishedCallToReplaceViaB2b = null;
            if (callToReplace == null)
            {
                if (_b2bSession == null || _b2bSession.B2bCall == null)
                {
                    throw new OperationFailureException("Unknown call to replace for incoming call");
                }

                // The INVITE names the leg it replaces, and the other leg is the one to keep:
                // replacing Call1 bridges the new call to Call2, and the reverse also holds.
                if (callRequestedToReplace == _b2bSession.B2bCall.Call1)
                {
                    callToReplace = (AudioVideoCall)_b2bSession.B2bCall.Call2;
                }
                else if (callRequestedToReplace == _b2bSession.B2bCall.Call2)
                {
                    callToReplace = (AudioVideoCall)_b2bSession.B2bCall.Call1;
                }
                else
                {
                    throw new OperationFailureException("Cannot find call to replace in existing B2B");
                }
            }

            // Ties the new incoming call to this session so it can be found through its
            // ApplicationContext.
            SaveSession(avCallArgs.Call);

            // The local participant of the kept leg's conversation is passed to the new B2B
            // session.
            var replaceCall_local_participant = callToReplace.Conversation.LocalParticipant;

            var conv = avCallArgs.Call.Conversation;
            // Impersonation needs an established conversation on an application endpoint and a
            // known remote participant on the kept leg; a failure here is only logged.
            if (conv.State == ConversationState.Established &&
                conv.Endpoint is ApplicationEndpoint &&
                callToReplace.RemoteEndpoint != null &&
                callToReplace.RemoteEndpoint.Participant != null)
            {
                var remote = callToReplace.RemoteEndpoint.Participant;

                try
                {
                    log.Info("Impersonating incoming call as '{0}', '{1}', '{2}'", remote.Uri, remote.PhoneUri, remote.DisplayName);
                    // Impersonate call with caller details.
                    conv.Impersonate(remote.Uri, remote.PhoneUri, remote.DisplayName);
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Failed to impersonate incoming call");
                }
            }

            var b2bSession = new B2bSession(this, avCallArgs.Call, replaceCall_local_participant);
            await b2bSession.EstablishAsync(callToReplace);

            // Set only after EstablishAsync completes without throwing.
            _wasB2bEstablished = true;
        }

        /// <summary>
        /// Returns the synthesizer for the incoming call or for the current outgoing call and
        /// creates it on first use. Outgoing synthesizers are keyed by call, so a new current out
        /// call gets a new one. An empty voiceName keeps the current voice.
        /// </summary>
        public AsyncSpeechSynthsizer GetOrInitSpeechSynthesizer(string voiceName, bool isOutCall)
        {
            if (voiceName == null)
            {
                throw new ArgumentNullException("GetOrInitSpeechSynthesizer:voiceName");
            }

            AudioVideoCall call = isOutCall ? _currentOutCall : _inCall;
            if (call == default(AudioVideoCall))
            {
                throw new ArgumentException($"Null call for isOutCall: {isOutCall}");
            }

            // The whole lookup and creation runs under the lock, so two callers cannot create two
            // synthesizers for the same call.
            lock(_asyncSpeechSynthsizerLock)
            { 
                AsyncSpeechSynthsizer ass = null;
                if (isOutCall)
                {
                    _outcallAsyncSpeechSynthsizerDict.TryGetValue(call, out ass);
                }
                else
                {
                    ass = _inCallAsyncSpeechSynthsizer;
                }

                if (ass == null)
                {
                    try
                    {
                        AudioVideoFlow flw = call.Flow;
                        if (flw == null)
                        {
                            throw new InvalidOperationException("Cannot create AsyncSpeechSynthsizer for null flow");
                        }

                        // The connector is attached to the call's flow and started before the
                        // synthesizer writes into its stream in the connector's audio format.
                        SpeechSynthesisConnector speechConnector = new SpeechSynthesisConnector();

                        // Get the output flow and connect the speech connector to the flow
                        speechConnector.AttachFlow(flw);
                        // Start the connector so it's ready to provide media
                        speechConnector.Start();

                        ass = new AsyncSpeechSynthsizer();
                        WeakReferenceTracker.Add(ass, "AsyncSpeechSynthsizer", _Id);

                        // Set the prompt voice
                        if (voiceName != string.Empty)
                        {
                            ass.SelectVoice(voiceName);
                        }

                        // Set the speech output to the output stream of the speech connector
                        ass.SetOutputToAudioStream(speechConnector.Stream, AudioFormats.FromAudioFormat(speechConnector.AudioFormat));
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Error initializing AsyncSpeechSynthsizer");
                        // Creation errors are logged and rethrown, and nothing is cached, so the
                        // next call tries again.
                        throw ex;
                    }

                    // Cached only after every setup step has succeeded.
                    if (isOutCall)
                    {
                        _outcallAsyncSpeechSynthsizerDict.Add(call, ass);
                    }
                    else
                    {
                        _inCallAsyncSpeechSynthsizer = ass;
                    }
                }
                else if (voiceName != string.Empty && voiceName != ass.VoiceName)
                {
                    // Set the prompt voice
                    ass.SelectVoice(voiceName);
                }

                return ass;
            }
        }

        /// <summary>
        /// Removes an outgoing call's synthesizer from the dictionary under the lock; the incoming
        /// one is read without the lock. Any connector on the flow is detached and disposed even if
        /// no synthesizer was found.
        /// </summary>
        private void CleanupSpeechSynthesizer(AudioVideoCall avCall)
        {
            AsyncSpeechSynthsizer ass;
            if (avCall == _inCall)
            {
                ass = _inCallAsyncSpeechSynthsizer;
            }
            else
            {
                lock (_asyncSpeechSynthsizerLock)
                {
                    if (_outcallAsyncSpeechSynthsizerDict.TryGetValue(avCall, out ass))
                    {
                        _outcallAsyncSpeechSynthsizerDict.Remove(avCall);
                    }
                }
            }

            var flw = avCall.Flow;
            if (flw != null)
            {
                SpeechSynthesisConnector conn = flw.SpeechSynthesisConnector;
                if (conn != null)
                {
                    conn.DetachFlow();
                    conn.Dispose();
                }
            }

            if (ass != null)
            {
                ass.Dispose();
            }
        }

        /// <summary>
        /// Fills caller and callee variables from the received call and skips null or empty values.
        /// CallerPhone strips a "tel:" prefix in any letter case, so "tel:1234" gives "1234". The
        /// user parts come from URIs that parse as SIP URIs, and CallStartTime is always set.
        /// </summary>
        private void InitSessionVars()
        {
            CallReceivedEventArgs<AudioVideoCall> args = _callArgs;

            AddNonNullOrEmpty(_sessionVars, "CallerUri", args.RemoteParticipant.Uri);
            AddNonNullOrEmpty(_sessionVars, "CallerPhoneUri", args.RemoteParticipant.PhoneUri);
            var cpu = args.RemoteParticipant.PhoneUri;
            if (cpu != null && cpu.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
            {
                AddNonNullOrEmpty(_sessionVars, "CallerPhone", cpu.Substring(4));
            }
            AddNonNullOrEmpty(_sessionVars, "CallerName", args.RemoteParticipant.DisplayName);

            if (SipUriParser.TryParse(args.RemoteParticipant.Uri, out var callerSipUri))
            {
                AddNonNullOrEmpty(_sessionVars, "CallerUser", callerSipUri.User);
            }

            AddNonNullOrEmpty(_sessionVars, "CalleeUri", args.Call.Conversation.LocalParticipant.Uri);
            AddNonNullOrEmpty(_sessionVars, "CalleePhoneUri", args.Call.Conversation.LocalParticipant.PhoneUri);
            AddNonNullOrEmpty(_sessionVars, "CalleeName", args.Call.Conversation.LocalParticipant.DisplayName);

            if (SipUriParser.TryParse(args.Call.Conversation.LocalParticipant.Uri, out var calleeSipUri))
            {
                AddNonNullOrEmpty(_sessionVars, "CalleeUser", calleeSipUri.User);
            }

            _sessionVars["CallStartTime"] = _startTime.ToUniversalTime().ToString("u");
        }

        /// <summary>
        /// Uses Add, so a repeated key would throw; InitSessionVars adds each key once to a newly
        /// created dictionary.
        /// </summary>
        private static void AddNonNullOrEmpty(Dictionary<string, string> sessionVars, string key, string val)
        {
            if (!string.IsNullOrEmpty(val))
            {
                sessionVars.Add(key, val);
            }
        }

        /// <summary>
        /// Records the event and its time before notifying subscribers, so CallStatusArgs already
        /// shows the latest event inside a handler. The event is copied to a local so the null
        /// check and the call use the same delegate.
        /// </summary>
        public void OnChanged(ProgressEventArgs args)
        {
            _callStatusProgressArgs = args;
            _callStatusTime = DateTime.Now;

            var currentChanged = Changed;
            if (currentChanged != null)
            {
                currentChanged(this, new IvrSessionProgressEventArgs(this, args));
            }
        }

        /// <summary>
        /// The node is recorded so the node name, id and type properties can report the IVR's
        /// current position.
        /// </summary>
        public void UpdateCurrentIvrNode(Ivr.IvrTree.IvrNode ivrNode)
        {
            _currentNodeName = ivrNode.Name;
            _currentNodeId = ivrNode.Id;
            _currentNodeType = ivrNode.NodeType;
        }

        /// <summary>
        /// SessionTerminatedHandler waits for this task before it raises the Terminated progress
        /// event.
        /// </summary>
        public void SetCallToAgentsTask(Task task)
        {
            _callToAgentsTask = task;
        }

        /// <summary>
        /// Subscribes first and then requires Established, so a termination can't slip in between
        /// check and subscription; a call that is not established is unsubscribed and rejected. An
        /// earlier out call may be replaced only while it is Terminating or Terminated.
        /// </summary>
        public void SetOutCall(AudioVideoCall outCall)
        {
            if (outCall == null)
            {
                throw new ArgumentNullException("outCall");
            }

            outCall.StateChanged += outCall_StateChanged;
            if (outCall.State != CallState.Established)
            {
                outCall.StateChanged -= outCall_StateChanged;
                throw new ArgumentException("new outCall is not established");
            }

            if (_currentOutCall != null)
            {
                var state = _currentOutCall.State;
                switch (state)
                {
                    case CallState.Terminating:
                    case CallState.Terminated:
                        //ok
                        break;
                    default:
                        throw new InvalidOperationException(string.Format("Cannot set a new outgoing call because an existing out call exists in state: '{0}'", state));
                }
            }
            _currentOutCall = outCall;
        }

        /// <summary>
        /// When the outgoing call terminates, its handler is removed and its synthesizer and
        /// connector are released.
        /// </summary>
        private void outCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                AudioVideoCall call = sender as AudioVideoCall;
                call.StateChanged -= outCall_StateChanged;
                CleanupSpeechSynthesizer(call);
            }
        }

        /// <summary>
        /// Finds the session through the ApplicationContext of the call being replaced. When there
        /// is no call to replace, it returns false with a null session; when the context is not a
        /// session, for example after CleanupApplicationContext cleared it, it logs an error and
        /// returns false.
        /// </summary>
        public static bool TryGetSessionWithCallToReplaceViaB2b(CallReceivedEventArgs<AudioVideoCall> callArgs, out AvCallReceiveSession session)
        {
            session = null;
            if (callArgs.CallToBeReplaced == null)
            {
                return false;
            }

            session = callArgs.CallToBeReplaced.ApplicationContext as AvCallReceiveSession;
            if (session != null)
            {
                return true;
            }

            log.Error("Got incoming call with CallToBeReplaced without our ApplicationContext");

            return false;
        }
    }
}
