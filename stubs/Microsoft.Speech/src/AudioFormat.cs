// Stand-in for Microsoft.Speech.AudioFormat: the description of a PCM audio format.
namespace Microsoft.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    public enum EncodingFormat
    {
        Pcm = 1,
        ALaw = 6,
        ULaw = 7
    }

    public class SpeechAudioFormatInfo
    {
        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            EncodingFormat = EncodingFormat.Pcm;
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = (int)bitsPerSample;
            ChannelCount = (int)channel;
        }

        public EncodingFormat EncodingFormat { get; }
        public int SamplesPerSecond { get; }
        public int BitsPerSample { get; }
        public int ChannelCount { get; }
        public int BlockAlign => ChannelCount * BitsPerSample / 8;
        public int AverageBytesPerSecond => SamplesPerSecond * BlockAlign;
    }
}
