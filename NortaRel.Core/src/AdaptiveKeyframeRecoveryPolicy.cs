namespace NortaRel.Core;

/// <summary>
/// Outcome of a keyframe request put to <see cref="AdaptiveKeyframeRecoveryPolicy"/>. Attempt 1
/// is a fresh request; a higher attempt retries a recovery IDR the viewer never confirmed.
/// RemainingMs is how long a refused request still had to wait for the retry time.
/// </summary>
public readonly record struct AdaptiveKeyframeRequestDecision(
    bool Accepted,
    string Reason,
    long RetryMs,
    int Attempt,
    long RemainingMs);

/// <summary>
/// Host-side recovery-IDR tracking. A tracked IDR, once queued, waits for the viewer's
/// idr_decoded confirmation of its RTP timestamp and opens a post-IDR hold: capture stays
/// suppressed so no P-frame follows an IDR the viewer may not have, until the IDR is confirmed
/// and the local transport has drained. Keyframe requests that arrive while the IDR is on its way
/// are coalesced; once the retry time passes without a confirmation, the next request is accepted
/// as a retry. The retry time adapts to the link: the time to send the IDR at the delivery rate
/// plus one RTT for the confirmation, doubled, within 250 ms to 4 s. Not thread-safe: the host
/// calls it under one lock.
/// </summary>
public sealed class AdaptiveKeyframeRecoveryPolicy
{
    public const long MinimumRetryMs = 250;
    public const long MaximumRetryMs = 4_000;

    private long _retryAnchorMs;
    private int _lastIdrBytes;

    /// <summary>RTP timestamp of the last tracked IDR; 0 before any.</summary>
    public uint AwaitingRtpTimestamp { get; private set; }

    /// <summary>The viewer confirmed the last tracked IDR; cleared when the next one is queued.</summary>
    public bool ConfirmationReceived { get; private set; }

    /// <summary>A tracked IDR is queued and not yet confirmed.</summary>
    public bool AwaitingConfirmation => PostIdrHoldActive && !ConfirmationReceived;

    public bool PostIdrHoldActive { get; private set; }

    /// <summary>Attempt of the current recovery episode; 0 when none is running.</summary>
    public int Attempt { get; private set; }

    public long CurrentRetryMs { get; private set; } = MinimumRetryMs;

    /// <summary>Tick of the last tracked IDR; 0 before any.</summary>
    public long LastIdrQueuedMs { get; private set; }

    /// <summary>
    /// Refused while the encoder already has a keyframe pending, and while a tracked IDR is
    /// unconfirmed and younger than the retry time. An unconfirmed IDR past the retry time is
    /// retried (attempt + 1); otherwise the request starts a new episode at attempt 1. Each
    /// acceptance restarts the retry clock, so a retry is not accepted again before its IDR had
    /// the same time.
    /// </summary>
    public AdaptiveKeyframeRequestDecision TryAcceptRequest(
        long nowMs,
        bool keyframePending,
        int deliveryBitrateBps,
        double rttMs)
    {
        CurrentRetryMs = ComputeRetryMs(_lastIdrBytes, deliveryBitrateBps, rttMs);
        if (keyframePending)
            return new AdaptiveKeyframeRequestDecision(false, "keyframe_pending", CurrentRetryMs, Attempt, 0);

        if (AwaitingConfirmation)
        {
            long elapsed = Math.Max(0, nowMs - _retryAnchorMs);
            if (elapsed < CurrentRetryMs)
            {
                return new AdaptiveKeyframeRequestDecision(
                    false, "awaiting_confirmation", CurrentRetryMs, Attempt, CurrentRetryMs - elapsed);
            }
            Attempt++;
            _retryAnchorMs = nowMs;
            return new AdaptiveKeyframeRequestDecision(true, "confirmation_timeout", CurrentRetryMs, Attempt, 0);
        }

        Attempt = 1;
        _retryAnchorMs = nowMs;
        return new AdaptiveKeyframeRequestDecision(true, "keyframe_request", CurrentRetryMs, Attempt, 0);
    }

    /// <summary>
    /// A tracked IDR left the host: it becomes the one awaiting confirmation, the hold opens and
    /// the retry time is set from its size.
    /// </summary>
    public void OnIdrQueued(uint rtpTimestamp, int bytes, long nowMs, int deliveryBitrateBps, double rttMs)
    {
        AwaitingRtpTimestamp = rtpTimestamp;
        ConfirmationReceived = false;
        PostIdrHoldActive = true;
        Attempt = Math.Max(1, Attempt);
        LastIdrQueuedMs = nowMs;
        _retryAnchorMs = nowMs;
        _lastIdrBytes = Math.Max(0, bytes);
        CurrentRetryMs = ComputeRetryMs(_lastIdrBytes, deliveryBitrateBps, rttMs);
    }

    /// <summary>
    /// True when the viewer's decode acknowledgement names the tracked IDR; an ack for any other
    /// timestamp, or with nothing tracked, changes nothing.
    /// </summary>
    public bool OnIdrDecoded(uint rtpTimestamp)
    {
        if (!PostIdrHoldActive || rtpTimestamp != AwaitingRtpTimestamp)
            return false;
        ConfirmationReceived = true;
        return true;
    }

    /// <summary>
    /// Ends the hold once the IDR is confirmed and the transport is drained. Without a known
    /// congestion window the in-flight count is not reliable, so empty local queues
    /// (<paramref name="localQueuesEmptyWithoutWindow"/>) also count as drained.
    /// </summary>
    public bool TryReleasePostIdrHold(bool transportDrained, bool localQueuesEmptyWithoutWindow)
    {
        if (!PostIdrHoldActive || !ConfirmationReceived) return false;
        if (!transportDrained && !localQueuesEmptyWithoutWindow) return false;
        PostIdrHoldActive = false;
        Attempt = 0;
        return true;
    }

    /// <summary>
    /// Capture waits during the hold, except when a keyframe is pending: that keyframe (a retry)
    /// must still be captured and sent.
    /// </summary>
    public bool ShouldSuppressCapture(bool keyframePending) => PostIdrHoldActive && !keyframePending;

    public void Reset()
    {
        AwaitingRtpTimestamp = 0;
        ConfirmationReceived = false;
        PostIdrHoldActive = false;
        Attempt = 0;
        CurrentRetryMs = MinimumRetryMs;
        LastIdrQueuedMs = 0;
        _retryAnchorMs = 0;
        _lastIdrBytes = 0;
    }

    /// <summary>
    /// 2 × (send time + RTT) within [250, 4000] ms. For example 60,000 bytes at 2 Mbps take
    /// 240 ms; with a 60 ms RTT the retry time is 600 ms. A non-positive rate counts the send time
    /// as 0, and a non-finite or negative RTT as 0.
    /// </summary>
    private static long ComputeRetryMs(int idrBytes, int deliveryBitrateBps, double rttMs)
    {
        double sendMs = deliveryBitrateBps > 0 ? idrBytes * 8000.0 / deliveryBitrateBps : 0;
        double rtt = double.IsFinite(rttMs) && rttMs > 0 ? rttMs : 0;
        return Math.Clamp((long)Math.Ceiling(2 * (sendMs + rtt)), MinimumRetryMs, MaximumRetryMs);
    }
}
