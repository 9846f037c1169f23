/*
 * Builds, once at start-up, the set of speech languages that have both an installed speech
 * recognition engine and at least one enabled synthesizer voice. Later requests for a language,
 * recognizer ID, voice name or culture are answered against that set. Init must run before any
 * getter; until then the defaults are null, and every lookup that falls back uses them. The
 * getters do not throw on an unknown or empty request: they substitute the default language,
 * recognizer or voice and log the substitution. Languages are matched case-insensitively, so
 * "en-us" finds "en-US".
 */
using Ivr.ServiceInterface;
using Microsoft.Speech.Recognition;
using Microsoft.Speech.Synthesis;
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Ivr.Platform
{
    internal class LanguageAndVoice
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Becomes the default whenever Init finds it among the usable languages; otherwise the
        /// first entry the dictionary enumerates is used.
        /// </summary>
        private static readonly string s_preferredDefaultLanguage = "en-US";


        /// <summary>
        /// Per-language record holding the culture, the ID of the one recognizer kept for it, and
        /// the voice names that Init adds in the order the synthesizer lists them.
        /// </summary>
        private class LanguangeInfo
        {
            private CultureInfo _culture;
            private string _speechRecogniztionId;
            private List<string> _voiceNames;

            public CultureInfo Culture
            {
                get { return _culture; }
            }

            public string SpeechRecogniztionId
            {
                get { return _speechRecogniztionId; }
            }

            public List<string> VoicesNames
            {
                get { return _voiceNames; }
            }

            public LanguangeInfo(CultureInfo culture, string speechRecogniztionId)
            {
                _culture = culture;
                _speechRecogniztionId = speechRecogniztionId;
                _voiceNames = new List<string>();
            }
        }

        private string _defaultLanguage;
        private string _defaultVoiceName;
        private string _defaultRecognizerId;
        /// <summary>
        /// Keyed by culture name with a case-insensitive comparer. After a successful Init every
        /// entry holds at least one voice name, so First() on any entry's voice list always finds
        /// an element.
        /// </summary>
        private Dictionary<string, LanguangeInfo> _languageSpeechIds;

        public string DefaultInstalledLanguage
        {
            get
            {
                return _defaultLanguage;
            }
        }

        public string DefaultInstalledVoiceName
        {
            get
            {
                return _defaultVoiceName;
            }
        }

        public LanguageAndVoice()
        {
            _languageSpeechIds = new Dictionary<string, LanguangeInfo>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Works in three passes: it collects one recognizer per culture, attaches enabled voices
        /// to cultures that have a recognizer, then drops cultures left without a voice. It throws
        /// NotSupportedException if either the first or the last pass leaves nothing, and any
        /// exception is logged as fatal and rethrown to the caller.
        /// </summary>
        public void Init()
        {
            try
            {
                foreach (RecognizerInfo recI in SpeechRecognitionEngine.InstalledRecognizers())
                {
                    if (recI.Culture != null && !string.IsNullOrEmpty(recI.Culture.Name))
                    {
                        log.Info("Found installed SpeechRecognitionEngine language: '{0}', ID: '{1}'", recI.Culture.Name, recI.Id);
                        // When several recognizers share a culture, the first one enumerated is
                        // kept and the later ones are only logged.
                        if (_languageSpeechIds.ContainsKey(recI.Culture.Name))
                        {
                            log.Warn("Another SpeechRecognitionEngine with ID '{0}' already exists for language '{1}'. Ignoring", _languageSpeechIds[recI.Culture.Name].SpeechRecogniztionId, recI.Culture.Name);
                        }
                        else
                        {
                            _languageSpeechIds.Add(recI.Culture.Name, new LanguangeInfo(recI.Culture, recI.Id));
                        }
                    }
                }

                if (_languageSpeechIds.Count == 0)
                {
                    throw new NotSupportedException("No SpeechRecognitionEngine languages installed");
                }

                using (SpeechSynthesizer synth = new SpeechSynthesizer())
                {
                    foreach (InstalledVoice voice in synth.GetInstalledVoices())
                    {
                        // Disabled voices are skipped silently; enabled voices for a culture with
                        // no recognizer are logged and dropped.
                        if (voice.Enabled)
                        {
                            if (_languageSpeechIds.ContainsKey(voice.VoiceInfo.Culture.Name))
                            {
                                log.Info("Found installed SpeechSynthesizer language: '{0}'. Adding allowed voice name: '{1}'",
                                    voice.VoiceInfo.Culture.Name, voice.VoiceInfo.Name);
                                _languageSpeechIds[voice.VoiceInfo.Culture.Name].VoicesNames.Add(voice.VoiceInfo.Name);
                            }
                            else
                            {
                                log.Warn("Found installed SpeechSynthesizer language: '{0}' voice name '{1}' without matching SpeechRecognitionEngine. Ignoring",
                                    voice.VoiceInfo.Culture.Name, voice.VoiceInfo.Name);
                            }
                        }
                    }
                }

                // Keys are gathered first and removed in a second loop because removing from a
                // Dictionary while enumerating it throws InvalidOperationException.
                List<string> keysToRemove = new List<string>();
                foreach (KeyValuePair<string, LanguangeInfo> item in _languageSpeechIds)
                {
                    if (item.Value.VoicesNames.Count == 0)
                    {
                        log.Warn("Installed SpeechRecognitionEngine language '{0}' has no matching SpeechSynthesizer voice. Deleting it.", item.Key);
                        keysToRemove.Add(item.Key);
                    }
                }
                foreach (string key in keysToRemove)
                {
                    _languageSpeechIds.Remove(key);
                }

                if (_languageSpeechIds.Count == 0)
                {
                    throw new NotSupportedException("No SpeechSynthesizer voices installed or none match SpeechRecognitionEngine languages");
                }

                if (_languageSpeechIds.ContainsKey(s_preferredDefaultLanguage))
                {
                    _defaultLanguage = s_preferredDefaultLanguage;
                }
                else
                {
                    _defaultLanguage = _languageSpeechIds.First().Key;
                }
                // Example: with en-US usable and its voices listed as A then B, the defaults
                // become en-US, its recognizer ID and voice A.
                _defaultRecognizerId = _languageSpeechIds[_defaultLanguage].SpeechRecogniztionId;
                _defaultVoiceName = _languageSpeechIds[_defaultLanguage].VoicesNames.First();
                log.Info("Default language/recognizer/voice set to '{0}'/'{1}'/'{2}'", _defaultLanguage, _defaultRecognizerId, _defaultVoiceName);
            }
            catch (Exception ex)
            {
                log.Fatal("Error getting installed languages/voices", ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns an installed language, or a name found in virtualLanguages even though it has no
        /// recognizer or voice; GetSpeechRecognizerId and GetVoiceName then fall back to the
        /// defaults for it. Any other name becomes the default. Example: "fr-FR" with only en-US
        /// installed and no virtual list returns "en-US" with a warning.
        /// </summary>
        public string GetLanguage(string desiredLanguage, IEnumerable<string> virtualLanguages)
        {
            if (!string.IsNullOrEmpty(desiredLanguage))
            {
                if (_languageSpeechIds.ContainsKey(desiredLanguage))
                {
                    return desiredLanguage;
                }
                if (virtualLanguages != null && virtualLanguages.Contains(desiredLanguage))
                {
                    return desiredLanguage;
                }
                log.Warn("Specified language '{0}' not found. Overriding with '{1}'", desiredLanguage, _defaultLanguage);
                return _defaultLanguage;
            }
            return _defaultLanguage;
        }

        /// <summary>
        /// Returns the recognizer ID kept for the language; empty, unknown and virtual languages
        /// all get the default recognizer ID.
        /// </summary>
        public string GetSpeechRecognizerId(string desiredLanguage)
        {
            if (!string.IsNullOrEmpty(desiredLanguage))
            {
                if (_languageSpeechIds.ContainsKey(desiredLanguage))
                {
                    return _languageSpeechIds[desiredLanguage].SpeechRecogniztionId;
                }
                log.Info("Specified language '{0}' has no speech recognizer (Ignore for virtual languages). Overriding with '{1}'", desiredLanguage, _defaultRecognizerId);
                return _defaultRecognizerId;
            }
            return _defaultRecognizerId;
        }

        /// <summary>
        /// Falls back at each level: an empty language means the default language; within a known
        /// language, an empty or unlisted voice name yields that language's first voice; an unknown
        /// language yields the default voice. Voice names are compared exactly and
        /// case-sensitively. Example: asking for voice "X" under a language whose list is A, B
        /// returns A with a warning.
        /// </summary>
        public string GetVoiceName(string desiredLanguage, string desiredVoiceName)
        {
            if (string.IsNullOrEmpty(desiredLanguage))
            {
                desiredLanguage = _defaultLanguage;
            }

            LanguangeInfo desiredInfo;
            if (_languageSpeechIds.TryGetValue(desiredLanguage, out desiredInfo))
            {
                if (string.IsNullOrEmpty(desiredVoiceName))
                {
                    return desiredInfo.VoicesNames.First();
                }
                else
                {
                    if (desiredInfo.VoicesNames.Contains(desiredVoiceName))
                    {
                        return desiredVoiceName;
                    }

                    string replacementVoice = desiredInfo.VoicesNames.First();
                    log.Warn("Desired voice '{0}' not found or does not match desired language '{1}'. Using '{2}' instead", desiredVoiceName, desiredLanguage, replacementVoice);
                    return replacementVoice;
                }
            }
            
            log.Info("Specified language '{0}' has no voice. Using default '{1}' (Ignore for virtual languages)", desiredLanguage, _defaultVoiceName);
            return _defaultVoiceName;
        }

        /// <summary>
        /// Unlike the other getters it has no default: empty, unknown and virtual languages give
        /// null, which callers must handle.
        /// </summary>
        public CultureInfo GetCulture(string desiredLanguage)
        {
            if (!string.IsNullOrEmpty(desiredLanguage))
            {
                LanguangeInfo desiredInfo;
                if (_languageSpeechIds.TryGetValue(desiredLanguage, out desiredInfo))
                {
                    return desiredInfo.Culture;
                }
            }
            return null;
        }
    }

}
