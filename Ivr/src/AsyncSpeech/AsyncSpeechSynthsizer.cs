/*
 * Wraps a Microsoft.Speech SpeechSynthesizer so that speaking a PromptBuilder and cancelling all
 * speech become Tasks, and raises Progress events that mark prompt segments starting and ending.
 * SpeakAsync attaches per-prompt bookmark and completion handlers. These filter the shared
 * synthesizer events by prompt reference and detach themselves on completion. The _pendingSpeak
 * counter goes up for each started prompt and down for each completion, which lets
 * SpeakAsyncCancelAll decide whether a completion is worth waiting for. Dispose hands the
 * synthesizer's disposal to a separate task and runs it only once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Ivr.Common.Extensions;
using Ivr.ProgressEvent;

using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Synthesis;

namespace Ivr.AsyncSpeech
{
    class AsyncSpeechSynthsizer:IDisposable
    {
        static NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        SpeechSynthesizer _tts;
        /// <summary>
        /// Set to 1 by the first Dispose call; later calls find 1 and do nothing.
        /// </summary>
        int _isDisposed;
        /// <summary>
        /// Count of prompts started but not yet completed. SpeakAsyncCancelAll sets it to 0, and
        /// the completion handler resets it to 0 whenever a decrement takes it below zero.
        /// </summary>
        int _pendingSpeak;

        public int Rate
        {
            get { return _tts.Rate; }
            set { _tts.Rate = value; }
        }
        public event EventHandler<ProgressEventArgs> Progress;
        public AsyncSpeechSynthsizer()
        {
            _tts = new SpeechSynthesizer();
        }

        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            _tts.SetOutputToAudioStream(audioDestination, formatInfo);
        }


        public void Dispose()
        {
            if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) == 0)
            {
                Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            _tts.Dispose();
                        }
                        catch (Exception ex)
                        {
                            log.WarnException("Error disposing SpeechSynthesizer", ex);
                        }
                    });
            }
        }

        /// <summary>
        /// Returns a task that ends when this prompt finishes. The task is cancelled if the
        /// synthesizer reports cancellation, faulted on a speech error, and completed otherwise. A
        /// token that is already cancelled returns a cancelled task before anything is spoken.
        /// </summary>
        public Task SpeakAsync(PromptBuilder pb, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                var prompt = new Prompt(pb);

                // promptId names the segment currently playing; it starts as the builder's Id and
                // is replaced by each bookmark, so segment events carry the bookmark text.
                var promptId = pb.Id;
                // For Id "intro" and one bookmark "menu", the events are Start intro, End intro,
                // Start menu, and at completion End menu.
                EventHandler<BookmarkReachedEventArgs> bookmarkHandler = (sender, e)=>
                {
                    // The synthesizer raises its events for every prompt it speaks, so each
                    // handler compares the event's prompt against its own Prompt instance.
                    if (ReferenceEquals(e.Prompt, prompt) && !string.IsNullOrEmpty(e.Bookmark))
                    {
                        OnProgress(new ProgressEventArgs(ProgressEventType.PlayPromptEnd, ProgressDataType.PromptName, promptId));

                        promptId = e.Bookmark;
                        OnProgress(new ProgressEventArgs(ProgressEventType.PlayPromptStart, ProgressDataType.PromptName, promptId));
                    }
                };

                if (cancellationToken.IsCancellationRequested)
                {
                    tcs.TrySetCanceled();
                    return tcs.Task;
                }

                var ctr = new CancellationTokenRegistration();
                if (cancellationToken.CanBeCanceled)
                {
                    ctr = cancellationToken.Register(() =>
                        {
                            OnProgress(new ProgressEventArgs(ProgressEventType.PlayPromptCancelRequested, ProgressDataType.PromptName, promptId));
                            // SpeakAsyncCancelAll cancels every queued prompt on the synthesizer,
                            // so other pending SpeakAsync tasks also end cancelled.
                            _tts.SpeakAsyncCancelAll();
                        });
                }


                EventHandler<SpeakCompletedEventArgs> completedHandler = null;
                completedHandler = (sender, e) =>
                {
                    if (ReferenceEquals(e.Prompt, prompt))
                    {
                        if (cancellationToken.CanBeCanceled)
                        {
                            // Disposing the registration stops a later cancellation of the token
                            // from cancelling prompts queued after this one.
                            ctr.Dispose();
                        }

                        OnProgress(new ProgressEventArgs(ProgressEventType.PlayPromptEnd, ProgressDataType.PromptName, promptId));

                        // Example: with two prompts pending, SpeakAsyncCancelAll sets the count to
                        // 0. Each of the two completions then decrements it to -1, and each time
                        // it is reset to 0.
                        if (Interlocked.Decrement(ref _pendingSpeak) < 0)
                        {
                            _pendingSpeak = 0;
                        }

                        try
                        {
                            _tts.SpeakCompleted -= completedHandler;
                            _tts.BookmarkReached -= bookmarkHandler;
                            // Cancelled is checked before Error, so a cancelled prompt is reported
                            // as cancelled.
                            if (e.Cancelled)
                            {
                                tcs.TrySetCanceled();
                            }
                            else if (e.Error != null)
                            {
                                tcs.TrySetException(e.Error);
                            }
                            else
                            {
                                tcs.TrySetResult(true);
                            }
                        }
                        catch (Exception ex)
                        {
                            tcs.TrySetException(ex);
                        }
                    }
                };

                // Handlers are attached before SpeakAsync so that a completion raised immediately
                // is not missed.
                _tts.BookmarkReached += bookmarkHandler;
                _tts.SpeakCompleted += completedHandler;
                _tts.SpeakAsync(prompt);
                Interlocked.Increment(ref _pendingSpeak);

                OnProgress(new ProgressEventArgs(ProgressEventType.PlayPromptStart, ProgressDataType.PromptName, promptId));
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        /// <summary>
        /// Completes at once when no prompt is pending. Otherwise it cancels all prompts and
        /// completes on the next SpeakCompleted event, from whichever prompt raises it.
        /// </summary>
        public Task SpeakAsyncCancelAll()
        {
            var tcs = new TaskCompletionSource<bool>();

            try
            {
                EventHandler<SpeakCompletedEventArgs> handler = null;
                handler = (sender, e) =>
                {
                    try
                    {
                        _tts.SpeakCompleted -= handler;
                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                };

                if (Interlocked.Exchange(ref _pendingSpeak, 0) > 0)
                {
                    _tts.SpeakCompleted += handler;
                    _tts.SpeakAsyncCancelAll();
                }
                else
                {
                    tcs.TrySetResult(true);
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }

            return tcs.Task;
        }

        public void SelectVoice(string voiceName)
        {
            _tts.SelectVoice(voiceName);
        }

        public string VoiceName
        {
            get
            {
                return _tts.Voice.Name;
            }
        }

        /// <summary>
        /// The delegate is copied first, so a subscriber removed between the null check and the
        /// call cannot cause a null reference.
        /// </summary>
        void OnProgress(ProgressEventArgs e)
        {
            var handler = Progress;

            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

   
}
