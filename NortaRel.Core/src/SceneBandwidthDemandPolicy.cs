/*
 * Estimates the bitrate a scene needs from totals sent over a window. It multiplies average bytes
 * per frame by the target frame rate and pads the result with an activity-dependent margin. It
 * also reports actual throughput as a share of the encoder ceiling.
 */
namespace NortaRel.Core;

/// <summary>
/// Measures source-frame demand without identifying any individual changed pixel.
/// </summary>
public readonly record struct SceneBandwidthDemand(
    int EstimatedBitrateBps,
    double EfficiencyPercent,
    int AverageFrameBytes);

public static class SceneBandwidthDemandPolicy
{
    public static SceneBandwidthDemand Estimate(
        long sentBytes,
        long sentFrames,
        double windowSeconds,
        int desiredFps,
        ContentActivity activity,
        int encoderCeilingBps)
    {
        // Non-positive totals or window yield all-zero demand instead of dividing by zero.
        if (sentBytes <= 0 || sentFrames <= 0 || windowSeconds <= 0)
        {
            return new SceneBandwidthDemand(0, 0, 0);
        }
        var average = (int)Math.Clamp(Math.Round((double)sentBytes / sentFrames), 1, int.MaxValue);
        var fps = Math.Max(1, desiredFps);
        var margin = activity switch
        {
            ContentActivity.FullMotion => 1.12,
            ContentActivity.Scroll => 1.10,
            ContentActivity.LocalChange => 1.08,
            _ => 1.05,
        };
        // Example: 10,000-byte frames at 30 fps with FullMotion give 10,000×8×30×1.12 = 2,688,000
        // bps; results are capped at 12,000,000.
        var estimate = (int)Math.Clamp(Math.Ceiling(average * 8d * fps * margin), 0,
            12_000_000);
        var actual = sentBytes * 8d / windowSeconds;
        // Percent of the ceiling, clamped to 0–500; a non-positive ceiling reports 0.
        var efficiency = encoderCeilingBps > 0
            ? Math.Clamp(actual * 100d / encoderCeilingBps, 0, 500)
            : 0;
        return new SceneBandwidthDemand(estimate, efficiency, average);
    }
}
