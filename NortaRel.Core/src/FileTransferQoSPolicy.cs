/*
 * Per sample, picks the file sender's BufferedAmount watermark and inter-chunk delay by checking
 * pressure in priority order: input, then severe video, then moderate video. Only when all of
 * these are clear is an RTT-binned watermark used. Each decision names the branch taken in its
 * reason string.
 */
namespace NortaRel.Core;

/// <summary>
/// Live WebRTC QoS coexistence. Route estimates fund the sender-side transport
/// reserve; media and input pressure preempt it every tick and slow chunk
/// admission. The route-derived watermark is never used as the sole network cap.
/// </summary>
public readonly record struct FileTransferQoSSample(
    double RttMs,
    double VideoPacerDelayMs,
    long VideoPacerQueuedBytes,
    long VideoBytesInFlight,
    long VideoCongestionWindowBytes,
    ulong InputHighBufferedBytes,
    ulong InputMoveBufferedBytes);

public readonly record struct FileTransferQoSDecision(
    ulong BufferedAmountHighWatermarkBytes,
    int InterChunkDelayMs,
    string Reason);

public static class FileTransferQoSPolicy
{
    public const ulong InputPriorityWatermarkBytes = 128UL * 1024;
    public const ulong SevereVideoWatermarkBytes = 192UL * 1024;
    public const ulong ModerateVideoWatermarkBytes = 512UL * 1024;
    public const ulong CleanLowRttWatermarkBytes = FileTransferTuning.BufferedAmountHighWatermarkBytes;
    public const ulong CleanFairRttWatermarkBytes = FileTransferTuning.BufferedAmountFairPathBytes;
    public const ulong CleanHighRttWatermarkBytes = FileTransferTuning.BufferedAmountPoorPathBytes;

    public static FileTransferQoSDecision Evaluate(in FileTransferQoSSample sample)
    {
        // Negative byte counts count as zero; e.g. 300 KB queued plus in flight against a 400 KB
        // window gives 0.75, which is already severe.
        var videoBytes = Math.Max(0L, sample.VideoPacerQueuedBytes) +
                         Math.Max(0L, sample.VideoBytesInFlight);
        // With no known window, any queued or in-flight video counts as full pressure (1.0).
        var videoWindowPressure = sample.VideoCongestionWindowBytes > 0L
            ? videoBytes / (double)Math.Max(1L, sample.VideoCongestionWindowBytes)
            : videoBytes > 0L ? 1.0 : 0.0;

        // Any high-priority input bytes, or at least 64 KiB of move input, cut the watermark to
        // 128 KiB with a 3 ms chunk gap.
        if (sample.InputHighBufferedBytes > 0UL || sample.InputMoveBufferedBytes >= 64UL * 1024)
        {
            return new FileTransferQoSDecision(
                InputPriorityWatermarkBytes,
                3,
                "input-priority");
        }

        if (sample.VideoPacerDelayMs >= 80.0 || videoWindowPressure >= 0.75)
        {
            return new FileTransferQoSDecision(
                SevereVideoWatermarkBytes,
                4,
                "video-severe-pressure");
        }

        // 96,000 queued pacer bytes trigger moderate pressure even when the delay and window ratio
        // stay low.
        if (sample.VideoPacerDelayMs >= 35.0 ||
            videoWindowPressure >= 0.45 ||
            sample.VideoPacerQueuedBytes >= 96_000L)
        {
            return new FileTransferQoSDecision(
                ModerateVideoWatermarkBytes,
                2,
                "video-moderate-pressure");
        }

        // A missing or non-positive RTT counts as 60 ms and lands in the 6 MiB bin; under 35 ms
        // gets 8 MiB, and 100 ms or more gets 4 MiB.
        var rttMs = double.IsFinite(sample.RttMs) && sample.RttMs > 0.0 ? sample.RttMs : 60.0;
        var watermark = rttMs switch
        {
            < 35.0 => CleanLowRttWatermarkBytes,
            < 100.0 => CleanFairRttWatermarkBytes,
            _ => CleanHighRttWatermarkBytes,
        };
        return new FileTransferQoSDecision(watermark, 0, "route-clean");
    }
}
