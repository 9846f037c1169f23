/*
 * Drives a DTMF recognition engine so that recognition can be awaited as a task: tones go in
 * through AddTone, RecognizeAsync returns a task that completes when the engine's completion event
 * fires, and RecognizeAsyncCancel stops a running recognition. The _isRecognizing flag and the
 * tone counter are shared by these paths. The flag is set when recognition starts and cleared on
 * completion or cancel. The counter is reset on each start and stops recognition when too many
 * tones arrive. While recognition runs, a hypothesis handler decodes the grammar name and can
 * inject the termination tone so the engine finishes early. Static helpers convert between tone
 * strings, integers and DtmfTone values.
 */
namespace Ivr.AsyncSpeech {
  using System;
  using System.Collections.ObjectModel;
  using System.Threading;
  using System.Threading.Tasks;
  using Microsoft.Speech.Recognition;
  using NLog;
  using ServiceStack.Text;
  using Ivr.Common.Extensions;

  // Wraps DtmfRecognitionEngine
  // for asynchronous recognition
  internal class AsyncDtmfRecognizer : AsyncRecognizerBase {
    public const DtmfTone DummySuccessTone = DtmfTone.Dtmf15;

    private static Logger log = LogManager.GetCurrentClassLogger();

    private static readonly string[] s_allDtmf = new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "#" };
    private const int s_maxDtmfLength = 30;

    private DtmfRecognitionEngine _dtmfRecognizer;
    private bool _preFlushDtmf;
    /// <summary>
    /// Held as an int so RecognizeAsyncCancel can test and clear it atomically with
    /// Interlocked.CompareExchange; 1 while a recognition is running, 0 otherwise.
    /// </summary>
    private int _isRecognizing;
    /// <summary>
    /// Makes sure InputDetected fires at most once per recognition; RecognizeAsync resets it.
    /// </summary>
    private bool _detectedInput;
    /// <summary>
    /// Counts tones passed to AddTone since the last RecognizeAsync, including those that arrive
    /// while no recognition is running.
    /// </summary>
    private int _dtmfLength;
    /// <summary>
    /// Stays null until SetTerminationTone is called; until then EmulateTerminationTone adds
    /// nothing.
    /// </summary>
    private DtmfTone? _terminationTone;

    public override TimeSpan InitialSilenceTimeout {
      get {
        return _dtmfRecognizer.InitialSilenceTimeout;
      }
      set {
        _dtmfRecognizer.InitialSilenceTimeout = value;
      }
    }

    public TimeSpan InterToneTimeout {
      get {
        return _dtmfRecognizer.InterToneTimeout;
      }
      set {
        _dtmfRecognizer.InterToneTimeout = value;
      }
    }

    public override TimeSpan EndSilenceTimeoutAmbiguous {
      get {
        return _dtmfRecognizer.EndSilenceTimeoutAmbiguous;
      }
      set {
        _dtmfRecognizer.EndSilenceTimeoutAmbiguous = value;
      }
    }

    public override ReadOnlyCollection<Grammar> Grammars {
      get {
        return _dtmfRecognizer.Grammars;
      }
    }

    public AsyncDtmfRecognizer(bool preFlushDtmf) {
      _dtmfRecognizer = new DtmfRecognitionEngine();
      _preFlushDtmf = preFlushDtmf;
      // The engine waits up to an hour for the first tone unless the InitialSilenceTimeout
      // property is set later.
      _dtmfRecognizer.InitialSilenceTimeout = TimeSpan.FromHours(1);
    }

    /// <summary>
    /// The tone is kept here as well as on the engine, because EmulateTerminationTone needs the
    /// value to feed it back in.
    /// </summary>
    public void SetTerminationTone(DtmfTone tone) {
      _terminationTone = tone;
      _dtmfRecognizer.SetTerminationTone(tone);
    }

    public ReadOnlyCollection<DtmfTone> GetTerminationTones() {
      return _dtmfRecognizer.GetTerminationTones();
    }

