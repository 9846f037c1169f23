/*
 * Records the audio of a call into a WMA file until the first of three events: the configured
 * termination DTMF tone arrives, a maximum-duration timer fires, or the recorded call ends.
 * Initialize picks a unique file path under a Recordings folder in the current directory and must
 * run before RunAsync. RunAsync attaches a Recorder and a ToneController to the call's flow and
 * returns a task that completes later, from whichever stop trigger fires first. Each trigger goes
 * through StopRecorderAndSetResult, which publishes the file as the RecordFileName session
 * variable, and Cleanup detaches everything from the flow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NLog;
using Ivr.Common.IvrConfig;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using System.Threading;
using Ivr.ServiceModel.Types;
using Ivr.Platform;
using Ivr.Common.Extensions;
using Ivr.ProgressEvent;
using Ivr.Helpers;
using Ivr.AsyncSpeech;
using Ivr.Common.Config;
using Microsoft.Rtc.Signaling;
using System.IO;

namespace Ivr.IvrTree
{
    class IvrRecord : IvrNode
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The argument name lists come from the shared action metadata for the Record action and
        /// are looked up once for the type.
        /// </summary>
        private static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Record].MandatoryConfig;
        private static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Record].OptionalConfig;

        private const string RecordingDir = "Recordings";

        // valid after RunAsync()
        private TaskCompletionSource<IvrNodeResult> _tcs;

        // valid after Initialize()
        private string _recordFileName;

        // valid after RunAsync()
        private Timer _timer;
        /// <summary>
        /// Numeric form of the TerminationTone setting, compared against
        /// ToneControllerEventArgs.Tone in toneController_ToneReceived.
        /// </summary>
        private int _terminationToneInt;

        // valid after RunAsync() until Cleanup()
        private Recorder _recorder;
        private ToneController _toneController;

        #region constructors

        public IvrRecord(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        #endregion

        #region IvrNode members

        public override Common.IvrConfig.IvrActions NodeType
        {
            get { return Common.IvrConfig.IvrActions.Record; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        public override void Validate()
        {
            base.Validate();

            // Validation reads the static node config, while RunAsync reads the same key from the
            // runtime config, so a valid key here does not guarantee a valid one at run time.
            string terminationTone = ConfigValueHelper.GetSafeString("TerminationTone", NodeConfig.Config);
            if (!IvrMenu.IsValidDtmfKey(terminationTone))
            {
                throw new ArgumentException(string.Format("Invalid termination tone '{0}'", terminationTone));
            }
        }

        public override void Initialize()
        {
            ValidateCallSession();

            try
            {
                string recordDir = Path.Combine(Environment.CurrentDirectory, RecordingDir);
                if (!Directory.Exists(recordDir))
                {
                    Directory.CreateDirectory(recordDir);
                }
                // Each colon in the call session id is replaced by a hyphen, since colons are not
                // allowed in Windows file names. The current tick count is appended so repeated
                // recordings on one call get distinct names. An id such as "a:b" yields
                // Record-a-b, then the ticks, then .wma.
                _recordFileName = Path.Combine(recordDir, "Record-" + CallSession.Id.Replace(':', '-') + DateTime.Now.Ticks.ToString() + ".wma");
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Failed to create recordings directory: '{0}'", RecordingDir);
                // The exception is logged and rethrown, so a failure to create the folder stops
                // the node before RunAsync.
                throw;
            }
        }

        /// <summary>
        /// Setup errors are not thrown to the caller. They are logged and placed on the returned
        /// task, which otherwise stays pending until a stop trigger calls StopRecorderAndSetResult.
        /// </summary>
        public override Task<IvrNodeResult> RunAsync()
        {
            _tcs = new TaskCompletionSource<IvrNodeResult>();

            try
            {
                AudioVideoCall callToActOn = GetInOrOutCall();
                AudioVideoFlow flow = callToActOn.Flow;
                if (flow == null)
                {
                    throw new InvalidOperationException("IvrRecord: null flow");
                }

                // An existing Recorder or ToneController on the flow makes the node fail instead
                // of replacing it.
                if (flow.Recorder != null)
                {
                    throw new InvalidOperationException("IvrRecord: flow already has Recorder");
                }
                if (flow.ToneController != null)
                {
                    throw new InvalidOperationException("IvrRecord: flow already has ToneController");
                }

                _recorder = new Recorder();
                _recorder.AttachFlow(flow);

                // record into a WmaFileSink with the record file name
                var wmaSink = new WmaFileSink(_recordFileName);
                _recorder.SetSink(wmaSink);

                _toneController = new ToneController();
                _toneController.AttachFlow(flow);

                // termination tone
                string terminationTone = ConfigValueHelper.GetSafeString("TerminationTone", this._runtimeConfig);
                try
                {
                    // If ToTone throws on the value, the error is logged and rethrown into the
                    // outer catch, which faults the task.
                    _terminationToneInt = (int)AsyncDtmfRecognizer.ToTone(terminationTone);
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Invalid termination tone '{0}'", terminationTone);
                    throw;
                }

                // don't let a recording run for more than 'recordMaxTime'
                // after that time has passed, we stop the recording

                // record max time
                int? recordMaxTimeSecs = ConfigValueHelper.GetSafeInt("RecordMaxTime", _runtimeConfig);
                // With no RecordMaxTime setting the recording is capped at 60 seconds; a setting
                // of 30 gives a 30-second cap.
                var recordMaxTime = TimeSpan.FromSeconds(recordMaxTimeSecs ?? 60);
                // The timer is created disarmed (infinite due time) and then armed by Change, and
                // a period of -1 ms means it fires once. Creating it before arming ensures _timer
                // is assigned before TimerExpired can run and use it.
                _timer = new Timer(TimerExpired, null, Timeout.InfiniteTimeSpan, TimeSpan.FromMilliseconds(-1));
                _timer.Change(recordMaxTime, TimeSpan.FromMilliseconds(-1));

                _toneController.ToneReceived += toneController_ToneReceived;

                // subscribe to call to record termination notifications
                callToActOn.StateChanged += CallToRecordStateChanged;
                // Checking the state after subscribing covers a call that ended before the handler
                // was attached. In that case the handler is removed and the node fails.
                if (callToActOn.State == CallState.Terminated)
                {
                    callToActOn.StateChanged -= CallToRecordStateChanged;
                    throw new InvalidOperationException("Call to record is already terminated");
                }

                // subscribe to incoming call termination notification
                CallSession.InCall.StateChanged += InCall_StateChanged;
                // The same subscribe-then-check pattern applies to the incoming call, whose
                // termination deletes the recording file in InCall_StateChanged.
                if (CallSession.InCall.State == CallState.Terminated)
                {
                    CallSession.InCall.StateChanged -= InCall_StateChanged;
                    throw new InvalidOperationException("Incoming call is already terminated");
                }

                // Recording starts last, once the stop triggers are armed.
                _recorder.Start();
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error starting record");
                _tcs.TrySetException(ex);
            }

            return _tcs.Task;
        }

        /// <summary>
        /// This is the common stop path for the timer, the termination tone and call termination.
        /// It may run more than once, but TrySetResult and TrySetException let only the first
        /// outcome reach the task.
        /// </summary>
        private void StopRecorderAndSetResult()
        {
            try
            {
                _recorder.Stop();
                if (_timer != null)
                {
                    _timer.Dispose();
                }

                // return the result of the recording
                var result = new IvrNodeResult(this.SessionVars, GetDefaultNextId());
                // The result carries the node's session variables, with RecordFileName set to a
                // direct file prompt name built from the recording path, and moves to the default
                // next node.
                string recordFilePrompt = IvrHelper.CreateDirectFilePromptName(_recordFileName);
                result.SessionVars["RecordFileName"] = recordFilePrompt;
                _tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error stop recording");
                _tcs.TrySetException(ex);
            }
        }

        /// <summary>
        /// The handler unsubscribes itself on termination, so its stop logic runs once for that
        /// call.
        /// </summary>
        private void CallToRecordStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= CallToRecordStateChanged;

                log.Debug("Stop recording due to call to record termination");
                StopRecorderAndSetResult();
            }
        }

        void toneController_ToneReceived(object sender, ToneControllerEventArgs e)
        {
            // Tones other than the configured termination tone are ignored and the recording
            // continues.
            if (e.Tone == _terminationToneInt)
            {
                (sender as ToneController).ToneReceived -= toneController_ToneReceived;
                log.Debug("Stop recording due to termination tone");
                StopRecorderAndSetResult();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the RecordMaxTime delay elapses.
        /// </summary>
        void TimerExpired(object state)
        {
            // this is a one time timer
            _timer.Dispose();
            log.Debug("Stop recording due to timeout");
            StopRecorderAndSetResult();
        }

        /// <summary>
        /// Handles the end of the incoming call by deleting the recording file; a failed delete is
        /// only logged. This handler sets no result on the task.
        /// </summary>
        void InCall_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= InCall_StateChanged;

                // delete the record file
                if (_recordFileName != null)
                {
                    try
                    {
                        System.IO.File.Delete(_recordFileName);
                    }
                    catch (Exception ex)
                    {
                        log.WarnException(ex, "Error deleting recording file '{0}'", _recordFileName);
                    }
                }
            }
        }

        /// <summary>
        /// Every step is guarded by a null check because RunAsync may have failed part-way. Any
        /// exception is logged and not propagated.
        /// </summary>
        public override void Cleanup()
        {
            try
            {
                // dispose the record timer
                if (_timer != null)
                {
                    _timer.Dispose();
                }

                // detach from the flow 
                if (_recorder != null)
                {
                    _recorder.DetachFlow();
                    _recorder.RemoveSink();
                }
                if (_toneController != null)
                {
                    _toneController.DetachFlow();
                    _toneController.ToneReceived -= toneController_ToneReceived;
                }

                // unsubscribe from call to record termination notification
                AudioVideoCall callToActOn = GetInOrOutCall();
                if (callToActOn != null)
                {
                    callToActOn.StateChanged -= CallToRecordStateChanged;

                    // detach any recorder and tone controller left on the flow
                    if (callToActOn.Flow != null)
                    {
                        // Whatever Recorder and ToneController are still on the flow get detached,
                        // even ones this node did not create. This leaves the flow clear for the
                        // checks at the top of RunAsync.
                        var recorder = callToActOn.Flow.Recorder;
                        if (recorder != null)
                        {
                            recorder.DetachFlow();
                        }
                        var toneController = callToActOn.Flow.ToneController;
                        if (toneController != null)
                        {
                            toneController.DetachFlow();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "IvrRecord cleanup error");
            }
        }
        #endregion
    }
}
