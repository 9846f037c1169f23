/*
 * Checks that an uploaded audio file can be played by having a speech synthesizer speak it
 * asynchronously, and reports the result through a shared MreAndFlag. Validate hooks the events,
 * starts a 10-second timer and begins speaking. The completion handler records a FormatException
 * as a failure, deletes the file and signals the caller's event. If the timer fires first, it
 * waits until speaking has started and then cancels all queued speech.
 */
using Microsoft.Speech.AudioFormat;
using Microsoft.Speech.Synthesis;
using NLog;
using System;
using System.Threading;
using System.Timers;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// Result holder shared with the caller: the caller blocks on MRE, and the validator fills Fail
    /// and ErrMsg before setting it.
    /// </summary>
    class MreAndFlag
    {
        public ManualResetEvent MRE { get; set; }
        public string ErrMsg { get; set; }
        public bool Fail { get; set; }
    }

    class AudioPromptFileValidator : IDisposable
    {
        private SpeechSynthesizer _synth;
        private string _fileName;
        private MreAndFlag _mreWithData;
        private System.Timers.Timer _timer;
        private ManualResetEvent _mreStartSpeech;
        private object _sync;
        static Logger log = LogManager.GetCurrentClassLogger();

        public AudioPromptFileValidator(string filePath, MreAndFlag mreWithData)
        {
            _synth = new SpeechSynthesizer();
            _fileName = filePath;
            _mreWithData = mreWithData;
            _timer = new System.Timers.Timer(10 * 1000);
            // Set once speaking begins; the timeout handler blocks on it, so cancellation is only
            // issued after speech has started.
            _mreStartSpeech = new ManualResetEvent(false);
            _sync = new object();
        }

        private void HookToEvents()
        {
            _synth.SpeakCompleted += new EventHandler<SpeakCompletedEventArgs>(synth_SpeakCompleted);
            _synth.SpeakStarted += new EventHandler<SpeakStartedEventArgs>(_synth_SpeakStarted);
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
        }

        public void Validate()
        {
            HookToEvents();
            var prompt = new PromptBuilder();
            prompt.AppendAudio(_fileName);            
            _timer.Start();
            _synth.SpeakAsync(prompt);          
        }

        void _synth_SpeakStarted(object sender, SpeakStartedEventArgs e)
        {
           _mreStartSpeech.Set();
        }

        void synth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
        {             
            // The timer is stopped first so the timeout handler cannot cancel speech after
            // completion has already been handled.
            CleanTimer();
            // Only a FormatException marks the file invalid; other errors and cancellation leave
            // Fail false.
            if (e != null && e.Error != null && e.Error is FormatException)
            {
                _mreWithData.Fail = true;
                _mreWithData.ErrMsg = e.Error.Message;
            }
            FinishAndClean();
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            CleanTimer();
            _mreStartSpeech.WaitOne();
            if (_synth!= null)
            {
                _synth.SpeakAsyncCancelAll();
            }            
        }

        /// <summary>
        /// Reached from both the timer's thread and the completion handler; the lock and null check
        /// ensure stop, unhook and dispose run only once.
        /// </summary>
        private void CleanTimer()
        {
            lock (_sync)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Elapsed -= new ElapsedEventHandler(_timer_Elapsed);
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }

        private void FinishAndClean()
        {       
            PromptHelper helper = new PromptHelper();
            _synth.SpeakCompleted -= new EventHandler<SpeakCompletedEventArgs>(synth_SpeakCompleted);
            _synth.SpeakStarted -= new EventHandler<SpeakStartedEventArgs>(_synth_SpeakStarted);
            // The file is deleted whatever the result, before the caller is released.
            helper.DeleteFile(_fileName);
            _mreWithData.MRE.Set();
        }

        public void Dispose()
        {
            if(_synth != null)
            {
                _synth.Dispose();
            }
        }
    }
}