    public void AddTone(byte toneId) {
      // The counter is incremented before the check, so 29 tones reach the engine and the 30th
      // cancels and flushes. From the 31st tone on, tones are dropped without further warnings
      // until RecognizeAsync resets the count.
      if (++_dtmfLength >= s_maxDtmfLength) {
        if (_dtmfLength == s_maxDtmfLength) {
          log.Warn("Maximum allowed DTMF length ({0}) reached. Canceling recognition", s_maxDtmfLength);
          // The cancel task is not awaited, so AddTone returns at once; the continuation only logs
          // a failure.
          RecognizeAsyncCancel().ContinueWith(t => {
            if (t.Exception != null) {
              log.WarnException(t.Exception, "Error canceling DTMF recognition");
            }
          });
          try {
            _dtmfRecognizer.FlushToneBuffer();
          } catch (Exception exception) {
            log.WarnException("_dtmfRecognizer.FlushToneBuffer error", exception);
          }
        }
        return;
      }

      // InputDetected fires only for the first tone of a running recognition; RecognizeAnyAsync
      // uses it to cancel the other recognizers.
      if (_isRecognizing != 0 && !_detectedInput) {
        _detectedInput = true;
        OnInputDetected();
      }
      // Progress is reported before the tone reaches the engine, so listeners see the digit before
      // any hypothesis or completion it may cause.
      OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfDigitInput, ProgressEvent.ProgressDataType.DtmfDigit, GetToneString(toneId)));
      _dtmfRecognizer.AddTone(toneId);
    }

    /// <summary>
    /// Casts the enum to its byte value and takes the same path, including the length limit and
    /// progress reporting.
    /// </summary>
    public void AddTone(DtmfTone tone) {
      AddTone((byte)tone);
    }

    protected override void InternalLoadGrammarAsync(Grammar grammar) {
      _dtmfRecognizer.LoadGrammarAsync(grammar);
    }

    public override void UnloadAllGrammars() {
      _dtmfRecognizer.UnloadAllGrammars();
    }

    protected override void InternalDispose() {
      // Disposal runs on a pool thread, so Dispose returns before the engine is released, and
      // errors are only logged.
      Task.Factory.StartNew(() => {
        try {
          _dtmfRecognizer.Dispose();
        } catch (Exception exception) {
          log.WarnException("Error disposing DtmfRecognitionEngine", exception);
        }
      });
    }

    /// <summary>
    /// Each call builds its own TaskCompletionSource and completion handler. The handler unhooks
    /// itself and the hypothesis handler, so a later call starts with fresh subscriptions. Errors
    /// raised by the start call fault the returned task; they do not propagate from this method.
    /// </summary>
    public override Task<RecognizeResult> RecognizeAsync() {
      TaskCompletionSource<RecognizeResult> tcs = new TaskCompletionSource<RecognizeResult>();
      _detectedInput = false;
      EventHandler<DtmfRecognizeCompletedEventArgs> recognizeCompletedhandler = null;
      recognizeCompletedhandler = (sender, e) => {
        _isRecognizing = 0;
        _dtmfRecognizer.DtmfHypothesized -= DtmfHypothesized;
        _dtmfRecognizer.RecognizeCompleted -= recognizeCompletedhandler;

        OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfEndRecognize));
        // Outcomes are checked in this order: engine error, cancel, missing result, regex
        // mismatch, success. Each failure reports its reason string through progress before the
        // task is faulted or canceled.
        if (e.Error != null) {
          OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeFail, ProgressEvent.ProgressDataType.DtmfRecognizeFailReason, "Error"));
          tcs.TrySetException(e.Error);
        } else if (e.Cancelled) {
          OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeFail, ProgressEvent.ProgressDataType.DtmfRecognizeFailReason, "Canceled"));
          tcs.TrySetCanceled();
        } else if (e.Result == null) {
          OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeFail, ProgressEvent.ProgressDataType.DtmfRecognizeFailReason, "NoDetails"));
          tcs.TrySetException(new NoRecognitionException("Recognition failed"));
        } else if (ShouldFailRegexRecognition(e.Result)) {
          OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeFail, ProgressEvent.ProgressDataType.DtmfRecognizeFailReason, "RegexNoMatch"));
          tcs.TrySetException(new NoRecognitionException("Recognition failed. No Regex match"));
        } else {
          OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfRecognizeSuccess, ProgressEvent.ProgressDataType.DtmfRecognizeResult, e.Result.Text));
          tcs.TrySetResult(new RecognizeResult(e.Result));
        }
      };
      // Both handlers are attached before the engine starts, so a completion raised at once is not
      // missed.
      _dtmfRecognizer.DtmfHypothesized += DtmfHypothesized;
      _dtmfRecognizer.RecognizeCompleted += recognizeCompletedhandler;
      _dtmfLength = 0;
      try {
        // Set before the start call, so a completion raised during it clears it. A failed start
        // clears it again, so RecognizeAsyncCancel treats it as nothing to cancel.
        _isRecognizing = 1;
        _dtmfRecognizer.RecognizeAsync(_preFlushDtmf);
        OnRecognizerProgress(new ProgressEvent.ProgressEventArgs(ProgressEvent.ProgressEventType.DtmfStartRecognize));
      } catch (Exception exception) {
        _isRecognizing = 0;
        tcs.TrySetException(exception);
      }
      return tcs.Task;
    }

    private void DtmfHypothesized(object sender, DtmfHypothesizedEventArgs e) {
      // Grammar names are expected to be JSV-encoded GrammarDto values; hypotheses with no grammar
      // name are ignored.
      if (e.Result != null && e.Result.Grammar != null && e.Result.Grammar.Name != null) {
        bool shouldEmulateTermination = false;
        try {
          GrammarDto grammarDto = e.Result.Grammar.Name.FromJsv<GrammarDto>();
          if (grammarDto == null) {
            throw new InvalidOperationException("Null JSV decode of grammar name");
          } else if (grammarDto.Name == MenuChoiceGrammarName) {
            // A menu choice ends at once unless ambiguity is enabled, in which case the engine's
            // own timeouts decide.
            shouldEmulateTermination = !grammarDto.EnableMenuAmbiguity;
          } else if (grammarDto.Name == NumberInputGrammarName) {
            if (grammarDto.MaxLength > 0) {
              // With MaxLength 4, the hypothesis for the fourth digit has four words and triggers
              // termination, so the caller need not press the termination tone.
              if (e.Result.Words != null && e.Result.Words.Count == grammarDto.MaxLength) {
                shouldEmulateTermination = true;
              }
            } else if (!string.IsNullOrEmpty(grammarDto.Regex)) {
              // A regex grammar without MaxLength cannot tell when input is complete, so
              // termination is left to the caller's tone or the timeouts.
              shouldEmulateTermination = false;
            } else {
              throw new InvalidOperationException(string.Format("Unexpected JSV grammar name: '{0}'", e.Result.Grammar.Name));
            }
          }
        } catch (Exception ex) {
          // A decoding failure only logs, and shouldEmulateTermination stays false, so recognition
          // continues normally.
          log.WarnException(ex, "Error decoding JSV grammar name: '{0}'", e.Result.Grammar.Name);
        }
        if (shouldEmulateTermination) {
          // Unhooking first means that the hypothesis caused by the injected tone cannot trigger
          // another injection; RecognizeAsync re-attaches the handler on the next call.
          _dtmfRecognizer.DtmfHypothesized -= DtmfHypothesized;
          EmulateTerminationTone();
        }
      }
    }

    private void EmulateTerminationTone() {
      if (_terminationTone.HasValue) {
        // The tone goes straight to the engine, bypassing AddTone, so it is not counted and not
        // reported as progress.
        _dtmfRecognizer.AddTone(_terminationTone.Value);
      }
    }

    /// <summary>
    /// Forwards subscriptions to the engine's event, so the base class LoadGrammarAsync listens
    /// directly on the engine.
    /// </summary>
    protected override event EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted {
      add { _dtmfRecognizer.LoadGrammarCompleted += value; }
      remove { _dtmfRecognizer.LoadGrammarCompleted -= value; }
    }

    /// <summary>
    /// The returned task completes when the engine reports completion after the cancel, or at once
    /// if nothing was running.
    /// </summary>
    public override Task RecognizeAsyncCancel() {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      EventHandler<DtmfRecognizeCompletedEventArgs> handler = null;
      handler = (sender, e) => {
        _dtmfRecognizer.RecognizeCompleted -= handler;
        tcs.TrySetResult(true);
      };
      // The handler is attached before the flag is cleared, so a completion raised during the
      // cancel call still completes the task.
      _dtmfRecognizer.RecognizeCompleted += handler;
      // Only the caller that swaps 1 to 0 asks the engine to cancel. If the flag was already 0,
      // there is nothing to wait for, and the handler is removed again.
      if (Interlocked.CompareExchange(ref _isRecognizing, 0, 1) == 0) {
        _dtmfRecognizer.RecognizeCompleted -= handler;
        tcs.TrySetResult(true);
      } else {
        try {
          _dtmfRecognizer.RecognizeAsyncCancel();
        } catch (Exception exception) {
          tcs.TrySetException(exception);
        }
      }

      return tcs.Task;
    }

    /// <summary>
    /// Letters A to D are accepted in either case; any other string, including null, throws
    /// ArgumentException.
    /// </summary>
    public static DtmfTone ToTone(string toneStr) {
      switch (toneStr) {
        case "0": return DtmfTone.Dtmf0;
        case "1": return DtmfTone.Dtmf1;
        case "2": return DtmfTone.Dtmf2;
        case "3": return DtmfTone.Dtmf3;
        case "4": return DtmfTone.Dtmf4;
        case "5": return DtmfTone.Dtmf5;
        case "6": return DtmfTone.Dtmf6;
        case "7": return DtmfTone.Dtmf7;
        case "8": return DtmfTone.Dtmf8;
        case "9": return DtmfTone.Dtmf9;
        case "*": return DtmfTone.Star;
        case "#": return DtmfTone.Pound;
        case "A": return DtmfTone.DtmfA;
        case "B": return DtmfTone.DtmfB;
        case "C": return DtmfTone.DtmfC;
        case "D": return DtmfTone.DtmfD;
        case "a": return DtmfTone.DtmfA;
        case "b": return DtmfTone.DtmfB;
        case "c": return DtmfTone.DtmfC;
        case "d": return DtmfTone.DtmfD;
        default:
        throw new ArgumentException("Invalid DTMF tone: " + toneStr);
      }
    }

    /// <summary>
    /// Works on raw tone values such as the bytes AddTone receives. Unlike the DtmfTone overload,
    /// it also maps the flash tone.
    /// </summary>
    public static string GetToneString(int tone) {
      switch (tone) {
        case (int)DtmfTone.Dtmf0: return "0";
        case (int)DtmfTone.Dtmf1: return "1";
        case (int)DtmfTone.Dtmf2: return "2";
        case (int)DtmfTone.Dtmf3: return "3";
        case (int)DtmfTone.Dtmf4: return "4";
        case (int)DtmfTone.Dtmf5: return "5";
        case (int)DtmfTone.Dtmf6: return "6";
        case (int)DtmfTone.Dtmf7: return "7";
        case (int)DtmfTone.Dtmf8: return "8";
        case (int)DtmfTone.Dtmf9: return "9";
        case (int)DtmfTone.Star: return "*";
        case (int)DtmfTone.Pound: return "#";
        case (int)DtmfTone.DtmfA: return "A";
        case (int)DtmfTone.DtmfB: return "B";
        case (int)DtmfTone.DtmfC: return "C";
        case (int)DtmfTone.DtmfD: return "D";
        case (int)DtmfTone.DtmfFlash: return "FLASH";
        default:
          throw new ArgumentException(String.Format("Unknown DTMF tone: '{0}'", tone));
      }
    }

    /// <summary>
    /// Maps the flash tone and any unlisted value to an ArgumentException.
    /// </summary>
    public static string GetToneString(DtmfTone tone) {
      switch (tone) {
        case DtmfTone.Dtmf0: return "0";
        case DtmfTone.Dtmf1: return "1";
        case DtmfTone.Dtmf2: return "2";
        case DtmfTone.Dtmf3: return "3";
        case DtmfTone.Dtmf4: return "4";
        case DtmfTone.Dtmf5: return "5";
        case DtmfTone.Dtmf6: return "6";
        case DtmfTone.Dtmf7: return "7";
        case DtmfTone.Dtmf8: return "8";
        case DtmfTone.Dtmf9: return "9";
        case DtmfTone.Star: return "*";
        case DtmfTone.Pound: return "#";
        case DtmfTone.DtmfA: return "A";
        case DtmfTone.DtmfB: return "B";
        case DtmfTone.DtmfC: return "C";
        case DtmfTone.DtmfD: return "D";
        default:
          throw new ArgumentException(String.Format("Unknown DTMF tone: '{0}'", tone));
      }
    }

    /// <summary>
    /// Returns the same values as casting the result of ToTone to int, for the same accepted
    /// strings.
    /// </summary>
    public static int ToToneInt(string toneStr) {
      switch (toneStr) {
        case "0": return (int)DtmfTone.Dtmf0;
        case "1": return (int)DtmfTone.Dtmf1;
        case "2": return (int)DtmfTone.Dtmf2;
        case "3": return (int)DtmfTone.Dtmf3;
        case "4": return (int)DtmfTone.Dtmf4;
        case "5": return (int)DtmfTone.Dtmf5;
        case "6": return (int)DtmfTone.Dtmf6;
        case "7": return (int)DtmfTone.Dtmf7;
        case "8": return (int)DtmfTone.Dtmf8;
        case "9": return (int)DtmfTone.Dtmf9;
        case "*": return (int)DtmfTone.Star;
        case "#": return (int)DtmfTone.Pound;
        case "a":
        case "A":
          return (int)DtmfTone.DtmfA;
        case "b":
        case "B":
          return (int)DtmfTone.DtmfB;
        case "c":
        case "C":
          return (int)DtmfTone.DtmfC;
        case "d":
        case "D":
          return (int)DtmfTone.DtmfD;
        default:
          throw new ArgumentException("Invalid DTMF tone: " + toneStr);
      }
    }
  }
}
