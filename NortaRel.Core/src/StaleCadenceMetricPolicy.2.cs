namespace NortaRel.Core;

/// <summary>
/// Keeps a retained measured-cadence value from outliving its measurement
/// window.
/// </summary>
public static class StaleCadenceMetricPolicy
{
    /// <summary>
    /// Oldest age at which a measured value is still reported.
    /// </summary>
    public const long MaxAgeMs = 12000;

    /// <summary>
    /// A negative age is treated as stale, not fresh; exactly 12000 ms still counts.
    /// </summary>
    public static bool IsFresh(long msSinceLastUpdate) =>
        msSinceLastUpdate >= 0 && msSinceLastUpdate <= MaxAgeMs;

    /// <summary>
    /// Stale values report as zero rather than the last measurement.
    /// </summary>
    public static double Current(double lastMeasured, long msSinceLastUpdate) =>
        IsFresh(msSinceLastUpdate) ? lastMeasured : 0;
}
