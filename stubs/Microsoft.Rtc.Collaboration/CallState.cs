// Stand-in for UCMA's call state types (Microsoft.Rtc.Collaboration): the states of a call and why it changed.
namespace Microsoft.Rtc.Collaboration
{
    public enum CallState
    {
        Idle,
        Incoming,
        Establishing,
        Established,
        Terminating,
        Terminated,
        Active
    }

    /// <summary>Why a call moved to its current state.</summary>
    public enum CallStateTransitionReason
    {
        None,
        ConnectedLocally,
        ConnectedRemotely,
        TerminatedLocally,
        TerminatedRemotely,
        CalleeDisconnected,
        CallerDisconnected,
        CallFailed
    }
}
