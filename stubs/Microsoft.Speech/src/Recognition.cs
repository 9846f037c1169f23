// Stand-in for Microsoft.Speech.Recognition: the installed recognizer, grammars built from phrases and
// choices, a DTMF recognition engine that matches the tones it is given against its grammars, and a
// speech recognition engine that hears nothing (its recognitions end at the initial silence timeout)
// but matches emulated text.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Speech.AudioFormat;

namespace Microsoft.Speech.Recognition
{
    public class RecognizerInfo
    {
        internal RecognizerInfo(string id, CultureInfo culture)
        {
            Id = id;
            Culture = culture;
        }

        public string Id { get; }
        public string Name => Id;
        public CultureInfo Culture { get; }
    }

    /// <summary>A phrase with the semantic value a match of it returns.</summary>
    public class SemanticResultValue
    {
        public SemanticResultValue(string phrase, object value)
        {
            Phrase = phrase;
            Value = value;
        }

        public string Phrase { get; }
        public object Value { get; }
    }

    public class Choices
    {
        internal readonly List<GrammarBuilder> Alternatives = new List<GrammarBuilder>();

        public Choices() { }
        public Choices(params string[] phrases) { Add(phrases); }
        public Choices(params GrammarBuilder[] alternatives) { Add(alternatives); }

        public void Add(params string[] phrases)
        {
            Alternatives.AddRange(phrases.Select(p => new GrammarBuilder(p)));
        }

        public void Add(params GrammarBuilder[] alternatives)
        {
            Alternatives.AddRange(alternatives);
        }
    }

    /// <summary>A sequence of elements: phrases, or choices repeated between a minimum and maximum.</summary>
    public class GrammarBuilder
    {
        internal class Element
        {
            public string[] Words;
            public object Value;
            public List<GrammarBuilder> Alternatives;
            public int Min = 1;
            public int Max = 1;
        }

        internal readonly List<Element> Elements = new List<Element>();

        public GrammarBuilder() { }
        public GrammarBuilder(string phrase) { Append(phrase); }
        public GrammarBuilder(Choices alternateChoices) : this(alternateChoices, 1, 1) { }

        public GrammarBuilder(Choices alternateChoices, int minRepeat, int maxRepeat)
        {
            if (minRepeat < 0 || maxRepeat < minRepeat) throw new ArgumentOutOfRangeException(nameof(maxRepeat));
            Elements.Add(new Element { Alternatives = alternateChoices.Alternatives, Min = minRepeat, Max = maxRepeat });
        }

        public GrammarBuilder(SemanticResultValue semanticValue)
        {
            Elements.Add(new Element { Words = Split(semanticValue.Phrase), Value = semanticValue.Value });
        }

        public CultureInfo Culture { get; set; }

        public void Append(string phrase)
        {
            Elements.Add(new Element { Words = Split(phrase) });
        }

        public void Append(GrammarBuilder builder)
        {
            Elements.Add(new Element { Alternatives = new List<GrammarBuilder> { builder } });
        }

