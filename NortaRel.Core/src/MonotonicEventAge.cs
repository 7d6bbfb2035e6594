using System.Diagnostics;

namespace NortaRel.Core;

/// <summary>
/// Age in milliseconds of an event stamped with Stopwatch.GetTimestamp().
/// Missing stamps yield -1; impossible future stamps fail closed as age zero.
/// </summary>
internal static class MonotonicEventAge
{
    public static long Milliseconds(long nowTicks, long eventTicks)
    {
        if (eventTicks <= 0) return -1;
        if (eventTicks >= nowTicks) return 0;
        // Double math avoids overflow of ticks * 1000 and truncates. At 10,000,000 ticks/s,
        // 25,000,000 ticks is 2500 ms.
        return (long)((nowTicks - eventTicks) * 1000.0 / Stopwatch.Frequency);
    }
}
