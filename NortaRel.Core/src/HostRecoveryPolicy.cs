namespace NortaRel.Core;

/// <summary>
/// Timing of the viewer's probation after a network change, while it waits for the session with
/// the host to prove itself on the new network.
/// </summary>
public static class HostRecoveryPolicy
{
    /// <summary>
    /// How long one probation pass waits for a pong newer than the change before judging the
    /// route; the original 10 s kept for sessions that report no ICE state.
    /// </summary>
    public const int NetworkProbeSettleMs = 10_000;

    /// <summary>
    /// A pong at most this old proves the session end to end, the same 8 s within which control
    /// counts as alive in the stall watchdog.
    /// </summary>
    public const long LivePongMaxAgeMs = VideoStallDecisionPolicy.ControlFreshMs;
}
