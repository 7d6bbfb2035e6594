namespace NortaRel.Core;

/// <summary>
/// IDR after a successful device rebuild must not ride on "a good frame is pending":
/// the next grab can reuse the retained pending bitmap and Force=false, leaving the
/// decoder with the pre-reset tail. Keep the forced keyframe pinned to completed resets.
/// </summary>
public static class CaptureResetKeyframePolicy
{
    /// <summary>Successful in-pipeline reset/lock restore must always emit a fresh IDR.</summary>
    public static bool MustForceKeyframeAfterCaptureReset(bool resetSucceeded) => resetSucceeded;

    /// <summary>Held/lock/reset and URGENT desktop switches bypass pending + spacing throttles.</summary>
    public static bool BypassPendingAndSpacing(bool captureReset) => captureReset;

    /// <summary>
    /// While the session sits on Winlogon/Default, forcing an IDR every second can
    /// saturate the freeze path and starve ACCESS_LOST reinit — keep those frames
    /// normal (Static gate may still drop them; healthy on-screen loss still forces).
    /// </summary>
    public static bool ShouldForceKeyframeOnHeldAccessLost() => false;

    /// <summary>
    /// Treat silent frame-send stalls as informational while access-lost recovery is
    /// running — TCP writes must not be logged as frozen capture.
    /// </summary>
    public static bool ShouldSuppressHostStallDuringAccessLost(long lastRestoreTickMs, long nowTickMs)
    {
        const int quietWindowMs = AccessLostReinitCooldownMs;
        // Suppression lasts 8 s after a restore; a zero timestamp means no restore has happened
        // and nothing is suppressed.
        return lastRestoreTickMs > 0 && nowTickMs - lastRestoreTickMs < quietWindowMs;
    }

    /// <summary>
    /// Tear down + rebuild DXGI on ACCESS_LOST (UAC secure desktop). Cooldown is
    /// longer so a session stuck on the secure desktop does not respawn pipelines
    /// in a tight loop.
    /// </summary>
    public static bool ShouldReinitAfterAccessLost(
        long lastRestoreTickMs,
        long nowTickMs,
        int episodeAttempt = 1,
        bool desktopSwitched = false)
    {
        // A desktop switch always reinitialises at once, bypassing the cooldown.
        if (desktopSwitched)
            return true;
        if (lastRestoreTickMs <= 0)
            return true;

        // 8 s initial, then geometric backoff (8, 16, 32, 60 s).
        var shift = (int)Math.Clamp(episodeAttempt - 2L, 0L, 3L);
        // Attempts 1 and 2 use 8 s, 3 uses 16 s, 4 uses 32 s, and 5 or later would be 64 s but is
        // capped at 60 s.
        var cooldown = Math.Min(AccessLostMaxRetryDelayMs, AccessLostReinitCooldownMs * (1 << shift));
        return nowTickMs - lastRestoreTickMs >= cooldown;
    }

    public const int AccessLostReinitCooldownMs = 8_000;
    public const int AccessLostMaxRetryDelayMs = 60_000;

    /// <summary>
    /// GDI/BitBlt yields a JPEG that stays visible (no HID_FRAME spinner) while DXGI and
    /// ResetFrame lock-retry catch up to a real HID_MEDIA transition.
    /// </summary>
    public static bool ShouldCaptureViaGdiWhileHeld() => true;
}
