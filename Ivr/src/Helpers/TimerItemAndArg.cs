using System;

using Microsoft.Rtc.Signaling;

namespace Ivr.Helpers {
  /// <summary>
  /// Meant to assist with a technical challenge in the Library - the UCMA TimerItem does not allow for adding arguments!
  /// To work around this, we thus provide a 'TimerItem' with 'Argument' capability here. Even generically.
  /// </summary>
  internal class TimerItemAndArg<T> : TimerItem {
    private T _arg;

    /// <summary>
    /// The argument we've contained to supply to the TimerItem's Timout - again, this is not supported
    /// </summary>
    public T Arg {
      get { return _arg; }
    }

    public TimerItemAndArg(TimerWheel timerWheel, TimeSpan timeSpan, T arg) : base(timerWheel, timeSpan) {
      // Arg is set only here and has no setter, so it stays the same for the timer's whole life.
      _arg = arg;
    }
  }
}
