namespace NortaRel.Core;

/// <summary>
/// WebRTC/SCTP tuning for machine transfers.
/// <para>
/// The sender keeps an explicit, bounded BufferedAmount. RTT-derived candidates are
/// the conservative <c>4/6/8 MiB</c> bins below; they leave bounded room for
/// application messages sent on the same SCTP association.
/// </para>
/// </summary>
public static class FileTransferTuning
{
    /// <summary>SCTP message payload per DataChannel frame.</summary>
    public const int MaximumDataChannelMessageBytes = 256 * 1024;

    /// <summary>File data per transfer frame. Smaller than the message cap.</summary>
    public const int ChunkPayloadBytes = 80 * 1024;

    /// <summary>Healthy-link sender queue target. Sender buffers; transport owns acknowledgement.</summary>
    public const ulong BufferedAmountHighWatermarkBytes = 8UL * 1024 * 1024;
    public const ulong BufferedAmountFairPathBytes = 6UL * 1024 * 1024;
    public const ulong BufferedAmountPoorPathBytes = 4UL * 1024 * 1024;

    public static ulong BufferedAmountForRtt(double rttMs)
    {
        // Unknown RTT picks the middle bin rather than the largest.
        if (!double.IsFinite(rttMs) || rttMs <= 0.0)
            return BufferedAmountFairPathBytes;
        if (rttMs < 35.0)
            return BufferedAmountHighWatermarkBytes;
        if (rttMs < 100.0)
            return BufferedAmountFairPathBytes;
        return BufferedAmountPoorPathBytes;
    }

    public static ulong ResumeThreshold(ulong highWatermarkBytes)
    {
        const ulong minimumResume = 640UL * 1024;
        // 75% of the watermark; e.g. 8 MiB resumes at 6 MiB, while a 512 KiB watermark gives 640
        // KiB clipped back down to 512 KiB.
        var proportional = highWatermarkBytes - highWatermarkBytes / 4;
        // Resume below 75% of the watermark, never below the minimum nor above the watermark.
        return Math.Min(highWatermarkBytes, Math.Max(minimumResume, proportional));
    }

    /// <summary>Progress is slow but real; 60 s avoids false failures on poor links.</summary>
    public const int BufferDrainNoProgressTimeoutMs = 60_000;

    /// <summary>
    /// Polling interval while waiting for BufferedAmount to drain below the resume threshold.
    /// </summary>
    public const int BufferDrainPollDelayMs = 5;
}
