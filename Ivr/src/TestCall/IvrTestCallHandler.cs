/*
 * Runs one automated test call into the IVR. It places an audio/video call from the system
 * application endpoint to the IVR's SIP URI, optionally impersonating a user, and listens to the
 * static AvCallReceiveSession.Changed progress stream to find the IVR session that answered. Once
 * the incoming call's SIP call id matches the test call, each progress event of that session is
 * timestamped into a TestCallResult, which is published to the application's
 * TestCallResultCollection. Each time the IVR starts DTMF recognition, the next entry parsed from
 * the DTMF string is sent as a tone, and each established call leg, including one received by
 * transfer, is recorded to a numbered WMA file in a per-session folder. StartTestCall must come
 * first because it runs Init, which wires all of this up; an IVR Terminated event or an explicit
 * call ends the test through Dispose, whose cleanup runs once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration.AudioVideo;
using NLog;
using Ivr.Platform;
using System.IO;
using System.Threading;
using Ivr.ProgressEvent;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Ivr.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using Ivr.ServiceModel;
using Ivr.Common;

namespace Ivr.TestCall
{
    /// <summary>
    /// Instances are single-use: Init runs inside StartTestCall and Dispose cleans up only once, so
    /// a new test needs a new handler.
    /// </summary>
    class IvrTestCallHandler : IDisposable
    {
        /// <summary>
        /// Raised with the IVR session id when the IVR reports the incoming leg of this test call;
        /// _sessionId is stored for later event matching only inside that raise, so only while
        /// there is a subscriber.
        /// </summary>
        public event EventHandler<SessionIdEventArgs> SessionIdRecieved;

        /// <summary>
        /// Relative path, so recordings go under the process's current working directory.
        /// </summary>
        public const string RecordingRootDir = "TestCallRecordings";
        /// <summary>
        /// HandleDirs deletes the oldest session folder once this many folders exist.
        /// </summary>
        public const int MaxFolders = 10;
        private static Logger log = LogManager.GetCurrentClassLogger();
        private Application _application;
        private AudioVideoCall _testCall;
        private ApplicationEndpoint _appEndpointCaller;
        private string _ivrSipUri;
        private string _impersonateUserSipUri;
        private string _impersonateUserTelUri;
        private string _impersonateUserDisplayName;
        private bool _isImpersonate;
        private string _dtmfString;
        private List<string> _dtmfList;
        private ToneController _toneController;
        /// <summary>
        /// Number of the next recording file, so the first file is 1.wma; read and advanced under
        /// _syncRoot.
        /// </summary>
        int _fileNameIndex = 1;
        private string _sessionId;
        private TestCallResult _result;
        private AudioVideoCall _newTempTransferCall;
        TestCallTrigger _testCallTriger;
        /// <summary>
        /// Guards _dtmfList, _fileNameIndex, the result's lists and the moving of the tone
        /// controller, because call, flow and progress events arrive on different threads.
        /// </summary>
        private object _syncRoot;
        private TaskCompletionSource<bool> _tcs;
        /// <summary>
        /// Static, so it is shared by all handlers; Dispose resets it to 0.
        /// </summary>
        public static int IsTestRunning = 0;
        /// <summary>
        /// Set to 1 by the first Dispose through Interlocked.Exchange; later calls see 1 and skip
        /// cleanup.
        /// </summary>
        private int _isDisposed = 0;

        public TestCallResult TestCallResult
        {
            get { return _result; }
        }

        /// <summary>
        /// Only stores settings; nothing touches the platform until StartTestCall runs Init.
        /// </summary>
        public IvrTestCallHandler(Application application, TestCallTrigger testCallTriger, string ivrSipUri, string impersonateUserSipUri, string impersonateUserTelUri, string impersonateUserDisplayName, bool isImpersonate, string dtmfString)
        {
            _application = application;
            _ivrSipUri = ivrSipUri; 
            _impersonateUserSipUri = impersonateUserSipUri;
            _impersonateUserTelUri = impersonateUserTelUri;
            _impersonateUserDisplayName = impersonateUserDisplayName; 
            _isImpersonate = isImpersonate;
            _tcs = new TaskCompletionSource<bool>();
            _dtmfString = dtmfString;
            _syncRoot = new object();
            _testCallTriger = testCallTriger;
            _dtmfList = new List<string>();
        }

        private void Init()
        {
            // The test call is placed from the system application endpoint, while the IVR answers
            // on one of the call-receive endpoints.
            AppEndpointBase systemApp = _application.LyncPlatform.IvrEndpointMgr.GetSystemAppEndpoint();
            if (systemApp == null)
            {
                throw new InvalidOperationException("No application endpoint found");
            }
            
            _appEndpointCaller = systemApp.GetApplicationEndpoint();
            var callReceiveEndPoints = _application.LyncPlatform.IvrEndpointMgr.GetCallReceiveEndpoints();
            if (string.IsNullOrEmpty(_ivrSipUri))
            {
                throw new Exception("sip uri is null or empty");
            }
            CallReceiveEndpointBase callReceiveEndPoint;
            if (_appEndpointCaller != null && callReceiveEndPoints != null && callReceiveEndPoints.Count() > 0)
            {
                // OwnerUri is compared with the target URI case-insensitively; only whether a
                // match exists is used afterwards.
                callReceiveEndPoint = callReceiveEndPoints.Where(a => a.OwnerUri.ToLower() == _ivrSipUri.ToLower()).FirstOrDefault();
            }
            else
            {
                throw new Exception("_appEndpointCaller is null or no user endpoints");
            }

            if (callReceiveEndPoint != null)
            {
                _result = new TestCallResult() { CallDestination = _ivrSipUri, CallerSipUri = _impersonateUserSipUri, CallerTelUri = _impersonateUserTelUri, TestDuration = 60000};
                _toneController = new ToneController();
                _testCall = CreateNewCall();
                // This is a static event that delivers the progress of every IVR session, so the
                // handler filters by call id and session id; Dispose removes the subscription.
                AvCallReceiveSession.Changed += AvCallReceiveSession_Changed;
                HookCallEvents(_testCall);
                // Prunes old recording folders before this test adds its own.
                HandleDirs();
                ParseDtmfString();
            }
            else
            {
                string msg = string.Format("User Endpoint with sip uri '{0}' doesn't exist", _ivrSipUri);
                log.Warn(msg);
                throw new ArgumentException(msg);
            }
        }

        /// <summary>
        /// Turns the DTMF string into one list entry per tone, where a ',' entry means a one-second
        /// pause in PressTone. Each leading comma becomes a pause. After that, a single comma only
        /// separates tones and is dropped, and each further consecutive comma adds a pause.
        /// Example: ',,12,,3' gives [',', ',', '1', '2', ',', '3'].
        /// </summary>
        private void ParseDtmfString()
        {
            if (!string.IsNullOrEmpty(_dtmfString))
            {
                bool hasComma = false;
                if (_dtmfString.StartsWith(","))
                {
                    int i = 0;
                    for (int j = 0; j < _dtmfString.Length; j++)
                    {
                        if (_dtmfString[j] == ',')
                        {
                            _dtmfList.Add(_dtmfString[j].ToString());
                        }
                        else
                        {
                            i = j;
                            break;
                        }
                    }

                    // Drops the leading commas already added, so the loop below starts at the
                    // first tone.
                    _dtmfString = _dtmfString.Substring(i);
                }

                foreach (var ch in _dtmfString)
                {
                    if (ch.Equals(','))
                    {
                        // hasComma means the previous character was a comma, so only the second
                        // and later commas in a run are kept.
                        if (hasComma)
                        {
                            _dtmfList.Add(ch.ToString());
                        }
                        else
                        {
                            hasComma = true;
                        }
                    }
                    else
                    {
                        _dtmfList.Add(ch.ToString());
                        hasComma = false;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the number of session folders bounded. When MaxFolders or more exist, exactly one
        /// is deleted recursively: the folder with the oldest last-write time. With 10 folders
        /// present, one is removed, leaving 9 before CreateFileName adds this session's folder.
        /// Errors are logged and rethrown, so Init fails.
        /// </summary>
        private void HandleDirs()
        {
            try
            {
                if (!Directory.Exists(RecordingRootDir))
                {
                    Directory.CreateDirectory(RecordingRootDir);
                }
               var dirs = Directory.GetDirectories(RecordingRootDir);
               if (dirs.Length >= MaxFolders)
               {
                   log.Debug("Number of dirs in Dir '{0}' is bigger or equal to max number {1} ", RecordingRootDir, MaxFolders);

                   string dirToDelete = null;
                   // Starting from the current time lets any folder written earlier be chosen; the
                   // earliest one wins.
                   DateTime lastWriteTime = DateTime.Now;
                   foreach (var d in dirs)
                   {
                       // Skips entries removed after the listing was taken.
                       if (Directory.Exists(d))
                       {
                           DateTime dirWriteTime = Directory.GetLastWriteTime(d);
                           if (dirWriteTime < lastWriteTime)
                           {
                               lastWriteTime = dirWriteTime;
                               dirToDelete = d;
                           }
                       }
                   }
                   if (!string.IsNullOrEmpty(dirToDelete))
                   {
                       log.Debug("Deleting dir '{0}'", dirToDelete);
                       Directory.Delete(dirToDelete, true);
                   }
               }
            }
            catch (Exception e)
            {
                string msg = "error in HandleDirs";
                log.ErrorException(msg, e);
                throw e;
            }
        }

        /// <summary>
        /// The same handlers are attached to each call leg, the original and any transferred one;
        /// UnHookCallEvents reverses this.
        /// </summary>
        private void HookCallEvents(AudioVideoCall call)
        {
            log.Debug("call '{0}' starting HookCallEvents", call.CallId);
            if (call != null)
            {
                call.StateChanged += _testCall_StateChanged;
                call.AudioVideoFlowConfigurationRequested += _testCall_AudioVideoFlowConfigurationRequested;
                // if transfer occurs we have to hook to stateChanged event of transferd call
                call.TransferReceived += call_TransferReceived;
            }
        }

        private void UnHookCallEvents(AudioVideoCall call)
        {
            log.Debug("call '{0}' starting UnHookCallEvents", call.CallId);
            if (call != null)
            {
                call.StateChanged -= _testCall_StateChanged;
                call.AudioVideoFlowConfigurationRequested -= _testCall_AudioVideoFlowConfigurationRequested;
                // if transfer occurs we have to hook to stateChanged event of transferd call
                call.TransferReceived -= call_TransferReceived;
            }
        }

        /// <summary>
        /// Cleanup runs in this order: stop the trigger's timer, terminate established calls, clear
        /// the running flag, mark the result final with its finish time, and leave the static
        /// progress event. Exceptions are logged as warnings and not rethrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                // The atomic swap makes cleanup run once, even when the Terminated progress event
                // and another caller dispose at the same time.
                if(Interlocked.Exchange(ref _isDisposed, 1) == 0)
                {
                    log.Debug("Dispose 'IvrTestCallHandler' started");

                    _testCallTriger.CleanTimer();
                    DisconnectCalls();

                    IsTestRunning = 0;

                    if (_result != null)
                    {
                        // Marks the published result complete; AvCallReceiveSession_Changed sets
                        // it to false while the test is still open.
                        _result.IsFinal = true;
                        _result.FinishTime = DateTime.Now;
                    }

                    AvCallReceiveSession.Changed -= AvCallReceiveSession_Changed;

                    log.Debug("Dispose 'IvrTestCallHandler' finished successfully");
                }
                else
                {
                    log.Debug("test already dospsed its resources");
                }
                
            }
            catch(Exception e)
            {
                string msg = "Error in Dispose";
                log.WarnException(msg, e);
            }
        }

        /// <summary>
        /// When the IVR transfers the test call, the transfer is accepted and the new leg is
        /// established; that leg replaces _testCall only once it reaches Established. Failures are
        /// logged, not rethrown.
        /// </summary>
        void call_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            try
            {
                log.Debug("transfer received. '{0}' ======> '{1}' ", e.TransferredBy, e.TransferDestination);
                // Accepting with null uses default options; the returned call is not yet
                // connected.
                _newTempTransferCall = e.Accept(null);
                _newTempTransferCall.StateChanged += _newTempTransferCall_StateChanged;
                _newTempTransferCall.EstablishAsync().ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.WarnException("error in EstablishTranferCallAsync", t.Exception);
                    }
                    else
                    {
                        log.Debug("EstablishTranferCallAsync finished successfully");
                    }
                });
            }
            catch(Exception ex)
            {
                string msg = "error in call_TransferReceived";
                log.WarnException(msg, ex);
            }
        }

        /// <summary>
        /// When the transferred leg reaches Established, it becomes _testCall, the tone controller
        /// moves to its flow, a new numbered recording starts, the normal call handlers are hooked,
        /// and this handler unsubscribes itself so it runs once per transfer.
        /// </summary>
        void _newTempTransferCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall tempCall = sender as AudioVideoCall;
            log.Debug("transferCall state changed '{0}' =====> '{1}'. Reason: '{2}' ", e.PreviousState, e.State, e.TransitionReason);

            if (e.State == CallState.Established)
            {
                _testCall = tempCall;
                // The tone controller is detached from the old leg's flow before it is attached to
                // the new leg's flow.
                lock (_syncRoot)
                {
                    _toneController.DetachFlow();
                    _toneController.AttachFlow(_testCall.Flow);
                }
                log.Debug("Start recording call '{0}'", _testCall.CallId);
                StartRecording();
                HookCallEvents(_testCall);
                _newTempTransferCall.StateChanged -= _newTempTransferCall_StateChanged;
            }

        }

        /// <summary>
        /// Each flow of a hooked call is watched, so the tone controller follows the flow that is
        /// active.
        /// </summary>
        void _testCall_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            e.Flow.StateChanged += audioVideoFlow_StateChanged;
        }

        void audioVideoFlow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            AudioVideoFlow avFlow = sender as AudioVideoFlow;
            log.Debug("Test call flow state changed: '{0}' =====> '{1}'", e.PreviousState, e.State);

            // The controller is attached when the flow becomes Active and detached when it
            // terminates; the handler then unsubscribes from that flow.
            if (e.State == MediaFlowState.Active)
            {
                _toneController.AttachFlow(avFlow);
            }
            else if (e.State == MediaFlowState.Terminated)
            {
                _toneController.DetachFlow(); 
                avFlow.StateChanged -= audioVideoFlow_StateChanged;
            }
        }

        /// <summary>
        /// Each recording has its own Recorder; when it stops, the recorder unsubscribes and
        /// releases its flow and file sink.
        /// </summary>
        void recorder_StateChanged(object sender, RecorderStateChangedEventArgs e)
        {
            Recorder recorderObj = sender as Recorder;
            log.Debug("recorder state changed '{0}' =====> '{1}'", e.PreviousState, e.State);
            if (e.State == RecorderState.Stopped)
            {
                log.Debug("cleaning recorder");               
                recorderObj.StateChanged -= recorder_StateChanged;
                recorderObj.DetachFlow();
                recorderObj.RemoveSink(); 
            }
        }

        /// <summary>
        /// Records the current _testCall flow to the next numbered file and adds the file's full
        /// path to the result. Any failure is logged and swallowed, so the test goes on without
        /// that recording.
        /// </summary>
        void StartRecording()
        {
            try
            {
                Recorder recorder = new Recorder();
                recorder.StateChanged += recorder_StateChanged;
                string fileName = CreateFileName();
                string fullPath = Path.GetFullPath(fileName);
                _result.RecordedAudioFiles.Add(fullPath);
                WmaFileSink wmaFileSink = new WmaFileSink(fileName);
                wmaFileSink.EncodingFormat = WmaEncodingFormat.Pcm16Khz;
                recorder.SetSink(wmaFileSink);
                recorder.AttachFlow(_testCall.Flow);
                recorder.Start();
            }
            catch (Exception e)
            {
                string msg = "error in StartRecording";
                log.ErrorException(msg, e);
            }
        }

        /// <summary>
        /// Builds the path TestCallRecordings/session/n.wma, with ':' in the session id replaced by
        /// '.', and creates the folder if it is missing. Example: session 'a:b' gives
        /// TestCallRecordings/a.b/1.wma, and a transferred leg then gives 2.wma. It needs
        /// _sessionId; while that is null, Replace throws and the exception is logged and rethrown
        /// to StartRecording.
        /// </summary>
        string CreateFileName()
        {
            try
            {
                string safeFileName = _sessionId.Replace(':', '.');
                string dirPath = Path.Combine(RecordingRootDir, safeFileName);
                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }
                string fileName = null;
                lock (_syncRoot)
                {
                    // Reading and incrementing the index under the lock gives each caller a
                    // distinct number.
                    fileName = Path.Combine(dirPath, _fileNameIndex + ".wma");
                    _fileNameIndex++;
                }

                return fileName;
            }
            catch (Exception e)
            {
                string msg = "error in CreateFileName";
                log.ErrorException(msg, e);
                throw e;
            }
        }

        /// <summary>
        /// Filters the shared IVR progress stream down to this test. A NewIncoming event whose SIP
        /// call id equals the test call's id identifies the IVR session: the session id is
        /// captured, the result is published to the application's collection, and the calls are
        /// disconnected if publishing fails. Later events are matched by session id:
        /// DtmfStartRecognize sends the next tone, Terminated ends the test, and any other event is
        /// only recorded. Exceptions, including the ArgumentExceptions from PressTone, are logged
        /// and their messages added to the result's Errors.
        /// </summary>
        void AvCallReceiveSession_Changed(object sender, IvrSessionProgressEventArgs e)
        {
            try
            {
                object callId;
                if (e.EventData.EventType == ProgressEventType.NewIncoming && e.EventData.EventData.TryGetValue(ProgressDataType.SipCallId, out callId))
                {
                    var callIdString = callId as string;
                    // Incoming events for other calls are ignored.
                    if (!string.IsNullOrEmpty(callIdString) && callIdString.Equals(_testCall.CallId))
                    {
                        EventHandler<SessionIdEventArgs> handler = SessionIdRecieved;
                        if (handler != null)
                        {
                            SessionIdEventArgs args = new SessionIdEventArgs();
                            args.SessionId = e.SessionId;
                            _sessionId = e.SessionId;
                            handler(this, args);
                        }


                        // The result goes into the collection while still open; Dispose later
                        // marks it final.
                        _result.IsFinal = false;
                        AddToResult(e);
                        // SetResult returns false when the collection fails to store the entry,
                        // for example because the session id is already stored; the test is then
                        // stopped by disconnecting.
                        if (!_application.TestCallResultCollection.SetResult(e.SessionId, _result))
                        {
                            DisconnectCalls();
                        }
                    }
                    else if (string.IsNullOrEmpty(callIdString))
                    {
                        string errMsg = string.Format("call id is null or empty");
                        log.Warn(errMsg);
                        throw new ArgumentException(errMsg);
                    }
                }
                else if (e.EventData.EventType == ProgressEventType.DtmfStartRecognize && _sessionId == e.SessionId)
                {
                    AddToResult(e);
                    PressTone();
                }
                else if (e.EventData.EventType == ProgressEventType.Terminated && _sessionId == e.SessionId)
                {
                    AddToResult(e);
                    // Pauses the event thread for three seconds before Dispose disconnects the
                    // calls and marks the result final.
                    Thread.Sleep(3000);
                    Dispose();
                }
                else if (!string.IsNullOrEmpty(_sessionId) && _sessionId == e.SessionId)
                {
                    AddToResult(e);
                }
            }
            catch (Exception ex)
            {
                log.WarnException("error in AvCallReceiveSession_Changed", ex);
                lock (_syncRoot)
                {
                    _result.Errors.Add(ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends the next tone for one DTMF recognition prompt. A ',' entry waits one second and
        /// takes the following entry, repeating through consecutive commas, then sends the first
        /// non-comma entry; so [',', ',', '5'] waits two seconds and sends 5. '#' and '*' map to
        /// Pound and Star, and any other entry must parse as an integer. Problems are reported
        /// through WarnMsg, which throws.
        /// </summary>
        private void PressTone()
        {
            if (_toneController != null)
            {
                if (_dtmfList != null && _dtmfList.Count > 0)
                {
                    string dtmf = GetDtmfFromList();
                    if (!string.IsNullOrEmpty(dtmf))
                    {
                        if (dtmf == "#")
                        {
                            ToneId toneId = ToneId.Pound;
                            log.Debug("send tone '{0}'", toneId);
                            _toneController.Send(toneId);
                        }
                        else if (dtmf == "*")
                        {
                            ToneId toneId = ToneId.Star;
                            log.Debug("send tone '{0}'", toneId);
                            _toneController.Send(toneId);
                        }
                        else if (dtmf == ",")
                        {
                            System.Threading.Thread.Sleep(1000);
                            dtmf = GetDtmfFromList();
                            // If the list runs out while pauses are being skipped, GetDtmfFromList
                            // throws and AvCallReceiveSession_Changed records the error.
                            while (dtmf == ",")
                            {
                                System.Threading.Thread.Sleep(1000);
                                dtmf = GetDtmfFromList();
                            }
                            if (dtmf == "#")
                            {
                                ToneId toneId = ToneId.Pound;
                                log.Debug("send tone '{0}'", toneId);
                                _toneController.Send(toneId);
                            }
                            else if (dtmf == "*")
                            {
                                ToneId toneId = ToneId.Star;
                                log.Debug("send tone '{0}'", toneId);
                                _toneController.Send(toneId);
                            }
                            else
                            {
                                int toneNumber;

                                // Entries are single characters, so this accepts digits 0 to 9;
                                // letters and other symbols fail and are reported.
                                if(int.TryParse(dtmf, out toneNumber))
                                {
                                    log.Debug("send tone '{0}'", toneNumber);
                                    _toneController.Send(toneNumber);
                                }
                                else
                                {
                                    string errMsg = string.Format("illegal dtmf '{0}'", dtmf);
                                    WarnMsg(errMsg);
                                }
                            }
                        }
                        else
                        {
                            int toneNumber;

                            if (int.TryParse(dtmf, out toneNumber))
                            {
                                log.Debug("send tone '{0}'", toneNumber);
                                _toneController.Send(toneNumber);
                            }
                            else
                            {
                                string errMsg = string.Format("illegal dtmf '{0}'", dtmf);
                                WarnMsg(errMsg);
                            }
                        }
                    }
                    else
                    {
                        string errMsg = string.Format("dtmf is null or empty");
                        WarnMsg(errMsg);
                    }
                }
                else
                {
                    string errMsg = string.Format("dtmfList is empty");
                    WarnMsg(errMsg);
                }
            }
            else
            {
                string errMsg = string.Format("toneController is null");
                WarnMsg(errMsg);
            }
        }

        /// <summary>
        /// Takes and removes the first entry under the lock; the list indexer throws on an empty
        /// list, so PressTone checks Count before its first take.
        /// </summary>
        private string GetDtmfFromList()
        {
            string retVal;
            lock (_syncRoot)
            {
                retVal = _dtmfList[0];
                _dtmfList.RemoveAt(0);
            }

            return retVal;
        }

        /// <summary>
        /// Stops the trigger's timer if a trigger was supplied.
        /// </summary>
        void FinishAndClean()
        {
            if (_testCallTriger != null)
            {
                _testCallTriger.CleanTimer();
            }
        }

        /// <summary>
        /// Each recorded event is stamped with local time on arrival, and the result's SessionId is
        /// overwritten with the event's session id, under the lock because events come from other
        /// threads.
        /// </summary>
        void AddToResult(IvrSessionProgressEventArgs e)
        {
            EventDataAndTime eventDataAndTime = new EventDataAndTime();
            eventDataAndTime.TimeOccurred = DateTime.Now;
            eventDataAndTime.IvrSessionProgressEventArgs = e;
            lock (_syncRoot)
            {
                _result.SessionId = e.SessionId;
                _result.Data.Add(eventDataAndTime);
            }
        }

        /// <summary>
        /// Logs and then throws, so each warning in PressTone aborts that tone and reaches the
        /// result's Errors through the catch in AvCallReceiveSession_Changed.
        /// </summary>
        private void WarnMsg(string errMsg)
        {
            log.Warn(errMsg);
            throw new ArgumentException(errMsg);
        }

        /// <summary>
        /// Runs Init synchronously, then starts dialing the IVR. The returned task faults if Init
        /// throws or the call cannot be established, and it completes with true once the call is
        /// established; everything after that is driven by the handler's events.
        /// </summary>
        public Task StartTestCall()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            try
            {
                Init();
                log.Debug("Starting test call from '{0}' ", _ivrSipUri);
                _testCall.EstablishAsync(_ivrSipUri, new CallEstablishOptions()).ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            // Flatten unwraps nested aggregates, so the first underlying error can
                            // be checked for a SIP failure response.
                            Exception ex = t.Exception.Flatten().InnerException;
                            string msg = string.Format("error in establishing test call from '{0}'", _ivrSipUri);
                            if (ex is FailureResponseException)
                            {
                                (ex as FailureResponseException).WarnException(msg);
                            }
                            else
                            {
                                log.WarnException(msg, t.Exception);
                            }
                            // The task receives the whole aggregate exception, not only the
                            // unwrapped one.
                            tcs.TrySetException(t.Exception);
                        }
                        else
                        {
                            tcs.TrySetResult(true);

                        }
                    });
            }
            catch (Exception e)
            {
                log.ErrorException(string.Format("error in StartTestCall, caller '{0}'", _ivrSipUri), e);
                tcs.TrySetException(e);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Shared by the original leg and transferred legs: reaching Established starts a
        /// recording, and termination unhooks the leg that raised the event, which may no longer be
        /// _testCall.
        /// </summary>
        void _testCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            AudioVideoCall call = sender as AudioVideoCall;
            log.Debug("Test call state changed: '{0}' =====> '{1}'", e.PreviousState, e.State);
            if (e.State == CallState.Established)
            {
                log.Debug("Start recording call '{0}'", _testCall.CallId);
                StartRecording();
            }
            else if (e.State == CallState.Terminated)
            {
                UnHookCallEvents(call);
            }
        }

        /// <summary>
        /// Sends termination only to legs in the Established state and does not wait; the outcome
        /// is only logged. Legs in any other state are left alone.
        /// </summary>
        public void DisconnectCalls()
        {
            if (_testCall != null && _testCall.State == CallState.Established)
            {
                _testCall.TerminateAsync(IvrReasons.IvrStartingOrTerminating, "test ended", "ivr test flow ended").ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.Warn("error in disconnect call '{0}'", _testCall.CallId);
                    }
                    else
                    {
                        log.Debug("call '{0}' disconnected successfully", _testCall.CallId);
                    }
                });
            }

            if (_newTempTransferCall != null && _newTempTransferCall.State == CallState.Established)
            {
                _testCall.TerminateAsync(IvrReasons.IvrStartingOrTerminating, "test ended", "ivr test flow ended").ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        log.Warn("error in disconnect call '{0}'", _newTempTransferCall.CallId);
                    }
                    else
                    {
                        log.Debug("call '{0}' disconnected successfully", _newTempTransferCall.CallId);
                    }
                });
            }
        }

        /// <summary>
        /// Builds the outgoing call on a new conversation of the caller endpoint. With
        /// impersonation on, the SIP URI is preferred as the identity, with the tel URI as the
        /// second value; if only a tel URI is given, it is passed as the identity itself. Errors
        /// are logged and null is returned.
        /// </summary>
        public AudioVideoCall CreateNewCall()
        {
            AudioVideoCall retVal = null;
            try
            {
                Conversation newConversation = new Conversation(_appEndpointCaller);
                if (_isImpersonate && !string.IsNullOrEmpty(_impersonateUserSipUri))
                {
                    newConversation.Impersonate(_impersonateUserSipUri, _impersonateUserTelUri, _impersonateUserDisplayName);
                }
                else if (_isImpersonate && string.IsNullOrEmpty(_impersonateUserSipUri) && !string.IsNullOrEmpty(_impersonateUserTelUri))
                {
                    newConversation.Impersonate(_impersonateUserTelUri, null, _impersonateUserDisplayName);
                }
                retVal = new AudioVideoCall(newConversation);
            }
            catch (Exception e)
            {
                string msg = "error in CreateNewCall";
                log.WarnException(msg, e);
            }
            return retVal;
        }
    }
}
