// Plain stand-in for the Microsoft.Speech engine: the synthesizer, prompt builder, installed voices and
// recognizers, and audio format types that the IVR REST services call. No speech is produced or recognized.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.AudioFormat
{
    public enum AudioBitsPerSample { Eight = 8, Sixteen = 16 }
    public enum AudioChannel { Mono = 1, Stereo = 2 }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }

        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int ChannelCount { get; private set; }
    }
}

namespace Microsoft.Speech.Synthesis
{
    public class VoiceInfo
    {
        internal VoiceInfo(string name, CultureInfo culture) { Name = name; Culture = culture; }
        public string Name { get; private set; }
        public string Description { get { return Name; } }
        public CultureInfo Culture { get; private set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info) { VoiceInfo = info; Enabled = true; }
        public VoiceInfo VoiceInfo { get; private set; }
        public bool Enabled { get; set; }
    }

    public class PromptBuilder
    {
        internal readonly List<string> AudioFiles = new List<string>();
        internal readonly StringBuilder Text = new StringBuilder();

        public PromptBuilder() : this(CultureInfo.CurrentCulture) { }
        public PromptBuilder(CultureInfo culture) { Culture = culture; }

        public CultureInfo Culture { get; set; }
        public void AppendAudio(string path) { AudioFiles.Add(path); }
        public void AppendText(string textToSpeak) { Text.Append(textToSpeak); }
        public void AppendSsmlMarkup(string ssmlMarkup) { Text.Append(ssmlMarkup); }
    }

    public class SpeakStartedEventArgs : EventArgs { }

    public class SpeakCompletedEventArgs : EventArgs
    {
        internal SpeakCompletedEventArgs(Exception error, bool cancelled) { Error = error; Cancelled = cancelled; }
        public Exception Error { get; private set; }
        public bool Cancelled { get; private set; }
    }

    public class SpeechSynthesizer : IDisposable
    {
        Stream output;
        SpeechAudioFormatInfo outputFormat;

        public event EventHandler<SpeakStartedEventArgs> SpeakStarted;
        public event EventHandler<SpeakCompletedEventArgs> SpeakCompleted;

        /// <summary>The one voice of this stand-in engine.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            return new ReadOnlyCollection<InstalledVoice>(new[] { new InstalledVoice(new VoiceInfo("Stand-in Voice en-US", new CultureInfo("en-US"))) });
        }

        public void SetOutputToAudioStream(Stream audioDestination, SpeechAudioFormatInfo formatInfo)
        {
            output = audioDestination;
            outputFormat = formatInfo;
        }

        /// <summary>Checks each audio file of the prompt is a RIFF/WAVE file (FormatException otherwise) and writes 100 ms of silence per word.</summary>
        public void Speak(PromptBuilder prompt)
        {
            foreach (var file in prompt.AudioFiles)
                using (var reader = new BinaryReader(File.OpenRead(file)))
                {
                    var header = reader.ReadBytes(12);
                    if (header.Length < 12 || Encoding.ASCII.GetString(header, 0, 4) != "RIFF" || Encoding.ASCII.GetString(header, 8, 4) != "WAVE")
                        throw new FormatException("The audio file '" + Path.GetFileName(file) + "' is not a valid wave file.");
                }
            if (output != null && outputFormat != null)
            {
                int words = prompt.Text.ToString().Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Length;
                var silence = new byte[outputFormat.SamplesPerSecond / 10 * outputFormat.BitsPerSample / 8 * outputFormat.ChannelCount * words];
                output.Write(silence, 0, silence.Length);
            }
        }

        public void SpeakAsync(PromptBuilder prompt)
        {
            Task.Run(() =>
            {
                SpeakStarted?.Invoke(this, new SpeakStartedEventArgs());
                Exception error = null;
                try { Speak(prompt); } catch (Exception ex) { error = ex; }
                SpeakCompleted?.Invoke(this, new SpeakCompletedEventArgs(error, false));
            });
        }

        public void SpeakAsyncCancelAll() { }

        public void Dispose() { }
    }
}

namespace Microsoft.Speech.Recognition
{
    public class RecognizerInfo
    {
        internal RecognizerInfo(string id, CultureInfo culture) { Id = id; Culture = culture; }
        public string Id { get; private set; }
        public CultureInfo Culture { get; private set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        /// <summary>The one recognizer of this stand-in engine.</summary>
        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(new[] { new RecognizerInfo("SR_MS_en-US_TELE_11.0", new CultureInfo("en-US")) });
        }

        public void Dispose() { }
    }
}
