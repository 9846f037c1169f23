// Stand-in for Microsoft.Speech.Synthesis: the speech synthesizer and prompts. Text is "spoken" as
// silence (80 ms a character) in the output format; an audio file in a prompt must be a RIFF/WAVE
// file (else the speak completes with a FormatException) and its samples are copied to the output.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.Synthesis
{
    public enum VoiceGender
    {
        NotSet,
        Male,
        Female,
        Neutral
    }

    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture, VoiceGender gender)
        {
            Name = name;
            Id = name;
            Culture = culture;
            Gender = gender;
        }

        public string Name { get; }
        public string Id { get; }
        public string Description => Name;
        public CultureInfo Culture { get; }
        public VoiceGender Gender { get; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info)
        {
            VoiceInfo = info;
        }

        public VoiceInfo VoiceInfo { get; }
        public bool Enabled { get; set; } = true;
    }

    /// <summary>Content of a prompt: text (spoken), an audio file, a pause or a bookmark.</summary>
    public class PromptBuilder
    {
        internal abstract class Part { }
        internal class TextPart : Part { public string Text; }
        internal class AudioPart : Part { public string Path; public string AlternateText; }
        internal class BreakPart : Part { public TimeSpan Duration; }
        internal class BookmarkPart : Part { public string Name; }

        internal readonly List<Part> Parts = new List<Part>();

        public PromptBuilder() : this(CultureInfo.CurrentCulture) { }

        public PromptBuilder(CultureInfo culture)
        {
            Culture = culture;
        }

        public CultureInfo Culture { get; set; }
        public string Id { get; set; }
        public bool IsEmpty => Parts.Count == 0;

        public void AppendText(string textToSpeak)
        {
            Parts.Add(new TextPart { Text = textToSpeak ?? "" });
        }

        /// <summary>SSML or plain text: the text content of the markup is spoken. Malformed markup throws.</summary>
        public void AppendSsmlMarkup(string ssmlMarkup)
        {
            // Only the text content of the markup is kept, so SSML elements such as break or
            // prosody do nothing in this stub, unlike the real builder, which renders them.
            XElement root = XElement.Parse("<speak>" + (ssmlMarkup ?? "") + "</speak>");
            Parts.Add(new TextPart { Text = root.Value });
        }

        public void AppendAudio(string path)
        {
            Parts.Add(new AudioPart { Path = path });
        }

        public void AppendAudio(Uri audioFile, string alternateText)
        {
            Parts.Add(new AudioPart { Path = audioFile.IsFile ? audioFile.LocalPath : audioFile.ToString(), AlternateText = alternateText });
        }

        public void AppendBreak()
        {
            AppendBreak(TimeSpan.FromMilliseconds(500));
        }

        public void AppendBreak(TimeSpan duration)
        {
            Parts.Add(new BreakPart { Duration = duration });
        }

        public void AppendBookmark(string bookmarkName)
        {
            Parts.Add(new BookmarkPart { Name = bookmarkName });
        }

        public void AppendPromptBuilder(PromptBuilder promptBuilder)
        {
            Parts.AddRange(promptBuilder.Parts);
        }

        public void ClearContent()
        {
            Parts.Clear();
        }
    }

    public class Prompt
    {
        public Prompt(PromptBuilder promptBuilder)
        {
            Builder = promptBuilder;
        }

        public Prompt(string textToSpeak)
        {
            Builder = new PromptBuilder();
            Builder.AppendText(textToSpeak);
        }

        internal PromptBuilder Builder { get; }
        public bool IsCompleted { get; internal set; }
    }

    public class PromptEventArgs : EventArgs
    {
        internal PromptEventArgs(Prompt prompt, Exception error, bool cancelled)
        {
            Prompt = prompt;
            Error = error;
            Cancelled = cancelled;
        }

        public Prompt Prompt { get; }
        public Exception Error { get; }
        public bool Cancelled { get; }
    }

    public class SpeakStartedEventArgs : PromptEventArgs
    {
        internal SpeakStartedEventArgs(Prompt prompt) : base(prompt, null, false) { }
    }

    public class SpeakCompletedEventArgs : PromptEventArgs
    {
        internal SpeakCompletedEventArgs(Prompt prompt, Exception error, bool cancelled) : base(prompt, error, cancelled) { }
    }

    public class BookmarkReachedEventArgs : PromptEventArgs
    {
        internal BookmarkReachedEventArgs(Prompt prompt, string bookmark) : base(prompt, null, false)
        {
            Bookmark = bookmark;
        }

        public string Bookmark { get; }
    }

    public class SpeechSynthesizer : IDisposable
    {
        /// <summary>
        /// The voice list here is a fixed single entry, so GetInstalledVoices and SelectVoice see
        /// only this voice, whereas the real synthesizer lists the voices installed on the machine.
        /// </summary>
        internal static readonly VoiceInfo[] s_voices =
        {
            new VoiceInfo("Stand-in Voice (en-US)", new CultureInfo("en-US"), VoiceGender.Female)
        };

        private readonly object _sync = new object();
        private readonly Queue<Prompt> _queue = new Queue<Prompt>();
        private Stream _output;
        private SpeechAudioFormatInfo _format = new SpeechAudioFormatInfo(16000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
        private bool _speaking;
        private int _cancelGeneration;

        public VoiceInfo Voice { get; private set; } = s_voices[0];
        /// <summary>
        /// Rate is stored but never read, so it does not change how long the rendered silence is,
        /// unlike the real synthesizer, where it sets the speaking rate.
        /// </summary>
        public int Rate { get; set; }

        public event EventHandler<SpeakStartedEventArgs> SpeakStarted;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;
        public event EventHandler<BookmarkReachedEventArgs> BookmarkReached;

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new ReadOnlyCollection<InstalledVoice>(s_voices.Select(v => new InstalledVoice(v)).ToList());
        }

        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices(CultureInfo culture)
        {
            return new ReadOnlyCollection<InstalledVoice>(s_voices.Where(v => v.Culture.Equals(culture)).Select(v => new InstalledVoice(v)).ToList());
        }

        public void SelectVoice(string name)
        {
            Voice = s_voices.FirstOrDefault(v => v.Name == name) ?? throw new ArgumentException("Voice not installed: " + name);
        }

        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            _output = audioDestination;
            _format = formatInfo;
        }

        public void Speak(PromptBuilder promptBuilder)
        {
            Render(new Prompt(promptBuilder), -1);
        }

        public void Speak(string textToSpeak)
        {
            Render(new Prompt(textToSpeak), -1);
        }

        public Prompt SpeakAsync(PromptBuilder promptBuilder)
        {
            var prompt = new Prompt(promptBuilder);
            SpeakAsync(prompt);
            return prompt;
        }

        public void SpeakAsync(Prompt prompt)
        {
            lock (_sync)
            {
                _queue.Enqueue(prompt);
                if (_speaking) return;
                _speaking = true;
            }
            Task.Run(SpeakQueue);
        }

        public void SpeakAsyncCancelAll()
        {
            Prompt[] cancelled;
            lock (_sync)
            {
                _cancelGeneration++;
                cancelled = _queue.ToArray();
                _queue.Clear();
            }
            foreach (var prompt in cancelled)
            {
                prompt.IsCompleted = true;
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, null, true));
            }
        }

        private void SpeakQueue()
        {
            while (true)
            {
                Prompt prompt;
                int generation;
                lock (_sync)
                {
                    if (_queue.Count == 0)
                    {
                        _speaking = false;
                        return;
                    }
                    prompt = _queue.Peek();
                    generation = _cancelGeneration;
                }
                SpeakStarted?.Invoke(this, new SpeakStartedEventArgs(prompt));
                Exception error = null;
                bool cancelled = false;
                try
                {
                    cancelled = !Render(prompt, generation);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                lock (_sync)
                {
                    if (_queue.Count == 0 || _queue.Peek() != prompt) continue;
                    _queue.Dequeue();
                }
                prompt.IsCompleted = true;
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(prompt, error, cancelled));
            }
        }

        /// <summary>Writes the prompt to the output. False when cancelled part way.</summary>
        private bool Render(Prompt prompt, int generation)
        {
            foreach (var part in prompt.Builder.Parts.ToList())
            {
                if (generation >= 0 && generation != Volatile.Read(ref _cancelGeneration)) return false;
                switch (part)
                {
                    case PromptBuilder.TextPart text:
                        SpeakText(text.Text);
                        break;
                    case PromptBuilder.BreakPart pause:
                        WriteSilence(pause.Duration);
                        break;
                    case PromptBuilder.BookmarkPart bookmark:
                        BookmarkReached?.Invoke(this, new BookmarkReachedEventArgs(prompt, bookmark.Name));
                        break;
                    case PromptBuilder.AudioPart audio:
                        byte[] samples;
                        try
                        {
                            samples = WaveFile.ReadSamples(audio.Path);
                        }
                        catch (Exception) when (audio.AlternateText != null)
                        {
                            // Audio that cannot be read is replaced by its alternate text, spoken as a text part.
                            SpeakText(audio.AlternateText);
                            break;
                        }
                        _output?.Write(samples, 0, samples.Length);
                        break;
                }
            }
            _output?.Flush();
            return true;
        }

        /// <summary>Text is spoken as silence, 80 ms a character.</summary>
        private void SpeakText(string text)
        {
            WriteSilence(TimeSpan.FromMilliseconds(80 * text.Length));
        }

        private void WriteSilence(TimeSpan duration)
        {
            if (_output == null) return;
            long bytes = (long)(duration.TotalSeconds * _format.AverageBytesPerSecond);
            bytes -= bytes % Math.Max(1, _format.BlockAlign);
            var buffer = new byte[Math.Min(bytes, 64 * 1024)];
            while (bytes > 0)
            {
                int n = (int)Math.Min(bytes, buffer.Length);
                _output.Write(buffer, 0, n);
                bytes -= n;
            }
        }

        public void Dispose()
        {
            SpeakAsyncCancelAll();
            _output = null;
        }
    }

    /// <summary>Reads the samples of a RIFF/WAVE file.</summary>
    internal static class WaveFile
    {
        public static byte[] ReadSamples(string path)
        {
            byte[] data = File.ReadAllBytes(path);
            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RIFF" || Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                throw new FormatException("Not a RIFF/WAVE audio file: " + path);
            int pos = 12;
            bool fmt = false;
            while (pos + 8 <= data.Length)
            {
                string id = Encoding.ASCII.GetString(data, pos, 4);
                int size = BitConverter.ToInt32(data, pos + 4);
                if (size < 0 || pos + 8 + (long)size > data.Length) break;
                if (id == "fmt ") fmt = true;
                if (id == "data")
                {
                    if (!fmt) break;
                    var samples = new byte[size];
                    Array.Copy(data, pos + 8, samples, 0, size);
                    return samples;
                }
                pos += 8 + size + (size & 1);
            }
            throw new FormatException("Invalid WAVE file, no format or data chunk: " + path);
        }
    }
}
