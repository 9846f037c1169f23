/*
 * Plays the node's MainPrompt on the in-call or out-call leg and completes with the configured
 * next node id. Initialize checks for a session, an established call and a media flow. RunAsync
 * expects InitRuntimeConfiguration to have filled RuntimeConfig and RuntimePrompts. Synthesizer
 * progress is forwarded to the call session between the start and end events, and Cleanup detaches
 * that handler.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Speech.Synthesis;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Ivr.AsyncSpeech;
using Ivr.ProgressEvent;
using Ivr.Common.IvrConfig;
using System.Threading;
using Ivr.Platform;
using Ivr.ServiceModel.Types;
using Ivr.Helpers;
using NLog;

namespace Ivr.IvrTree
{
    /*
     * IvrPlayPrompt plays a prompt to the caller.  The prompt is defined in the
     * IVR's TTS language.
     */
    class IvrPlayPrompt : IvrNode
    {
        /// <summary>
        /// Set in RunAsync so Cleanup can unsubscribe the progress handler from the same
        /// synthesizer.
        /// </summary>
        private AsyncSpeechSynthsizer _asyncSpeechSynthsizer;

        private static NLog.Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once from the PlayPrompt metadata and shared by all instances.
        /// </summary>
        private static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.PlayPrompt].MandatoryConfig;
        private static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.PlayPrompt].OptionalConfig;

        public IvrPlayPrompt(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        public override string[] MandatoryArgs { get { return s_mandatoryArgs; } }

        public override string[] OptionalArgs { get { return s_optionalArgs; } }

        public override IvrActions NodeType { get { return IvrActions.PlayPrompt; } }

        public override void Initialize()
        {
            ValidateCallSession();
            AudioVideoCall call = GetInOrOutCall();
            // Checks the same leg, chosen by RunOnOutCall, that RunAsync will speak on.
            if (call == null || (call.State != Microsoft.Rtc.Collaboration.CallState.Established))
            {
                throw new InvalidOperationException("Null or non-established PlayPrompt call");
            }
            if (call.Flow == null)
            {
                throw new InvalidOperationException("Null PlayPrompt flow");
            }
        }

        public override Task<IvrNodeResult> RunAsync()
        {
            // All failures, including setup errors, are reported through the returned task;
            // RunAsync itself does not throw.
            TaskCompletionSource<IvrNodeResult> tcs = new TaskCompletionSource<IvrNodeResult>();
            try
            {
                string voiceName = ConfigValueHelper.GetSafeString("VoiceName", RuntimeConfig);
                if (String.IsNullOrEmpty(voiceName))
                {
                    throw new ArgumentException("IvrPlayPrompt Missing voice name", "VoiceName");
                }
                _asyncSpeechSynthsizer = GetInOrOutSpeechSynthsizer(voiceName);

                // The handler is attached before the checks below, so it stays subscribed after a
                // setup failure until Cleanup runs.
                _asyncSpeechSynthsizer.Progress += AsyncSpeechSynthsizerProgress;
                PromptBuilder mainPrompt;
                if (!_runtimePrompts.TryGetValue("MainPrompt", out mainPrompt) || mainPrompt == null)
                {
                    throw new ArgumentNullException("MainPrompt", "IvrPlayPrompt");
                }

                // The rate is changed only when TtsRate is present and non-zero; zero leaves the
                // synthesizer's current rate.
                int ttsRate = 0;
                if (ConfigValueHelper.TryUpdateConfigValue("TtsRate", this._runtimeConfig, ref ttsRate))
                {
                    if (ttsRate != 0)
                    {
                        _asyncSpeechSynthsizer.Rate = ttsRate;
                    }
                }

                // Checked again right before speaking, since the call can drop after Initialize.
                ThrowIfNotEstablished();

                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.PlayMainPromptStart, ProgressDataType.PromptName, mainPrompt.Id));
                // Fault, cancellation and success are all mapped onto tcs, and cancellation
                // becomes an OperationCanceledException fault.
                _asyncSpeechSynthsizer
                    .SpeakAsync(mainPrompt, CancellationToken.None)
                    .ContinueWith(t =>
                    {
                        if (t.Exception != null)
                        {
                            tcs.TrySetException(t.Exception);
                        }
                        else if (t.IsCanceled)
                        {
                            tcs.TrySetException(new OperationCanceledException("PromptActivity canceled"));
                        }
                        else
                        {
                            // Exceptions from the end event or the next-id lookup are passed to
                            // tcs instead of being lost in the continuation.
                            try
                            {
                                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.PlayMainPromptEnd, ProgressDataType.PromptName, mainPrompt.Id));
                                // Null when the node has no "NextId".
                                string nextId = GetDefaultNextId();
                                tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
                            }
                            catch (Exception ex)
                            {
                                tcs.TrySetException(ex);
                            }
                        }
                    });
            }
            catch (Exception e)
            {
                tcs.TrySetException(e);
            }

            return tcs.Task;
        }

        private void AsyncSpeechSynthsizerProgress(object sender, ProgressEventArgs e)
        {
            CallSession.OnChanged(e);
        }

        /// <summary>
        /// Safe to call when RunAsync never reached the synthesizer, because the field is still
        /// null then.
        /// </summary>
        public override void Cleanup()
        {
            if (_asyncSpeechSynthsizer != null)
            {
                _asyncSpeechSynthsizer.Progress -= AsyncSpeechSynthsizerProgress;
            }
        }
    }
}
