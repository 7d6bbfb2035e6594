namespace NortaRel.Core;

/// <summary>Caps FFmpeg slice threads to the hardware that will do the work.</summary>
public static class DecoderThreadingPolicy
{
    /// <summary>Upper bound on slice threads; more threads add sync overhead.</summary>
    public const int MaximumDecoderThreads = 6;

    public static int SliceThreadCount(int processorCount)
    {
        // Zero or negative counts fall back to one thread rather than an invalid setting.
        if (processorCount < 1)
            return 1;

        // E.g. 16 cores gives 6 threads, 4 cores gives 4.
        return Math.Min(processorCount, MaximumDecoderThreads);
    }
}
