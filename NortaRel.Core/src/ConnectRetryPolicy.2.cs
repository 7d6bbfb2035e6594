namespace NortaRel.Core;

/// <summary>
/// Agent-owned connect retry: 250 ms between attempts (1.5 s after a signaling wait),
/// at most 5 attempts, 12/12/25/25/30 s answer timeout ladder.
/// </summary>
public static class ConnectRetryPolicy
{
    /// <summary>Maximum total attempts in one connect request (1 initial + 4 agent retries).</summary>
    public const int MaxAttempts = 5;

    /// <summary>Multiplier applied to a previously observed good connect time.</summary>
    public const double KnownConnectMultiplier = 1.5;

    /// <summary>Margin added to the scaled known connect time.</summary>
    public const int KnownConnectMarginMs = 3_000;

    /// <summary>Upper bound for any data-channel open wait.</summary>
    public const int KnownConnectCapMs = 40_000;

    /// <summary>Fixed pause after a failed attempt before starting the next (HTTP backs off separately).</summary>
    public static TimeSpan RetryPause => TimeSpan.FromMilliseconds(250);

    /// <summary>Grace for stale-candidate re-signal inside startInner (waitCandidatesMs).</summary>
    public const int SignalingWaitGraceSeconds = 8;

    /// <summary>
    /// Pause after a failed attempt that never got past signaling. It is longer than the
    /// ordinary retry pause so the peer side has time to establish its mapping; real ICE
    /// failures stay fast.
    /// </summary>
    public static TimeSpan SignalingWaitPause => TimeSpan.FromMilliseconds(1500);

    public static TimeSpan PauseAfterFailedAttempt(bool signalingWait)
        => signalingWait ? SignalingWaitPause : RetryPause;

    /// <summary>Manager-side answer wait for HTTP/viewer path.</summary>
    public static int AnswerTimeoutSeconds(int attempt)
    {
        // Attempts are 1-based: 1-2 wait 12 s, 3-4 wait 25 s, 5 and beyond 30 s.
        if (attempt < 1) throw new ArgumentOutOfRangeException(nameof(attempt));
        return attempt switch
        {
            <= 2 => 12,
            <= 4 => 25,
            _ => 30,
        };
    }

    /// <summary>Named-pipe / agent client data-channel wait (ms).</summary>
    public static int DataChannelTimeoutMs(int attempt)
    {
        // The attempt number is validated but does not change the deadline.
        if (attempt < 1) throw new ArgumentOutOfRangeException(nameof(attempt));
        // Single data-channel open deadline, matching the 30 s connection profile deadline.
        return 30_000;
    }

    public static int DataChannelTimeoutMs(int attempt, long lastKnownConnectMs)
    {
        // The extension only ever raises the 30 s baseline, e.g. a known 20 s connect gives
        // 20*1.5+3 = 33 s; 30 s known gives 48 s, capped to 40 s.
        var baseline = DataChannelTimeoutMs(attempt);
        // No prior good connect (zero or negative) keeps the baseline.
        if (lastKnownConnectMs <= 0)
            return baseline;
        // Adaptive extension: allow a previously observed good connect time (1.5x + 3 s
        // margin), capped at 40 s. Never shortens below the baseline.
        var extended = lastKnownConnectMs * KnownConnectMultiplier + KnownConnectMarginMs;
        if (extended <= baseline)
            return baseline;
        return extended >= KnownConnectCapMs ? KnownConnectCapMs : (int)extended;
    }

    /// <summary>Manager/agent wait before pipe-side open attempt (clamped 1–40 s).</summary>
    public static int ClampDataChannelTimeoutMs(int requestedMs)
        => Math.Clamp(requestedMs, 1_000, KnownConnectCapMs);

    /// <summary>
    /// Agent attempt died while STILL WAITING FOR THE MANAGER'S ANSWER: no remote candidate,
    /// no connectivity check sent and no checklist pair formed.
    /// </summary>
    public static bool IsSignalingWait(in IceAttemptDiagnostics diag)
        => diag.RemoteCandidates == 0 && diag.ChecksSent == 0 && diag.ChecklistPairs <= 0;
}
