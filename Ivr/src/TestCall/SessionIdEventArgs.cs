using System;

namespace Ivr.TestCall {
  /// <summary>
  /// Simple EventArgs to pass SessionId.
  /// This is simpler solution to passing the SessionId to the classes
  /// that are involved in the TestCall.
  /// </summary>
  class SessionIdEventArgs : EventArgs
  {
    /// <summary>
    /// Simple Constructor
    /// </summary>
    public SessionIdEventArgs()
    {
    }

    /// <summary>
    /// Gets or sets Session Id
    /// </summary>
    public string SessionId { get; set; }
  }
}
