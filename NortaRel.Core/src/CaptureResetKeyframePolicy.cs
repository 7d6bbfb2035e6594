namespace NortaRel.Core;

/// <summary>
/// After a desktop / DXGI capture reset the host must force the next encoded
/// frame to a keyframe with SPS/PPS so the viewer does not show a long black
/// hand-off gap.
/// </summary>
public static class CaptureResetKeyframePolicy
{
    /// <summary>Minimum spacing between AccessLost DXGI reinitialize attempts.</summary>
    /// <remarks>Base cooldown before the first retry. Later attempts of an
    /// episode double it up to <see cref="AccessLostMaxRetryDelayMs"/>.</remarks>
    public const int AccessLostReinitCooldownMs = 8000;

    /// <summary>Cap on the AccessLost retry backoff (8s→16s→32s→60s).</summary>
    public const int AccessLostMaxRetryDelayMs = 60000;

    /// <summary>
    /// A failed reset forces nothing, so the next keyframe is left to normal spacing.
    /// </summary>
    public static bool MustForceKeyframeAfterCaptureReset(bool resetSucceeded)
    {
        return resetSucceeded;
    }

    /// <summary>
    /// Capture reset bypasses pending-request and keyframe spacing.
    /// </summary>
    public static bool BypassPendingAndSpacing(bool captureReset)
    {
        return captureReset;
    }

    /// <summary>
    /// Do not touch the encoder while capture is held in AccessLost; encoder
    /// reset and forced keyframe run once on reacquire.
    /// </summary>
    public static bool ShouldForceKeyframeOnHeldAccessLost()
    {
        return false;
    }

    /// <summary>
    /// Keep the frame pipeline up while DXGI is held by capturing via GDI.
    /// </summary>
    public static bool ShouldCaptureViaGdiWhileHeld()
    {
        return true;
    }

    /// <summary>
    /// Host-stall detection is suppressed for the reinitialize cooldown after
    /// an AccessLost restore. Without a recorded restore nothing is suppressed.
    /// </summary>
    public static bool ShouldSuppressHostStallDuringAccessLost(
        long lastRestoreTickMs,
        long nowTickMs)
    {
        // A tick at or below 0 means no restore has been recorded.
        if (lastRestoreTickMs <= 0)
            return false;

        return nowTickMs - lastRestoreTickMs < AccessLostReinitCooldownMs;
    }

    /// <summary>
    /// A desktop switch or a first restore reinitializes immediately; otherwise
    /// AccessLost reinitializes are rate-limited by the episode backoff.
    /// </summary>
    public static bool ShouldReinitAfterAccessLost(
        long lastRestoreTickMs,
        long nowTickMs,
        int episodeAttempt = 1,
        bool desktopSwitched = false)
    {
        // A desktop switch skips both the first-restore check and the backoff.
        if (desktopSwitched)
            return true;

        if (lastRestoreTickMs <= 0)
            return true;

        // Exponential backoff keyed to the episode attempt: attempts 1 and 2
        // wait the base cooldown, later attempts back off up to the cap.
        int backoffExponent = (int)Math.Clamp(episodeAttempt - 2L, 0L, 3L);
        // Attempts 1–2 wait 8 s, attempt 3 waits 16 s, attempt 4 waits 32 s, and attempt 5 or
        // later waits 64 s, capped to 60 s. Subtracting in long and clamping the exponent to 0–3
        // keeps extreme attempt values from overflowing.
        long delayMs = Math.Min(
            AccessLostMaxRetryDelayMs,
            (long)AccessLostReinitCooldownMs << backoffExponent);

        return nowTickMs - lastRestoreTickMs >= delayMs;
    }
}
