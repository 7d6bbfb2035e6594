namespace NortaRel.Core;

/// <summary>
/// Decides whether a just-created stream pipeline should be re-initialized because
/// the viewer has not confirmed any decoded frame and the current pipeline is not
/// delivering frames.
/// </summary>
public static class StartupCaptureRecoveryPolicy
{
    /// <summary>
    /// Minimum age of the current pipeline generation before re-initialization may
    /// be considered while capture is available.
    /// </summary>
    public const int BootstrapGraceMs = 2000;

    /// <summary>
    /// A frame sent this recently means capture is genuinely flowing, so a missing
    /// viewer decode report is not treated as stranded.
    /// </summary>
    public const int RecentFrameMs = 6500;

    /// <param name="viewerDecodedOk">The viewer has confirmed at least one decoded frame.</param>
    /// <param name="captureAvailable">The current pipeline selection is non-null.</param>
    /// <param name="pipelineAgeMs">Milliseconds since the current pipeline generation was created.</param>
    /// <param name="framesSent">Frames sent through the CURRENT pipeline generation (per-generation; resets on pipeline swap).</param>
    /// <param name="lastFrameAgeMs">Milliseconds since a frame last arrived through the current generation.</param>
    public static bool ShouldReinitialize(
        bool viewerDecodedOk,
        bool captureAvailable,
        long pipelineAgeMs,
        long framesSent,
        long lastFrameAgeMs)
    {
        if (viewerDecodedOk)
            return false; // confirmed live decode feedback — nothing to recover.

        // A negative frame age means no arrival recorded, so it never counts as recent.
        if (framesSent > 0 && lastFrameAgeMs >= 0 && lastFrameAgeMs < RecentFrameMs)
            return false; // pipeline is delivering frames in the current generation.

        // This check precedes the grace window, so a missing pipeline is recovered even at age
        // zero.
        if (!captureAvailable)
        {
            // Pipeline absent AND no decode feedback: recover immediately, no grace needed.
            return true;
        }

        // Only a live pipeline gets the grace period before being judged stranded.
        if (pipelineAgeMs < BootstrapGraceMs)
            return false; // still the just-created generation's own window.

        // Live pipeline past its grace window, but no recent frame in the current
        // generation: either none ever sent (framesSent == 0) or the last one
        // arrived too long ago (lastFrameAgeMs outside RecentFrameMs).
        return framesSent <= 0 || lastFrameAgeMs < 0 || lastFrameAgeMs >= RecentFrameMs;
    }
}
