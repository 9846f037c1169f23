/*
 * Maps the two 16-bit mono PCM formats of the collaboration audio stack, 8 kHz and 16 kHz, to
 * SpeechAudioFormatInfo instances built once in the static constructor, so every caller gets the
 * same two objects.
 */
using System;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Speech.AudioFormat;

namespace Ivr.AsyncSpeech
{
    class AudioFormats
    {
        static readonly SpeechAudioFormatInfo s_SpeechFormatPcm8k16bitMono;
        static readonly SpeechAudioFormatInfo s_SpeechFormatPcm16k16bitMono;


        static AudioFormats()
        {
            s_SpeechFormatPcm8k16bitMono = new SpeechAudioFormatInfo(
                    8000,
                    AudioBitsPerSample.Sixteen,
                    AudioChannel.Mono);
            s_SpeechFormatPcm16k16bitMono = new SpeechAudioFormatInfo(
                   16000,
                   AudioBitsPerSample.Sixteen,
                   AudioChannel.Mono);

        }

        public static SpeechAudioFormatInfo FromAudioFormat(AudioFormat audioFormat)
        {
            if (audioFormat == AudioFormat.Pcm8k16bitMono)
            {
                return s_SpeechFormatPcm8k16bitMono;
            }
            
            if (audioFormat == AudioFormat.Pcm16k16bitMono)
            {
                return s_SpeechFormatPcm16k16bitMono;
            }

           
            // Any other format, including other sample rates or channel layouts, is rejected with
            // an ArgumentException that names the format.
            throw new ArgumentException(string.Format("Unsupported AudioFormat: '{0}'", audioFormat));
        }


    }
}