        private static string[] Split(string phrase)
        {
            return (phrase ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>An end position meaning: all words were used and the match needs more.</summary>
        internal const int Partial = int.MaxValue;

        /// <summary>
        /// Each way this builder matches the words from <paramref name="start"/>: where it ends and the
        /// semantic value met (<see cref="Partial"/> when the words run out inside a match).
        /// </summary>
        internal IEnumerable<(int End, object Value)> Match(IList<string> words, int start)
        {
            return MatchFrom(0, words, start, null);
        }

        private IEnumerable<(int End, object Value)> MatchFrom(int element, IList<string> words, int pos, object value)
        {
            if (element == Elements.Count || pos == Partial)
            {
                yield return (pos, value);
                yield break;
            }
            foreach (var (end, v) in MatchElement(Elements[element], 0, words, pos, value))
                foreach (var result in MatchFrom(element + 1, words, end, v))
                    yield return result;
        }

        private static IEnumerable<(int End, object Value)> MatchElement(Element e, int count, IList<string> words, int pos, object value)
        {
            if (count >= e.Min || pos == Partial) yield return (pos, value);
            if (count >= e.Max || pos == Partial) yield break;
            foreach (var (end, v) in MatchOnce(e, words, pos, value))
            {
                if (end == pos) continue;
                foreach (var result in MatchElement(e, count + 1, words, end, v)) yield return result;
            }
        }

        private static IEnumerable<(int End, object Value)> MatchOnce(Element e, IList<string> words, int pos, object value)
        {
            if (e.Words != null)
            {
                for (int i = 0; i < e.Words.Length; i++)
                {
                    if (pos + i == words.Count)
                    {
                        yield return (Partial, value);
                        yield break;
                    }
                    if (!String.Equals(e.Words[i], words[pos + i], StringComparison.OrdinalIgnoreCase)) yield break;
                }
                yield return (pos + e.Words.Length, e.Value ?? value);
                yield break;
            }
            foreach (var alternative in e.Alternatives)
                foreach (var (end, v) in alternative.Match(words, pos))
                    yield return (end, v ?? value);
        }
    }

    public class Grammar
    {
        public Grammar(GrammarBuilder builder)
        {
            Builder = builder ?? throw new ArgumentNullException(nameof(builder));
        }

        internal GrammarBuilder Builder { get; }
        public string Name { get; set; }
        public int Priority { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Loaded { get; internal set; }

        /// <summary>The semantic value of a whole match of the words; false when they do not match.</summary>
        /// <summary>True when more words could still make (another) match of the words.</summary>
        internal bool CanGrow(IList<string> words)
        {
            return Builder.Match(words, 0).Any(m => m.End == GrammarBuilder.Partial);
        }

        internal bool TryMatch(IList<string> words, out object value)
        {
            foreach (var (end, v) in Builder.Match(words, 0))
            {
                if (end == words.Count)
                {
                    value = v;
                    return true;
                }
            }
            value = null;
            return false;
        }
    }

    public class RecognizedWordUnit
    {
        internal RecognizedWordUnit(string text)
        {
            Text = text;
        }

        public string Text { get; }
        /// <summary>
        /// Always 1 in this stub; the real recognizer reports a computed confidence for each word.
        /// </summary>
        public float Confidence => 1f;
    }

    public class SemanticValue
    {
        internal SemanticValue(object value)
        {
            Value = value;
        }

        public object Value { get; }
        /// <summary>
        /// Always 1 in this stub; the real recognizer computes the confidence of the semantic
        /// value.
        /// </summary>
        public float Confidence => 1f;
    }

    public class RecognitionResult
    {
        internal RecognitionResult(Grammar grammar, IList<string> words, object value)
        {
            Grammar = grammar;
            Words = new ReadOnlyCollection<RecognizedWordUnit>(words.Select(w => new RecognizedWordUnit(w)).ToList());
            Text = String.Join(" ", words);
            Semantics = new SemanticValue(value ?? Text);
        }

        public Grammar Grammar { get; }
        public ReadOnlyCollection<RecognizedWordUnit> Words { get; }
        public string Text { get; }
        public SemanticValue Semantics { get; }
        /// <summary>
        /// Always 1 in this stub, whatever the input; a real recognition result carries the
        /// recognizer's computed confidence.
        /// </summary>
        public float Confidence => 1f;

        /// <summary>The match of the words in the loaded grammars, highest priority first; null for none.</summary>
        internal static RecognitionResult Find(IEnumerable<Grammar> grammars, IList<string> words)
        {
            if (words.Count == 0) return null;
            foreach (var grammar in grammars.Where(g => g.Enabled).OrderByDescending(g => g.Priority))
            {
                if (grammar.TryMatch(words, out object value)) return new RecognitionResult(grammar, words, value);
            }
            return null;
        }
    }

    public class LoadGrammarCompletedEventArgs : EventArgs
    {
        internal LoadGrammarCompletedEventArgs(Grammar grammar, Exception error)
        {
            Grammar = grammar;
            Error = error;
        }

        public Grammar Grammar { get; }
        public Exception Error { get; }
        public bool Cancelled => false;
    }

    public class RecognizeCompletedEventArgs : EventArgs
    {
        internal RecognizeCompletedEventArgs(RecognitionResult result, Exception error, bool cancelled, bool initialSilenceTimeout)
        {
            Result = result;
            Error = error;
            Cancelled = cancelled;
            InitialSilenceTimeout = initialSilenceTimeout;
        }

        public RecognitionResult Result { get; }
        public Exception Error { get; }
        public bool Cancelled { get; }
        public bool InitialSilenceTimeout { get; }
        /// <summary>
        /// This and InputStreamEnded are always false in this stub, because no audio is read; the
        /// real engine sets them when babble times out or the input stream ends.
        /// </summary>
        public bool BabbleTimeout => false;
        public bool InputStreamEnded => false;
    }

    public class EmulateRecognizeCompletedEventArgs : EventArgs
    {
        internal EmulateRecognizeCompletedEventArgs(RecognitionResult result, Exception error, bool cancelled)
        {
            Result = result;
            Error = error;
            Cancelled = cancelled;
        }

        public RecognitionResult Result { get; }
        public Exception Error { get; }
        public bool Cancelled { get; }
    }

    public class SpeechDetectedEventArgs : EventArgs
    {
    }

    public enum RecognizeMode
    {
        Single,
        Multiple
    }

    /// <summary>Grammar loading, shared by both engines: a grammar loads asynchronously.</summary>
    public abstract class RecognitionEngineBase : IDisposable
    {
        protected readonly object _sync = new object();
        private readonly List<Grammar> _grammars = new List<Grammar>();

        public ReadOnlyCollection<Grammar> Grammars
        {
            get { lock (_sync) return new ReadOnlyCollection<Grammar>(_grammars.ToList()); }
        }

        public TimeSpan InitialSilenceTimeout { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan EndSilenceTimeoutAmbiguous { get; set; } = TimeSpan.FromMilliseconds(500);

        public event EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted;

        public void LoadGrammarAsync(Grammar grammar)
        {
            if (grammar == null) throw new ArgumentNullException(nameof(grammar));
            Task.Run(() =>
            {
                lock (_sync)
                {
                    if (!_grammars.Contains(grammar)) _grammars.Add(grammar);
                    grammar.Loaded = true;
                }
                LoadGrammarCompleted?.Invoke(this, new LoadGrammarCompletedEventArgs(grammar, null));
            });
        }

        public void UnloadAllGrammars()
        {
            lock (_sync)
            {
                foreach (var g in _grammars) g.Loaded = false;
                _grammars.Clear();
            }
        }

        public virtual void Dispose()
        {
            UnloadAllGrammars();
        }
    }

    public class SpeechRecognitionEngine : RecognitionEngineBase
    {
        /// <summary>
        /// A single fixed en-US recognizer stands in for what is installed. The real
        /// InstalledRecognizers reports the recognizers actually present on the machine, so
        /// constructors given any other id or culture throw here.
        /// </summary>
        internal static readonly RecognizerInfo[] s_recognizers = { new RecognizerInfo("StandIn-en-US-11.0", new CultureInfo("en-US")) };

        private readonly Dictionary<string, int> _settings = new Dictionary<string, int>();
        private CancellationTokenSource _recognition;

        public SpeechRecognitionEngine() : this(s_recognizers[0].Id) { }

        public SpeechRecognitionEngine(string recognizerId)
        {
            RecognizerInfo = s_recognizers.FirstOrDefault(r => r.Id == recognizerId)
                ?? throw new ArgumentException("Recognizer not installed: " + recognizerId);
        }

        public SpeechRecognitionEngine(CultureInfo culture)
        {
            RecognizerInfo = s_recognizers.FirstOrDefault(r => r.Culture.Equals(culture))
                ?? throw new ArgumentException("No recognizer installed for " + culture);
        }

        public static ReadOnlyCollection<RecognizerInfo> InstalledRecognizers()
        {
            return new ReadOnlyCollection<RecognizerInfo>(s_recognizers);
        }

        public RecognizerInfo RecognizerInfo { get; }
        public TimeSpan BabbleTimeout { get; set; }
        public TimeSpan EndSilenceTimeout { get; set; } = TimeSpan.FromMilliseconds(150);
        internal Stream Input { get; private set; }

        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;
        public event EventHandler<EmulateRecognizeCompletedEventArgs> EmulateRecognizeCompleted;
        public event EventHandler<SpeechDetectedEventArgs> SpeechDetected;

        public void UpdateRecognizerSetting(string settingName, int updatedValue)
        {
            lock (_sync) _settings[settingName] = updatedValue;
        }

        public object QueryRecognizerSetting(string settingName)
        {
            lock (_sync) return _settings.TryGetValue(settingName, out int value) ? value : 0;
        }

        public void SetInputToAudioStream(Stream audioSource, SpeechAudioFormatInfo audioFormat)
        {
            // The audio format is ignored here and nothing is decoded; the real engine uses it to
            // read the stream as audio to recognize.
            Input = audioSource;
        }

        /// <summary>No speech is heard here: the recognition ends at the initial silence timeout.</summary>
        public void RecognizeAsync()
        {
            RecognizeAsync(RecognizeMode.Single);
        }

        public void RecognizeAsync(RecognizeMode mode)
        {
            var cts = new CancellationTokenSource();
            lock (_sync)
            {
                if (_recognition != null) throw new InvalidOperationException("A recognition is already running");
                _recognition = cts;
            }
            Task.Delay(InitialSilenceTimeout, cts.Token).ContinueWith(t => Complete(cts, new RecognizeCompletedEventArgs(null, null, t.IsCanceled, !t.IsCanceled)));
        }

        public void RecognizeAsyncCancel()
        {
            CancellationTokenSource cts;
            lock (_sync) cts = _recognition;
            cts?.Cancel();
        }

        private void Complete(CancellationTokenSource cts, RecognizeCompletedEventArgs args)
        {
            lock (_sync)
            {
                if (_recognition != cts) return;
                _recognition = null;
            }
            RecognizeCompleted?.Invoke(this, args);
        }

        /// <summary>Recognizes the text as if it were spoken: its words are matched against the grammars.</summary>
        public void EmulateRecognizeAsync(string inputText)
        {
            Task.Run(() =>
            {
                var words = (inputText ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                SpeechDetected?.Invoke(this, new SpeechDetectedEventArgs());
                EmulateRecognizeCompleted?.Invoke(this, new EmulateRecognizeCompletedEventArgs(RecognitionResult.Find(Grammars, words), null, false));
            });
        }
    }

    /// <summary>DTMF tones with their RFC 2833 event numbers.</summary>
    public enum DtmfTone : byte
    {
        Dtmf0 = 0,
        Dtmf1 = 1,
        Dtmf2 = 2,
        Dtmf3 = 3,
        Dtmf4 = 4,
        Dtmf5 = 5,
        Dtmf6 = 6,
        Dtmf7 = 7,
        Dtmf8 = 8,
        Dtmf9 = 9,
        Star = 10,
        Pound = 11,
        DtmfA = 12,
        DtmfB = 13,
        DtmfC = 14,
        DtmfD = 15,
        Dtmf15 = 15,
        DtmfFlash = 16,
        None = 255
    }

    public class DtmfHypothesizedEventArgs : EventArgs
    {
        internal DtmfHypothesizedEventArgs(RecognitionResult result)
        {
            Result = result;
        }

        public RecognitionResult Result { get; }
    }

    public class DtmfRecognizeCompletedEventArgs : EventArgs
    {
        internal DtmfRecognizeCompletedEventArgs(RecognitionResult result, Exception error, bool cancelled)
        {
            Result = result;
            Error = error;
            Cancelled = cancelled;
        }

        public RecognitionResult Result { get; }
        public Exception Error { get; }
        public bool Cancelled { get; }
    }

    /// <summary>
    /// Recognizes the tones given to it against the loaded grammars. A recognition ends at a
    /// termination tone (given by the caller, or the one set, which may be None: then only an
    /// emulated None ends it), when the tones can no longer become a match, when a complete match cannot
    /// grow, or after a timeout: initial silence before the first tone, inter-tone silence after it,
    /// EndSilenceTimeoutAmbiguous after a complete match that could still grow.
    /// </summary>
    public class DtmfRecognitionEngine : RecognitionEngineBase
    {
        private static readonly string[] s_words = { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "#", "A", "B", "C", "D" };
        private readonly List<string> _tones = new List<string>();
        private readonly List<DtmfTone> _terminationTones = new List<DtmfTone>();
        private bool _recognizing;
        private int _generation;
        private Timer _timer;

        public TimeSpan InterToneTimeout { get; set; } = TimeSpan.FromSeconds(2);

        public event EventHandler<DtmfHypothesizedEventArgs> DtmfHypothesized;
        public event EventHandler<DtmfRecognizeCompletedEventArgs> RecognizeCompleted;

        public void SetTerminationTone(DtmfTone tone)
        {
            lock (_sync)
            {
                _terminationTones.Clear();
                _terminationTones.Add(tone);
            }
        }

        public ReadOnlyCollection<DtmfTone> GetTerminationTones()
        {
            lock (_sync) return new ReadOnlyCollection<DtmfTone>(_terminationTones.ToList());
        }

        public void FlushToneBuffer()
        {
            lock (_sync) _tones.Clear();
        }

        public void RecognizeAsync()
        {
            RecognizeAsync(false);
        }

        /// <summary>Starts a recognition; tones buffered before it count unless flushed.</summary>
        public void RecognizeAsync(bool flushToneBuffer)
        {
            bool hasTones;
            lock (_sync)
            {
                if (_recognizing) throw new InvalidOperationException("A recognition is already running");
                _recognizing = true;
                if (flushToneBuffer) _tones.Clear();
                hasTones = _tones.Count > 0;
                Arm(hasTones ? InterToneTimeout : InitialSilenceTimeout);
            }
            if (hasTones) Task.Run(() => Evaluate(false));
        }

        public void RecognizeAsyncCancel()
        {
            Finish(new DtmfRecognizeCompletedEventArgs(null, null, true));
        }

        public void AddTone(DtmfTone tone)
        {
            AddTone((byte)tone);
        }

        public void AddTone(byte tone)
        {
            bool terminate;
            lock (_sync)
            {
                terminate = _terminationTones.Any(t => (byte)t == tone);
                if (!terminate && tone >= s_words.Length) throw new ArgumentOutOfRangeException(nameof(tone), tone, "Not a DTMF key");
                if (!terminate) _tones.Add(s_words[tone]);
                if (!_recognizing) return;
            }
            Evaluate(terminate);
        }

        private void Evaluate(bool terminated)
        {
            List<string> words;
            lock (_sync) words = _tones.ToList();
            var grammars = Grammars;
            var result = RecognitionResult.Find(grammars, words);
            if (result != null) DtmfHypothesized?.Invoke(this, new DtmfHypothesizedEventArgs(result));

            lock (_sync)
            {
                if (!_recognizing) return;
                if (!terminated && !_tones.SequenceEqual(words)) return;
            }
            if (terminated || !grammars.Any(g => g.Enabled && g.CanGrow(words)))
            {
                Finish(new DtmfRecognizeCompletedEventArgs(result, null, false));
                return;
            }
            lock (_sync) Arm(result != null ? EndSilenceTimeoutAmbiguous : InterToneTimeout);
        }

        private void Arm(TimeSpan due)
        {
            int generation = ++_generation;
            _timer?.Dispose();
            _timer = new Timer(_ => TimedOut(generation), null, due, Timeout.InfiniteTimeSpan);
        }

        private void TimedOut(int generation)
        {
            List<string> words;
            lock (_sync)
            {
                if (generation != _generation || !_recognizing) return;
                words = _tones.ToList();
            }
            Finish(new DtmfRecognizeCompletedEventArgs(RecognitionResult.Find(Grammars, words), null, false));
        }

        private void Finish(DtmfRecognizeCompletedEventArgs args)
        {
            lock (_sync)
            {
                if (!_recognizing) return;
                _recognizing = false;
                _generation++;
                _timer?.Dispose();
                _timer = null;
                _tones.Clear();
            }
            RecognizeCompleted?.Invoke(this, args);
        }

        public override void Dispose()
        {
            lock (_sync)
            {
                _recognizing = false;
                _timer?.Dispose();
            }
            base.Dispose();
        }
    }
}
