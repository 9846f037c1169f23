/*
 * Finds the languages and voices usable for both speech synthesis and speech recognition by
 * intersecting the installed synthesizer voices with the cultures of the installed recognizers.
 * Both public methods build the recognizer culture set first, which also yields a platform version
 * taken from the first recognizer. That version is then turned into a download page link. Only
 * culture tags longer than four characters, such as "en-US", take part, so neutral tags such as
 * "en" are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.Common.Web;
using Microsoft.Speech.Synthesis;
using Microsoft.Speech.Recognition;
using NLog;

namespace Ivr.ServiceInterface
{
    internal class LanguagesHelper
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public Voice GetVoices(string language)
        {
            HashSet<string> voices = new HashSet<string>();
            int recognizerVersion = 0;
            Dictionary<string, string> speechRecognitionLanguages = SpeechRecognitionLanguages(out recognizerVersion);
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            {
                IEnumerable<InstalledVoice> voicesTTS = synth.GetInstalledVoices();
                foreach (InstalledVoice voiceTTS in voicesTTS)
                {
                    VoiceInfo info = voiceTTS.VoiceInfo;
                    string detailUrl_Ignore;
                    // A voice counts only if its tag is also a recognizer culture and equals the
                    // requested language ignoring case; the recognizer lookup itself is
                    // case-sensitive, since the dictionary uses the default string comparer, and a
                    // null language matches nothing and yields an empty set.
                    if (info.Culture != null && info.Culture.IetfLanguageTag != null && info.Culture.IetfLanguageTag.Length > 4
                        && speechRecognitionLanguages.TryGetValue(info.Culture.IetfLanguageTag, out detailUrl_Ignore)
                        && info.Culture.IetfLanguageTag.Equals(language, StringComparison.OrdinalIgnoreCase))
                    {
                        // The HashSet keeps each voice description once, even if several installed
                        // voices share it.
                        voices.Add(info.Description);
                    }
                }
            }
            return new Voice()
            {
                Voices = voices,
                DownloadUrl = DownloadLink(recognizerVersion)
            };
        }

        public Language GetInstalledLanguages()
        {
            HashSet<string> languages = new HashSet<string>();
            int recognizerVersion = 0;
            Dictionary<string, string> speechRecognitionLanguages = SpeechRecognitionLanguages(out recognizerVersion);
            using (SpeechSynthesizer synth = new SpeechSynthesizer())
            {
                IEnumerable<InstalledVoice> voicesTTS = synth.GetInstalledVoices();
                foreach (InstalledVoice voiceTTS in voicesTTS)
                {
                    VoiceInfo info = voiceTTS.VoiceInfo;
                    string detailUrl_Ignore;
                    if (info.Culture != null && info.Culture.IetfLanguageTag != null && info.Culture.IetfLanguageTag.Length > 4
                        && speechRecognitionLanguages.TryGetValue(info.Culture.IetfLanguageTag, out detailUrl_Ignore))
                    {
                        // Several voices of one culture add its tag only once.
                        languages.Add(info.Culture.IetfLanguageTag);
                    }
                }
            }
            return new Language()
            {
                Languages = languages,
                DownloadUrl = DownloadLink(recognizerVersion)
            };
        }

        private Dictionary<string, string> SpeechRecognitionLanguages(out int version)
        {
            Dictionary<string, string> speechRecognitionLanguages = new Dictionary<string, string>();
            int filterRecognizer = 0;
            version = 0;
            foreach (RecognizerInfo info in SpeechRecognitionEngine.InstalledRecognizers())
            {
                // Only the first recognizer enumerated sets the version; "10" is tested before
                // "11", so an Id containing both gives 10, and one containing neither leaves 0.
                if (filterRecognizer == 0)
                {
                    if (info.Id.Contains("10"))
                    {
                        version = 10;
                    }
                    else if (info.Id.Contains("11"))
                    {
                        version = 11;
                    }
                    filterRecognizer++;
                }
                // The stored values are all null, so the dictionary serves as a set: callers use
                // TryGetValue only for presence, which still returns true for a stored null.
                if (info.Culture != null && info.Culture.IetfLanguageTag != null && info.Culture.IetfLanguageTag.Length > 4)
                {
                    // A duplicate tag overwrites the earlier entry, so two recognizers with the
                    // same culture count once.
                    speechRecognitionLanguages[info.Culture.IetfLanguageTag] = null;
                }
            }
            return speechRecognitionLanguages;
        }

        private string DownloadLink(int version)
        {
            // Any other version, including 0 when no recognizer is installed, logs a warning and
            // gives a null DownloadUrl.
            if (version == 10)
            {
                return "http://www.microsoft.com/en-us/download/details.aspx?id=21924";
            }
            else if (version == 11)
            {
                return "http://www.microsoft.com/en-us/download/details.aspx?id=27224";
            }
            log.Warn("Unknown speech version");
            return null;
        }
    }
}
