using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;

using NLog;

namespace Ivr.Helpers {
  /// <summary>
  /// When 2 calls are interconnected, monitor their state and dependent them.
  /// When a call normally terminates, its interconnected pair will also be terminated.
  /// </summary>
  internal class DependentCallsTerminator {
    #region Private members
    private static Logger log = LogManager.GetCurrentClassLogger();

    private Call _call1;

    private Call _call2;
    #endregion Private members

    #region Public properties
    public Call Call1 {
      get { return _call1; }
    }

    public Call Call2 {
      get { return _call2; }
    }
    #endregion Public properties

    /// <summary>
    /// Constructor. 
    /// </summary>
    /// <param name="call1">First call</param>
    /// <param name="call2">Second call</param>
    public DependentCallsTerminator(Call call1, Call call2) {
      // Both calls must be non-null, since Register reads their state.
      _call1 = call1;
      _call2 = call2;

      // Register to termination event for each call
      Register(call1);
      Register(call2);
    }

    #region Event handlers
    private void Register(Call call) {
      // State is read before subscribing. A call already terminated here is unsubscribed at once,
      // so it never terminates its partner.
      var prevState = call.State;

      call.StateChanged += CallStateChanged;

      // Incase of callstate is terminated, remove the event 
      if (prevState == CallState.Terminated) {
        call.StateChanged -= CallStateChanged;
      }
    }

    private void CallStateChanged(object sender, CallStateChangedEventArgs e) {
      if (e.State == CallState.Terminated) {
        // Remove the event
        ((Call)sender).StateChanged -= CallStateChanged;

        Call otherCall;
        if ((Call)sender == _call1)
          otherCall = _call2;
        else
          otherCall = _call1;

        var otherCallState = otherCall.State;

        // otherCall not terminate\terminating
        if (otherCallState != CallState.Terminated && otherCallState != CallState.Terminating) {
          string reason = "Unexpected termination of dependent call";
          log.Info(reason);

          otherCall.TerminateAsync(IvrReasons.IvrDependentCallTerminated, reason);
        }
      }
    }
    #endregion Event handlers
  }
}
