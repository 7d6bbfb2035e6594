/*
 * Classifies an average QP as high or low pressure, but only once at least 60 samples exist and
 * the average is finite.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

public static class H264QpQualityPolicy
{
    public const int WebRtcLowQpThreshold = 24;
    public const int WebRtcHighQpThreshold = 37;
    public const int ProductHighQpThreshold = 35;
    public const int MinimumSamples = 60;
    public const int AverageWindowFrames = 150;

    /// <summary>
    /// Min(35, 37 - 1) is 35, so high pressure means an average above 35. Low pressure means 24 or
    /// less, and averages in between are neither.
    /// </summary>
    public static int EffectiveHighQpThreshold => Math.Min(ProductHighQpThreshold, WebRtcHighQpThreshold - 1);

    public static bool HasEnoughSamples(int samples) => samples >= MinimumSamples;
    public static bool IsHighPressure(double averageQp, int samples) =>
        HasEnoughSamples(samples) && double.IsFinite(averageQp) && averageQp > EffectiveHighQpThreshold;
    public static bool IsLowPressure(double averageQp, int samples) =>
        HasEnoughSamples(samples) && double.IsFinite(averageQp) && averageQp <= WebRtcLowQpThreshold;
}
