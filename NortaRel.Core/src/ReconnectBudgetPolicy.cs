namespace NortaRel.Core;

/// <summary>
/// DataChannel deadline for one attempt of the viewer's reconnect loop.
/// </summary>
public static class ReconnectBudgetPolicy
{
    /// <summary>
    /// A rapid attempt (the short part of the backoff) to a remote that reported ready gets the
    /// modest rapid deadline: 5.5 s, or 9.5 s when the path that died was TCP. The peer's
    /// last proven connect time, times 1.5 plus 3 s, stretches it, never past the full window.
    /// Any other attempt gets the full window of <see cref="ConnectRetryPolicy"/>, itself learned
    /// from the same connect time.
    /// </summary>
    public static int LearnedDataChannelTimeoutMs(
        bool rapidAttempt,
        string? lastDeadPathProtocol,
        long lastKnownConnectMs,
        bool hasReadyPeer)
    {
        int fullWindowMs = ConnectRetryPolicy.DataChannelTimeoutMs(1, lastKnownConnectMs);
        if (!rapidAttempt || !hasReadyPeer)
            return fullWindowMs;

        int rapidMs = TcpPathAdaptationPolicy.IsTcpProtocol(lastDeadPathProtocol!)
            ? SessionTuning.RapidReconnectTcpDataChannelTimeoutMs
            : SessionTuning.RapidReconnectDataChannelTimeoutMs;
        // Zero or less means no proven connect, so only the rapid deadline applies.
        if (lastKnownConnectMs <= 0)
            return rapidMs;
        double learnedMs = lastKnownConnectMs * ConnectRetryPolicy.KnownConnectMultiplier
            + ConnectRetryPolicy.KnownConnectMarginMs;
        return (int)Math.Min(fullWindowMs, Math.Max(rapidMs, learnedMs));
    }
}
