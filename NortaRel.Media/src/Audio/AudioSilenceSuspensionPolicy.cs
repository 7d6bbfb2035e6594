namespace NortaRel.Media.Audio;

/// <summary>
/// Requires a sustained absence of perceptible PCM before a call presentation is globally
/// silenced. Ordinary quiet Opus frames and sub-16-bit dithering therefore keep rendering.
/// </summary>
internal sealed class AudioSilenceSuspensionPolicy
{
    internal const int DefaultPeakThreshold = 4;
    internal const int DefaultSilentFramesBeforeSuspend = 25; // 500 ms of 20 ms Opus frames.

    private readonly int _peakThreshold;
    private readonly int _silentFramesBeforeSuspend;
    private int _consecutiveSilentFrames;

    internal AudioSilenceSuspensionPolicy(
        int peakThreshold = DefaultPeakThreshold,
        int silentFramesBeforeSuspend = DefaultSilentFramesBeforeSuspend)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(peakThreshold);
        // A zero threshold would report silence on the first quiet frame, so at least one frame is
        // required.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(silentFramesBeforeSuspend);

        _peakThreshold = peakThreshold;
        _silentFramesBeforeSuspend = silentFramesBeforeSuspend;
    }

    /// <summary>Returns true only after a sustained run of PCM with near-zero peak.</summary>
    internal bool ObserveFrame(ReadOnlySpan<short> samples)
    {
        return ObserveSignal(HasMeaningfulSignal(samples, _peakThreshold));
    }

    internal bool ObserveSignal(bool hasMeaningfulSignal)
    {
        if (hasMeaningfulSignal)
        {
            Reset();
            return false;
        }

        // Once the run reaches the limit, every further silent frame keeps returning true until a
        // frame with signal resets the count.
        return Interlocked.Increment(ref _consecutiveSilentFrames) >= _silentFramesBeforeSuspend;
    }

    internal void Reset() => Interlocked.Exchange(ref _consecutiveSilentFrames, 0);

    internal int ConsecutiveSilentFrames => Math.Max(0, Volatile.Read(ref _consecutiveSilentFrames));

    internal static bool HasMeaningfulSignal(ReadOnlySpan<short> samples, int peakThreshold = DefaultPeakThreshold)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            int sample = samples[i];
            // short.MinValue has no positive short counterpart, so its magnitude is set to 32768
            // explicitly.
            int magnitude = sample == short.MinValue ? short.MaxValue + 1 : Math.Abs(sample);
            // Strictly greater than the threshold: with the default 4, a peak of exactly 4 still
            // counts as silence.
            if (magnitude > peakThreshold) return true;
        }

        return false;
    }
}
