using System;

namespace NortaRel.Core;

/// <summary>
/// Deterministic replacement for queue-depth-only frame admission. Pacing
/// sets the budget at twice the projected encoded rate, yielding an ordinary
/// one-frame startup bootstrap while guaranteeing full-budget steady catchup.
/// </summary>
public static class FrameAdmissionFreshnessPolicy
{
    /// <summary>
    /// Maximum queued drain time when work is already pending.
    /// </summary>
    public const double MaximumProjectedDrainMs = 105d;

    /// <summary>
    /// Maximum queued drain time admitted for one frame after idle-packing cancellation.
    /// The follower may still pack frames that are already queued/admitted.
    /// </summary>
    public const double MaximumEmptyQueueBootstrapDrainMs = 1000d;

    /// <summary>
    /// Conservative multiplier over compressed bitstream size to cover RTP
    /// header and packet padding overhead until exact datagram accounting.
    /// </summary>
    public const double PacketizationSafetyFactor = 1.15d;

    /// <summary>Half-life of per-client motion-frame estimate memory after a long pause.</summary>
    public const int IdleDecayHalfLifeMs = 250;

    /// <summary>
    /// Projects when the currently queued backlog plus one conservatively sized
    /// compressed motion frame can drain at the sustained pacing rate.
    /// A non-positive rate projects an unbounded drain time.
    /// </summary>
    public static double ProjectedDrainMs(
        long queuedBytes,
        int estimatedFrameBytes,
        long sustainedPacingRateBps)
    {
        // A zero or negative rate returns infinity, so both admission thresholds fail and CanAdmit
        // always refuses.
        if (sustainedPacingRateBps <= 0)
        {
            return double.PositiveInfinity;
        }

        // Negative backlog is treated as empty, and the frame estimate is at least one byte before
        // the 1.15 overhead is applied.
        double projectedBytes = Math.Max(0L, queuedBytes) +
            (Math.Max(1, estimatedFrameBytes) * PacketizationSafetyFactor);
        // Bytes times 8 gives bits, and times 1000 gives milliseconds. For example, 0 queued
        // bytes, a 10,000-byte estimate and a 2,000,000 bps rate give 11,500 * 8000 / 2e6 = 46 ms.
        return projectedBytes * 8000d / sustainedPacingRateBps;
    }

    /// <summary>
    /// Updates the non-zero per-client estimate without touching any shared
    /// mode estimate. An upward spike is adopted at once; a decrease takes one
    /// halfway smoothing step toward the observed conservative size.
    /// </summary>
    public static int NextEstimateBytes(
        int currentEstimateBytes,
        int payloadBytes,
        int minimumBytes = 8_000,
        int maximumBytes = 512_000)
    {
        // The floor is at least 1 and the ceiling never drops below the floor, so the Clamp calls
        // cannot throw even when the bounds are passed swapped.
        int floor = Math.Max(1, minimumBytes);
        int ceiling = Math.Max(floor, maximumBytes);
        int current = Math.Clamp(currentEstimateBytes, floor, ceiling);
        // The observed size gets 20% headroom. For example, a 10,000-byte payload becomes 12,000
        // before clamping.
        int observed = Math.Clamp((int)Math.Ceiling(Math.Max(1, payloadBytes) * 1.20d), floor, ceiling);

        if (observed >= current)
        {
            return observed;
        }

        // The rounded-up midpoint never falls below the observation. For example, current 20,000
        // and observed 12,000 give (32,001) / 2 = 16,000.
        return Math.Max(observed, (current + observed + 1) / 2);
    }

    /// <summary>
    /// Watchdog-only estimate decay after a long managed-work gap. One isolated
    /// startup peak loses most of its influence within roughly two seconds if
    /// the client remains idle.
    /// </summary>
    public static int DecayedEstimateBytes(
        int currentEstimateBytes,
        long idleMs,
        int minimumBytes = 8_000)
    {
        int floor = Math.Max(1, minimumBytes);
        int current = Math.Max(floor, currentEstimateBytes);
        // A non-positive gap, or an estimate already at the floor, is returned unchanged.
        // Estimates below the floor are raised to the floor.
        if (idleMs <= 0 || current == floor)
        {
            return current;
        }

        double halfLives = idleMs / (double)IdleDecayHalfLifeMs;
        // Only the excess over the floor decays. For example, 40,000 bytes with a floor of 8,000
        // after 500 ms (two half-lives) retains 32,000 * 0.25 = 8,000, giving 16,000.
        double retained = (current - floor) * Math.Pow(0.5d, halfLives);
        return floor + (int)Math.Round(retained);
    }

    /// <summary>Evaluates the packet-level admission policy for one client.</summary>
    /// <param name="queuedBytes">Already admitted and not-yet-sent bytes for the client.</param>
    /// <param name="estimatedFrameBytes">Current conservative smoothed compressed motion-frame size.</param>
    /// <param name="sustainedPacingRateBps">Steady pacing budget (normally 2x projected encoded rate).</param>
    public static bool CanAdmit(
        long queuedBytes,
        int estimatedFrameBytes,
        long sustainedPacingRateBps)
    {
        // The projection includes the new frame, so an empty queue can still fail the 105 ms limit
        // when one frame alone is too large for the rate.
        double projected = ProjectedDrainMs(queuedBytes, estimatedFrameBytes, sustainedPacingRateBps);
        if (projected <= MaximumProjectedDrainMs)
        {
            return true;
        }

        // After the backlog has actually fully drained, admit one final,
        // sender-paced bootstrap even when slow-WAN encoded bytes exceed one
        // budget period. This is still not zero queued bytes, but it cannot
        // create a large enough backlog to defeat newest-frame replacement.
        return queuedBytes <= 0 && projected <= MaximumEmptyQueueBootstrapDrainMs;
    }
}
