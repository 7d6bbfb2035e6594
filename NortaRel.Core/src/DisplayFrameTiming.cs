/*
 * Acquire timeout is one refresh period plus 1 ms, clamped to 2–50 ms; 60 Hz gives ceil(16.67)+1 =
 * 18, and rates outside 24–1000 use 60 Hz.
 */
namespace NortaRel.Core;

public static class DisplayFrameTiming
{
    public static int ActiveAcquireTimeoutMs(int refreshRateHz)
    {
        var safeHz = refreshRateHz is >= 24 and <= 1000 ? refreshRateHz : 60;
        var frameMs = (int)Math.Ceiling(1000.0 / safeHz);
        return Math.Clamp(frameMs + 1, 2, 50);
    }
}
