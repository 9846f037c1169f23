/*
 * Wraps a Microsoft.Speech SpeechRecognitionEngine so that recognition, emulated recognition and
 * cancellation are exposed as Tasks, and reports progress through the base class. Each async call
 * attaches a completion handler that removes itself, starts the engine operation, and completes a
 * TaskCompletionSource from the engine's completed event args. The _isRecognizing flag is shared
 * by the starting calls, their completion handlers and RecognizeAsyncCancel, which uses it to
 * decide whether there is anything to cancel. Grammar loading, timeouts and settings pass straight
 * through to the engine, and disposal runs on a separate task.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

using System.Threading;
using System.Threading.Tasks;

using Ivr.Common.Extensions;

using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Recognition;


namespace Ivr.AsyncSpeech
{
    class AsyncSpeechRecognizer:AsyncRecognizerBase
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Engine setting name that SetConfidence writes to, and the first entry DumpConfiguration
        /// reads.
        /// </summary>
        const string s_confidenceSettingName = "CFGConfidenceRejectionThreshold";

        /// <summary>
        /// Settings that DumpConfiguration reads and logs one at a time; a setting the engine
        /// cannot return only logs a warning, and the loop goes on to the next name.
        /// </summary>
        readonly static string[] s_settingNames = new[] {
            s_confidenceSettingName,
            "ResourceUsage",
            "HighConfidenceThreshold",
            "NormalConfidenceThreshold",
            "LowConfidenceThreshold",
            "ResponseSpeed",
            "ComplexResponseSpeed",
            "AdaptationOn",
            "PersistedBackgroundAdaptation"
        };

        /// <summary>
        /// Engine that every member delegates to; it is assigned only by the constructor that takes
        /// a recognizer id.
        /// </summary>
        SpeechRecognitionEngine _speechRecognizer;
        /// <summary>
        /// 1 while a recognition or emulation started here is running, 0 otherwise; it is an int so
        /// RecognizeAsyncCancel can test and clear it atomically with Interlocked.CompareExchange.
        /// </summary>
        int _isRecognizing;

        public AsyncSpeechRecognizer()
        {
        }

        public AsyncSpeechRecognizer(string recognizerId) {
            _speechRecognizer = new SpeechRecognitionEngine(recognizerId);
        }




        /// <summary>
        /// Any engine exception is logged as a warning and swallowed, so the caller never sees an
        /// error from this call.
        /// </summary>
        public void SetConfidence(int confidence)
        {
            try
            {
                _speechRecognizer.UpdateRecognizerSetting(s_confidenceSettingName, confidence);
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error setting SpeechRecognitionEngine confidence param '{0}' = '{1}'", s_confidenceSettingName, confidence);
            }
        }

        public void DumpConfiguration()
        {
            foreach (var setting in s_settingNames)
            {
                try
                {
                    var value = _speechRecognizer.QueryRecognizerSetting(setting);
                    log.Debug("SpeechRecognitionEngine setting: '{0}', value: '{1}'", setting, value);
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "SpeechRecognitionEngine error getting setting '{0}' value", setting);
                }
            }
        }

        public override TimeSpan InitialSilenceTimeout
        {
            get
            {
                return _speechRecognizer.InitialSilenceTimeout;
            }
            set
            {
                _speechRecognizer.InitialSilenceTimeout = value;
            }
        }

        /// <summary>
        /// Unlike the neighbouring timeouts this property is not an override, so it is reachable
        /// only through this concrete type.
        /// </summary>
        public TimeSpan EndSilenceTimeout
        {
            get
            {
                return _speechRecognizer.EndSilenceTimeout;
            }
            set
            {
                _speechRecognizer.EndSilenceTimeout = value;
            }
        }

        public override TimeSpan EndSilenceTimeoutAmbiguous
        {
            get
            {
                return _speechRecognizer.EndSilenceTimeoutAmbiguous;
            }
            set
            {
                _speechRecognizer.EndSilenceTimeoutAmbiguous = value;
            }
        }

        public override ReadOnlyCollection<Grammar> Grammars
        {
            get { return _speechRecognizer.Grammars; }
        }

        /// <summary>
        /// Subscriptions go directly onto the engine's event, so the engine itself invokes the base
        /// class's handlers.
        /// </summary>
        protected override event EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted
        {
            add {  _speechRecognizer.LoadGrammarCompleted += value; }
            remove {  _speechRecognizer.LoadGrammarCompleted -= value;}
        }

        protected override void InternalLoadGrammarAsync(Grammar grammar)
        {
            _speechRecognizer.LoadGrammarAsync(grammar);
        }

        public override void UnloadAllGrammars()
        {
            _speechRecognizer.UnloadAllGrammars();
        }

        /// <summary>
        /// Disposal is queued with Task.Factory.StartNew so the caller does not wait on the engine;
        /// an exception there is only logged.
        /// </summary>
        protected override void InternalDispose()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    _speechRecognizer.Dispose();
                }
                catch (Exception ex)
                {
                    log.WarnException("Error disposing SpeechRecognitionEngine", ex);
                }
            });
        }

        /// <summary>
        /// The engine needs an input before RecognizeAsync can start; AudioFormats.FromAudioFormat
        /// produces formats of the type this takes.
        /// </summary>
        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            _speechRecognizer.SetInputToAudioStream(audioSource, audioFormat);
        }

        /// <summary>
        /// The completion handler checks the outcome in this order: engine error, cancellation,
        /// missing result, the base class regex check, and finally success with the text and
        /// confidence. Each failure path raises a fail progress event with a reason before the task
        /// ends.
        /// </summary>
        public override Task<RecognizeResult> RecognizeAsync()
        {
            var tcs = new TaskCompletionSource<RecognizeResult>();
            EventHandler<RecognizeCompletedEventArgs> recognizeCompletedHandler = null;

            recognizeCompletedHandler = (sender, e) =>
            {
                // Clearing the flag first tells a later RecognizeAsyncCancel that nothing is left
                // to cancel.
                _isRecognizing = 0;
                _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                // SpeechDetected is detached here as well, because it detaches itself only when
                // speech was actually heard.
                _speechRecognizer.SpeechDetected -= SpeechDetected;

                // SpeechEndRecognize is raised for every completion, before the event that reports
                // the outcome.
                OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechEndRecognize));

                if (e.Error != null)
                {
                    OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechRecognizeFail, ProgressEvent.ProgressDataType.SpeechRecognizeFailReason, "Error"));
                    tcs.TrySetException(e.Error);
                }
                else if (e.Cancelled)
                {
                    OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechRecognizeFail, ProgressEvent.ProgressDataType.SpeechRecognizeFailReason, "Canceled"));
                    tcs.TrySetCanceled();
                }
                else if (e.Result == null)
                {
                    // A null result with no error and no cancellation means nothing matched;
                    // InputStreamEnded tells running out of audio apart from other no-match cases,
                    // and both fault the task with NoRecognitionException.
                    string msg;

                    if (e.InputStreamEnded)
                    {
                        OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechRecognizeFail, ProgressEvent.ProgressDataType.SpeechRecognizeFailReason, "InputStreamEnded"));
                        msg = "Speech recognition failed due to 'InputStreamEnded'";
                    }
                    else
                    {
                        OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechRecognizeFail, ProgressEvent.ProgressDataType.SpeechRecognizeFailReason, "NoDetails"));
                        msg = "Speech recognition failed. No more details";
                    }
                    tcs.TrySetException(new NoRecognitionException(msg));
                }
                else if (ShouldFailRegexRecognition(e.Result))
                {
                    OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeFail, ProgressEvent.ProgressDataType.DtmfRecognizeFailReason, "RegexNoMatch"));
                    tcs.TrySetException(new NoRecognitionException("Recognition failed. No Regex match"));
                }
                else
                {
                    OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechRecognizeSuccess, 
                        ProgressEvent.ProgressDataType.SpeechRecognizeResult, e.Result.Text,
                        ProgressEvent.ProgressDataType.SpeechRecognizeConfidence, e.Result.Confidence));

                    tcs.TrySetResult(new RecognizeResult(e.Result));
                }
            };

            _speechRecognizer.SpeechDetected += SpeechDetected;
            _speechRecognizer.RecognizeCompleted += recognizeCompletedHandler;
            try
            {
                // The flag is set before the start call, so a completion raised during it clears it.
                _isRecognizing = 1;
                _speechRecognizer.RecognizeAsync();
                // SpeechStartRecognize is raised only after the engine accepts the start, so a
                // failed start produces no start event.
                OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.SpeechStartRecognize));
            }
            catch (Exception ex)
            {
                // When the start throws, both handlers are removed and the flag is reset, so the
                // failure reaches the caller only through the returned task.
                _isRecognizing = 0;
                _speechRecognizer.SpeechDetected -= SpeechDetected;
                _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// The handler detaches itself, so OnInputDetected fires at most once per RecognizeAsync
        /// call even if the engine reports speech several times.
        /// </summary>
        void SpeechDetected(object sender, SpeechDetectedEventArgs e)
        {
            _speechRecognizer.SpeechDetected -= SpeechDetected;
            OnInputDetected();
        }


        /// <summary>
        /// Works like RecognizeAsync but feeds text to the engine instead of audio. It raises no
        /// progress events, attaches no speech-detected handler and skips the regex check, so any
        /// non-null result succeeds.
        /// </summary>
        public Task<RecognizeResult> EmulateRecognizeAsync(string text)
        {
            var tcs = new TaskCompletionSource<RecognizeResult>();
            EventHandler<EmulateRecognizeCompletedEventArgs> emulateRecognizeCompletedHandler = null;

            emulateRecognizeCompletedHandler = (sender, e) =>
            {
                _isRecognizing = 0;
                _speechRecognizer.EmulateRecognizeCompleted -= emulateRecognizeCompletedHandler;
                if (e.Error != null)
                {
                    tcs.TrySetException(e.Error);
                }
                else if (e.Cancelled)
                {
                    tcs.TrySetCanceled();
                }
                else if (e.Result == null)
                {
                    tcs.TrySetException(new NoRecognitionException("Recognition failed"));
                }
                else
                {
                    tcs.TrySetResult(new RecognizeResult(e.Result));
                }
            };

            _speechRecognizer.EmulateRecognizeCompleted += emulateRecognizeCompletedHandler;
            try
            {
                _isRecognizing = 1;
                _speechRecognizer.EmulateRecognizeAsync(text);
            }
            catch (Exception ex)
            {
                _isRecognizing = 0;
                _speechRecognizer.EmulateRecognizeCompleted -= emulateRecognizeCompletedHandler;
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Completes once no recognition is running. It completes at once when the flag is already
        /// 0; otherwise it completes after the engine raises either completed event following the
        /// cancel. Both events are watched because the running operation may be RecognizeAsync or
        /// EmulateRecognizeAsync.
        /// </summary>
        public override Task RecognizeAsyncCancel()
        {
            var tcs = new TaskCompletionSource<bool>();
            EventHandler<RecognizeCompletedEventArgs> recognizeCompletedHandler = null;

            EventHandler<EmulateRecognizeCompletedEventArgs> emulateCompletedHandler = null;

            recognizeCompletedHandler = (sender, e) =>
            {
                _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                _speechRecognizer.EmulateRecognizeCompleted -= emulateCompletedHandler;
                tcs.TrySetResult(true);
            };

            emulateCompletedHandler = (sender, e) =>
            {
                _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                _speechRecognizer.EmulateRecognizeCompleted -= emulateCompletedHandler;
                tcs.TrySetResult(true);
            };

            // The handlers are attached before the flag check, so a completion that arrives right
            // after the check still completes this task.
            _speechRecognizer.RecognizeCompleted += recognizeCompletedHandler;
            _speechRecognizer.EmulateRecognizeCompleted += emulateCompletedHandler;
            // CompareExchange returns the old value and sets the flag to 0 only if it was 1; a
            // returned 0 means nothing was running, so the handlers are detached and the task ends
            // immediately.
            if (Interlocked.CompareExchange(ref _isRecognizing, 0, 1) == 0)
            {
                _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                _speechRecognizer.EmulateRecognizeCompleted -= emulateCompletedHandler;
                tcs.TrySetResult(true);
            }
            else
            {
                try
                {
                    // This task completes from the completed handlers, not from this call
                    // returning.
                    _speechRecognizer.RecognizeAsyncCancel();
                }
                catch (Exception ex)
                {
                    // If the cancel call throws, both handlers are detached and the returned task
                    // is faulted instead of the exception being thrown.
                    _speechRecognizer.RecognizeCompleted -= recognizeCompletedHandler;
                    _speechRecognizer.EmulateRecognizeCompleted -= emulateCompletedHandler;
                    tcs.TrySetException(ex);
                }
            }

            return tcs.Task;
        }
    }
}
