/*
 * Provides the task-based layer shared by the recognizers, plus the result and exception types
 * they hand back. The base class turns engine completion events into tasks through
 * TaskCompletionSource. Subclasses supply the engine-specific abstract members. RecognizeAnyAsync
 * runs several recognizers at once, cancels the others when one detects input, and completes only
 * after all of them have finished. Grammar names carry a JSV-encoded GrammarDto, which
 * ShouldFailRegexRecognition decodes to check recognized number input against a regex.
 */
namespace Ivr.AsyncSpeech {
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Threading;
  using System.Threading.Tasks;
  using Microsoft.Speech.Recognition;
  using NLog;
  using ServiceStack.Text;
  using Ivr.Common.Extensions;

  internal class RecognizeResult {
    RecognitionResult _recognitionResult;

    public RecognitionResult RecognitionResult {
      get { return _recognitionResult; }
    }

    public RecognizeResult(RecognitionResult recognitionResult) {
      _recognitionResult = recognitionResult;
    }
  }

  /// <summary>
  /// Also records which recognizer produced the result, so a caller of RecognizeAnyAsync can tell
  /// DTMF from other input.
  /// </summary>
  internal class RecognizeAnyResult: RecognizeResult {
    AsyncRecognizerBase _recognizer;

    public AsyncRecognizerBase Recognizer {
      get { return _recognizer; }
    }

    public RecognizeAnyResult(RecognitionResult recognitionResult
      , AsyncRecognizerBase recognizer
      ): base(recognitionResult) {
      _recognizer = recognizer;
    }
  }

  /// <summary>
  /// Used when the engine returns no result, when a regex check rejects the text, and when every
  /// recognizer in RecognizeAnyAsync fails or is canceled.
  /// </summary>
  internal class NoRecognitionException : Exception {
    public NoRecognitionException() {
    }

    public NoRecognitionException(string message)
        : base(message) {
    }

    public NoRecognitionException(string message, Exception innerException)
        : base(message, innerException) {
    }
  }

  internal class SilenceTimeOutException : Exception {
    public SilenceTimeOutException() {
    }

    public SilenceTimeOutException(string message)
        : base(message) {
    }

    public SilenceTimeOutException(string message, Exception innerException)
        : base(message, innerException) {
    }
  }

  internal abstract class AsyncRecognizerBase : IDisposable {
    /// <summary>
    /// These are compared with the Name decoded from a grammar's JSV name. MenuChoiceGrammarName is
    /// also compared with the raw grammar name.
    /// </summary>
    public const string MenuChoiceGrammarName = "MenuChoiceGrammarName";
    public const string NumberInputGrammarName = "NumberInputGrammarName";
    public const int MenuChoiceGrammarPriority = 20;
    public const int NumberInputGrammarPriority = 10;

    private static Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Held as an int so Dispose can flip it once with Interlocked.CompareExchange.
    /// </summary>
    private int _isDisposed;

    public abstract TimeSpan InitialSilenceTimeout { get; set; }

    public abstract TimeSpan EndSilenceTimeoutAmbiguous { get; set; }

    public abstract ReadOnlyCollection<Grammar> Grammars { get; }

    protected abstract event EventHandler<LoadGrammarCompletedEventArgs> LoadGrammarCompleted;

    protected abstract void InternalLoadGrammarAsync(Grammar grammar);

    protected abstract void InternalDispose();

    public abstract void UnloadAllGrammars();

    public abstract Task<RecognizeResult> RecognizeAsync();

    public abstract Task RecognizeAsyncCancel();

    public event EventHandler<ProgressEvent.ProgressEventArgs> RecognizerProgress;
    public event EventHandler InputDetected;

    protected void OnInputDetected() {
      var handler = InputDetected;
      if (handler != null) {
        handler(this, EventArgs.Empty);
      }
    }

    protected void OnRecognizerProgress(ProgressEvent.ProgressEventArgs e) {
      var handler = RecognizerProgress;
      if (handler != null) {
        handler(this, e);
      }
    }

    /// <summary>
    /// The returned task reflects the completion event for this grammar only. A synchronous
    /// exception from the subclass faults the task instead of propagating.
    /// </summary>
    public Task LoadGrammarAsync(Grammar grammar) {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      try {
        EventHandler<LoadGrammarCompletedEventArgs> handler = null;
        handler = (sender, e) => {
          // The event is shared by all pending loads, so the handler ignores other grammars and
          // unhooks itself only when its own grammar completes.
          if (e.Grammar == grammar) {
            this.LoadGrammarCompleted -= handler;
            if (e.Error != null) {
              tcs.TrySetException(e.Error);
            } else if (e.Cancelled) {
              tcs.TrySetCanceled();
            } else {
              tcs.TrySetResult(true);
            }
          }
        };
        // The handler is attached before the load starts, so a completion raised at once is not
        // missed.
        this.LoadGrammarCompleted += handler;
        InternalLoadGrammarAsync(grammar);
      } catch (Exception exception) {
        tcs.TrySetException(exception);
      }
      return tcs.Task;
    }

