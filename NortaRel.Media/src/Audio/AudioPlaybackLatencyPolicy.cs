namespace NortaRel.Media.Audio;

/// <summary>
/// Decides how much buffered playback PCM to drop so output latency returns to the adaptive
/// jitter target. The level kept is max(160, target + 60) ms, the same floor the trim loop in
/// <see cref="AudioPlaybackService"/> re-checks while it reads.
/// </summary>
internal static class AudioPlaybackLatencyPolicy
{
    /// <summary>
    /// Returns the bytes above the kept level, rounded down to whole blocks; 0 when the buffer is
    /// at or below it. Example: 400 ms buffered, target 150, 96000 B/s gives 190 ms = 18240 bytes.
    /// </summary>
    internal static int CalculateDiscardBytes(double bufferedMs, int targetMs, int avgBytesPerSec, int blockAlign)
    {
        double excessMs = bufferedMs - Math.Max(160, targetMs + 60);
        if (excessMs <= 0)
            return 0;

        int bytes = (int)(excessMs * avgBytesPerSec / 1000);
        return bytes - bytes % Math.Max(1, blockAlign);
    }
}
