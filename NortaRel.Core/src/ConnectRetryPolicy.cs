using System;

namespace NortaRel.Core;

/// <summary>
/// Retry and wait pacing for native <c>native_connect</c>. Pure logic kept in
/// the platform-neutral core.
/// </summary>
public static class ConnectRetryPolicy
{
    public const int MaxAttempts = 6;

    /// <summary>
    /// Multiplier applied to the host's last proven clean connect time when
    /// sizing this attempt's DataChannel deadline, so a known-slow peer gets
    /// real headroom.
    /// </summary>
    public const double KnownConnectMultiplier = 1.5;

    /// <summary>
    /// Margin added on top of <see cref="KnownConnectMultiplier"/> so a very
    /// fast prior connect never yields an absurdly tight next deadline.
    /// </summary>
    public const int KnownConnectMarginMs = 3000;

    /// <summary>
    /// Hard cap on the adaptive window, so a persistently unreachable peer
    /// cannot stretch a single attempt indefinitely.
    /// </summary>
    public const int KnownConnectCapMs = 40_000;

    public const int SignalingWaitGraceSeconds = 8;

    /// <summary>
    /// Min wait between connection attempts. Reconnect delays must not
    /// resolve in a few ms.
    /// </summary>
    public static TimeSpan RetryPause => TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Wait between attempts while the viewer is still waiting on signaling.
    /// </summary>
    public static TimeSpan SignalingWaitPause => TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// 250 ms default, 1500 ms while <paramref name="signalingWait"/> is true
    /// (no remote candidates yet and no checks sent, no checklist).
    /// </summary>
    public static TimeSpan PauseAfterFailedAttempt(bool signalingWait) =>
        signalingWait ? SignalingWaitPause : RetryPause;

    public static int AnswerTimeoutSeconds(int attempt)
    {
        // Attempts are 1-based; 0 or less throws.
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);

        // Attempts 1–2 get 12 s, 3–4 get 25 s, and 5 or later get 30 s.
        if (attempt <= 2) return 12;
        if (attempt <= 4) return 25;
        return 30;
    }

    public static int DataChannelTimeoutMs(int attempt)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(attempt, 1);

        // The budget only terminates a call that has not proven useful; a
        // success returns as soon as the DataChannel opens.
        return 30_000;
    }

    /// <summary>
    /// Sizes this attempt's deadline from how long the last proven-good open
    /// took, plus a margin, never below the static window and never above
    /// <see cref="KnownConnectCapMs"/>.
    /// </summary>
    public static int DataChannelTimeoutMs(int attempt, long lastKnownConnectMs)
    {
        int staticWindow = DataChannelTimeoutMs(attempt);
        // Zero or a negative value means no proven connect, so the static window applies.
        if (lastKnownConnectMs <= 0)
            return staticWindow;

        // Only a last connect above 18,000 ms beats the 30,000 static window. For example, 20,000
        // gives 33,000, and 26,000 gives 42,000, capped to 40,000.
        double adaptive = lastKnownConnectMs * KnownConnectMultiplier + KnownConnectMarginMs;
        if (adaptive <= staticWindow)
            return staticWindow;
        return adaptive >= KnownConnectCapMs ? KnownConnectCapMs : (int)adaptive;
    }

    /// <summary>
    /// Defensive bounds for a caller-supplied DataChannel window: at least one
    /// second, at most <see cref="KnownConnectCapMs"/>.
    /// </summary>
    public static int ClampDataChannelTimeoutMs(int requestedMs)
        => Math.Clamp(requestedMs, 1_000, KnownConnectCapMs);

    /// <summary>
    /// True when the viewer has not seen a single remote ICE candidate, has
    /// not sent a connectivity-check probe yet, and has no checklist pairs.
    /// The caller keeps retrying, but at the signaling-wait interval rather
    /// than the 250 ms stall interval.
    /// </summary>
    public static bool IsSignalingWait(in IceAttemptDiagnostics diag)
        => diag.RemoteCandidates == 0 && diag.ChecksSent == 0 && diag.ChecklistPairs <= 0;
}