    public Task LoadGrammarsAsync(IEnumerable<Grammar> grammars) {
      TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
      // The sequence is enumerated several times, so a lazy sequence is evaluated again on each
      // pass.
      if (grammars == null || grammars.Count() == 0) {
        tcs.TrySetException(new ArgumentException("Null/empty grammars"));
        return tcs.Task;
      }
      int cnt = grammars.Count();
      foreach (var gr in grammars) {
        try {
          // Countdown: with three grammars, cnt goes 3, 2, 1, 0, and success is set only at 0. The
          // first error or cancel ends the task, and later outcomes are ignored because every path
          // uses TrySet.
          LoadGrammarAsync(gr).ContinueWith(t => {
            int cn = Interlocked.Decrement(ref cnt);
            if (t.Exception != null) {
              tcs.TrySetException(t.Exception);
            } else if (t.IsCanceled) {
              tcs.TrySetCanceled();
            } else if (cn == 0) {
              tcs.TrySetResult(true);
            }
          });
        } catch (Exception exception) {
          tcs.TrySetException(exception);
          return tcs.Task;
        }
      }
      return tcs.Task;
    }

    public void Dispose() {
      // Only the first call, even among concurrent calls, reaches InternalDispose.
      if (Interlocked.CompareExchange(ref _isDisposed, 1, 0) == 0) {
        InternalDispose();
      }
    }
    

    /// <summary>
    /// A null or empty argument throws immediately instead of faulting the returned task.
    /// </summary>
    public static Task<RecognizeAnyResult> RecognizeAnyAsync(IEnumerable<AsyncRecognizerBase> recognizers) {
      TaskCompletionSource<RecognizeAnyResult> tcs = new TaskCompletionSource<RecognizeAnyResult>();
      if (recognizers == null) {
        throw new ArgumentNullException("RecognizeAnyAsync null recognizers");
      }
      int numRecognizers = recognizers.Count();
      if (numRecognizers == 0) {
        throw new ArgumentException("RecognizeAnyAsync empty recognizers");
      }
      EventHandler inputDetectedHander = null;
      // The first recognizer to raise InputDetected cancels all the others. The handler then
      // unhooks itself from every recognizer, so later detections do nothing.
      inputDetectedHander = (sender, e) => {
        foreach (var r in recognizers) {
          r.InputDetected -= inputDetectedHander;
          if (ReferenceEquals(sender, r) == false) {
            try {
              r.RecognizeAsyncCancel();
            } catch (Exception) {
            }
          }
        }
      };
      foreach (var r in recognizers) {
        r.InputDetected += inputDetectedHander;
      }
      try {
        int cnt = 0;
        object syncRoot = new object();
        RecognizeAnyResult result = null;
        // All continuations share cnt and result under syncRoot. The first successful task
        // supplies the result, but the outcome is set only when the last recognizer finishes.
        var cont = new Action<Task<RecognizeResult>, object>((t, state) => {
          var r = state as AsyncRecognizerBase;
          lock (syncRoot) {
            if (t.Exception == null && t.IsCanceled == false && result == null) {
              result = new RecognizeAnyResult(
                t.Result.RecognitionResult
                , r
                );
            }
            // With two recognizers, where DTMF succeeds and speech is canceled, cnt reaches 2 with
            // result set, so the DTMF result wins. If none succeeded, the last task decides: its
            // exception, or NoRecognitionException if it was canceled.
            if (++cnt == numRecognizers) {
              if (result != null) {
                tcs.TrySetResult(result);
              } else if (t.Exception != null) {
                tcs.TrySetException(t.Exception);
              } else if (t.IsCanceled) {
                tcs.TrySetException(new NoRecognitionException("All recognizers failed or canceled"));
              }
            }
          }
        });
        foreach (var r in recognizers) {
          r.RecognizeAsync().ContinueWith(cont, r);
        }
      } catch (Exception exception) {
        foreach (var r in recognizers) {
          r.InputDetected -= inputDetectedHander;
        }
        tcs.TrySetException(exception);
      }
      return tcs.Task;
    }

    /// <summary>
    /// Returns false when any needed field is null, so missing data never fails a recognition here.
    /// </summary>
    protected bool ShouldFailRegexRecognition(RecognitionResult result) {
      if (result != null && result.Grammar != null && result.Grammar.Name != null && result.Text != null) {
        // A raw menu grammar name skips decoding and is never subject to a regex check.
        if (result.Grammar.Name == MenuChoiceGrammarName) {
          return false;
        }
        try {
          var grammarDto = result.Grammar.Name.FromJsv<GrammarDto>();
          if (grammarDto != null) {
            if (grammarDto.Name == NumberInputGrammarName) {
              if (string.IsNullOrEmpty(grammarDto.Regex) == false) {
                // Spaces are removed before matching, so the recognized text "1 2 3" is tested as
                // "123".
                if (Regex.IsMatch(result.Text.Replace(" ", string.Empty), grammarDto.Regex) == false) {
                  return true;
                }
              }
            }
          }
        } catch (Exception ex) {
          log.WarnException(ex, "ShouldFailRegexRecognition error");
          // A grammar name that cannot be decoded or a regex that throws counts as a failed match.
          return true;
        }
      }
      return false;
    }
  }

  /// <summary>
  /// Decoded from a grammar's Name through ServiceStack JSV; the code here reads Name, MaxLength,
  /// Regex and EnableMenuAmbiguity.
  /// </summary>
  internal class GrammarDto {
    public string Name { get; set; }
    public int MinLength { get; set; }
    public int MaxLength { get; set; }
    public string Regex { get; set; }
    public string RegexReplace { get; set; }
    public bool EnableMenuAmbiguity { get; set; }
  }
}
