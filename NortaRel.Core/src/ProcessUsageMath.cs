/*
 * Turns the CPU time a process used over a wall-clock interval into a share of all logical
 * processors, clamped to 0–100.
 */
namespace NortaRel.Core;

public static class ProcessUsageMath
{
    public static double CalculateCpuPercent(
        TimeSpan cpuDelta,
        TimeSpan wallDelta,
        int logicalProcessorCount)
    {
        // Negative CPU time or a non-positive interval returns -1 instead of a percentage.
        if (cpuDelta < TimeSpan.Zero || wallDelta <= TimeSpan.Zero)
        {
            return -1;
        }

        var logicalCpus = Math.Max(1, logicalProcessorCount);
        return Math.Clamp(
            cpuDelta.TotalMilliseconds / wallDelta.TotalMilliseconds / logicalCpus * 100.0,
            0,
            100);
    }
}
