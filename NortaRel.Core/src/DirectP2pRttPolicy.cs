namespace NortaRel.Core;

/// <summary>
/// Traffic-aware freshness for direct-host RTT. A PONG can wait in the UDP socket
/// buffer behind a fully offered video P-frame; when OS timestamping is unavailable
/// the bulky wall delay represents the client's own queue, not a route change. The
/// test changes only the RTT sample passed to adaptive control: application PING/PONG
/// remains unchanged and exact delivery RTT is still used for a loss-sourced reset.
/// </summary>
public static class DirectP2pRttPolicy
{
    // Fallback baseline when neither the observed minimum nor the previous sample is
    // usable. Samples above the maximum never serve as a baseline.
    public const double DefaultCleanHostRttMs = 15.0;
    public const double MaximumBaselineSampleMs = 100.0;

    // One paced datagram plus the ordinary PING variance. This is below an adaptive
    // bitrate control period and below video.bitrate_rtt_ms, but above the ~10-15 ms
    // normal residence of one MTU packet at the 400-1000 kbps Bitrate-RTT floor.
    public const double CleanHostMaximumPacerMs = 75.0;
    public const long CleanHostMaximumQueuedBytes = 96_000L;

    // Higher observed controller-visible loss is partly an actual congestion signal.
    // Suppress only the bounded burst-residence/FEC-delay interaction.
    public const double CleanHostMaximumLossFraction = 0.005;
    public const double CleanHostOutlierFloorMs = 50.0;
    public const double CleanHostBaselineAllowanceMs = 20.0;

    public static double Select(
        double sampleRttMs,
        double previousRttMs,
        double minimumObservedRttMs,
        bool directHostCandidate,
        double lossFraction,
        double pacerQueueMs,
        long pacerQueuedBytes)
    {
        // An unusable sample keeps the previous RTT, or -1 when there is none either.
        if (!double.IsFinite(sampleRttMs) || sampleRttMs <= 0.0)
            return Valid(previousRttMs) ? previousRttMs : -1.0;
        if (!directHostCandidate)
            return sampleRttMs;
        // Substitution applies only when loss, pacer delay and queued bytes are all low; otherwise
        // the large sample is real congestion and passes through.
        if (!(double.IsFinite(lossFraction) &&
              lossFraction <= CleanHostMaximumLossFraction &&
              double.IsFinite(pacerQueueMs) &&
              pacerQueueMs <= CleanHostMaximumPacerMs &&
              pacerQueuedBytes <= CleanHostMaximumQueuedBytes))
        {
            return sampleRttMs;
        }

        // Baseline preference is the observed minimum, then the previous sample, then 15 ms; any
        // above 100 ms is rejected.
        var baseline = ValidBaseline(minimumObservedRttMs)
            ? minimumObservedRttMs
            : ValidBaseline(previousRttMs)
                ? previousRttMs
                : DefaultCleanHostRttMs;
        // E.g. baseline 15 gives cap max(50, 35) = 50; baseline 40 gives 60. A sample above the
        // cap is replaced by the baseline.
        var maximum = Math.Max(
            CleanHostOutlierFloorMs,
            baseline + CleanHostBaselineAllowanceMs);
        return sampleRttMs > maximum ? baseline : sampleRttMs;
    }

    public static bool IsBaselineSample(double rttMs)
    {
        return ValidBaseline(rttMs);
    }

    private static bool Valid(double value)
    {
        return double.IsFinite(value) && value > 0.0;
    }

    private static bool ValidBaseline(double value)
    {
        return Valid(value) && value <= MaximumBaselineSampleMs;
    }
}
