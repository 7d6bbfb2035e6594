/*
 * Reports a cadence measurement only while its last update is 0–12 s old, otherwise zero.
 */
namespace NortaRel.Core;

public static class StaleCadenceMetricPolicy
{
    public const long MaxAgeMs = 12_000;
    public static bool IsFresh(long msSinceLastUpdate) => msSinceLastUpdate is >= 0 and <= MaxAgeMs;
    public static double Current(double lastMeasured, long msSinceLastUpdate)
        => IsFresh(msSinceLastUpdate) ? lastMeasured : 0.0;
}
