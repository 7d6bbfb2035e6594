/*
 * Groups transport choices after failures. TransportEscalationPolicy classifies teardown reasons
 * and UDP media deaths and decides when a redial to the same peer should prefer TCP.
 * TransportRacePolicy turns that preference into the delay before the TCP attempt starts, and
 * TransportRecoveryPolicy decides whether a disconnect grace period is stretched while inbound
 * traffic is still fresh. All members are pure functions of their arguments.
 */
using System;

namespace NortaRel.Core;

public static class TransportEscalationPolicy
{
    /// <summary>
    /// Thirty minutes, the window after a video-dead teardown in which ShouldPreferTcp still
    /// applies.
    /// </summary>
    public const int RedialWindowSeconds = 30 * 60;
    public const int EarlyUdpDeathMaxMs = 25_000;
    /// <summary>
    /// Sixty seconds; TcpPunchAttemptOrderPolicy divides it by 6 for its 10 000 ms slow-TCP median
    /// and requires it as stable media time before recording a punch mode.
    /// </summary>
    public const int StableUdpResetMs = 60_000;
    public const int EarlyUdpFailureScoreIncrement = 2;
    public const int StableUdpScoreDecrement = 1;
    public const int UdpInstabilityTcpFirstThreshold = 2;
    public const int UdpInstabilityMaxScore = 8;
    public const int UdpInstabilityDecaySeconds = 10 * 60;

    /// <summary>
    /// UDP media that delivered at least one frame and died within 0 to 25 000 ms counts as early
    /// death; zero frames or a negative age does not.
    /// </summary>
    public static bool IsEarlyUdpMediaDeath(string protocol, long mediaAliveMs, long receivedFrames) =>
        string.Equals(protocol, "udp", StringComparison.OrdinalIgnoreCase)
        && receivedFrames > 0
        && mediaAliveMs >= 0
        && mediaAliveMs <= EarlyUdpDeathMaxMs;

    public static bool IsVideoDeadTeardown(string? reason)
    {
        // Matches are case-insensitive substrings, so any reason text that contains one of these
        // phrases counts.
        if (string.IsNullOrEmpty(reason)) return false;
        if (reason.Contains("video stalled", StringComparison.OrdinalIgnoreCase)) return true;
        if (reason.Contains("startup video RTP timeout", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("startup video frame timeout", StringComparison.OrdinalIgnoreCase)) return true;
        if (reason.Contains("startup video", StringComparison.OrdinalIgnoreCase)
            && reason.Contains("timeout", StringComparison.OrdinalIgnoreCase)) return true;
        if (reason.Contains("no rtp", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("no_rtp", StringComparison.OrdinalIgnoreCase)) return true;
        if (reason.Contains("early dead path", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("tcp black hole", StringComparison.OrdinalIgnoreCase)) return true;
        if (reason.Contains("ice failed", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("ice_failed", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("connect attempt failed", StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    public static bool IsStartupNoRtpTeardown(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return false;
        if (reason.Contains("startup video RTP timeout", StringComparison.OrdinalIgnoreCase))
            return true;
        // Narrower than IsVideoDeadTeardown: only RTP-timeout and no-RTP reasons count, not stalls
        // or ICE failures.
        return reason.Contains("no rtp", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("no_rtp", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows a TCP retry when a TCP-preferred connect died at startup for lack of RTP; false is
    /// returned once retryAlreadyConsumed is set.
    /// </summary>
    public static bool ShouldRetryPreferredTcpAfterStartupNoRtp(
        string? reason,
        string? activeProtocol,
        bool wasTcpPreferred,
        bool retryAlreadyConsumed)
        => wasTcpPreferred
           && !retryAlreadyConsumed
           && TcpPathAdaptationPolicy.IsTcpProtocol(activeProtocol)
           && IsStartupNoRtpTeardown(reason);

    /// <summary>
    /// True when the user manually closed a UDP session that was already carrying video but had
    /// stopped producing rendered frames while RTP was still arriving. Such a teardown is
    /// a stuck UDP video path and must sharpen route learning instead of being treated as an
    /// ordinary, UDP-eligible manual disconnect.
    /// </summary>
    /// <remarks>
    /// Recent inbound RTP is required: once inbound RTP itself goes quiet the existing
    /// media-stall reason is the better signal, and minimising a window is not a
    /// fault at all.
    /// </remarks>
    public static bool IsManualCloseOfDeadUdpVideo(
        string? protocol,
        bool minimized,
        long sessionAgeMs,
        long receivedRtpPackets,
        long renderedFrames,
        long lastRenderedAgeMs,
        long lastReconstructedAgeMs,
        long missingPackets,
        long inboundRtpAgeMs)
    {
        if (!string.Equals(protocol, "udp", StringComparison.OrdinalIgnoreCase)) return false;
        if (minimized) return false;
        // Sessions under 5 s or with under 100 RTP packets are too young to judge; RTP must also
        // have arrived within the last 5 s.
        if (sessionAgeMs < 5_000) return false;
        if (receivedRtpPackets < 100) return false;
        if (inboundRtpAgeMs < 0 || inboundRtpAgeMs > 5_000) return false;
        if (renderedFrames == 0)
        {
            // Nothing ever rendered: this needs 10 s of session or 200 packets, e.g. 7 s with 250
            // packets qualifies.
            return sessionAgeMs >= 10_000 || receivedRtpPackets >= 200;
        }
        // Video did render: both rendering and reconstruction must have stopped for 10 s, with
        // packet loss seen.
        return missingPackets > 0
            && lastRenderedAgeMs >= 10_000
            && lastReconstructedAgeMs >= 10_000;
    }

    public static bool ShouldPreferTcpForLocalNat(bool isSymmetric, bool restrictiveFiltering) => isSymmetric;

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime WhenUtc)? lastVideoDeadTeardown,
        DateTime nowUtc)
    {
        return ShouldPreferTcp(targetPeerId, lastVideoDeadTeardown, nowUtc, null);
    }

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime WhenUtc, string? Protocol)? lastVideoDeadTeardown,
        DateTime nowUtc)
    {
        // A null tuple is cast to the two-field type so the four-argument overload is chosen, with
        // no protocol.
        if (!lastVideoDeadTeardown.HasValue)
            return ShouldPreferTcp(targetPeerId, (((string PeerId, DateTime WhenUtc)?)null), nowUtc, null);
        var teardown = lastVideoDeadTeardown.Value;
        return ShouldPreferTcp(
            targetPeerId,
            (teardown.PeerId, teardown.WhenUtc),
            nowUtc,
            teardown.Protocol);
    }

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime WhenUtc)? lastVideoDeadTeardown,
        DateTime nowUtc,
        string? lastPathProtocol)
    {
        // A last path over TCP returns false at once, whatever the teardown record says.
        if (TcpPathAdaptationPolicy.IsTcpProtocol(lastPathProtocol)) return false;
        // Needs a teardown for this exact peer (ordinal compare) between 0 and 1800 s ago; a
        // teardown stamped in the future does not count.
        return lastVideoDeadTeardown.HasValue
               && !string.IsNullOrEmpty(targetPeerId)
               && string.Equals(lastVideoDeadTeardown.Value.PeerId, targetPeerId, StringComparison.Ordinal)
               && (nowUtc - lastVideoDeadTeardown.Value.WhenUtc) <= TimeSpan.FromSeconds(RedialWindowSeconds)
               && (nowUtc - lastVideoDeadTeardown.Value.WhenUtc) >= TimeSpan.Zero;
    }
}

public static class TransportRacePolicy
{
    public const int InitialConnectTcpDelayMs = 600;
    public const int EscalatedRedialTcpDelayMs = 0;

    public static int TcpFallbackDelayMs(bool preferTcpTransport) => preferTcpTransport ? EscalatedRedialTcpDelayMs : InitialConnectTcpDelayMs;

    /// <summary>
    /// A negative learned delay means none is known and falls back to 600 ms; preferring TCP always
    /// gives 0.
    /// </summary>
    public static int TcpFallbackDelayMs(bool preferTcpTransport, int learnedDelayMs)
        => preferTcpTransport
            ? EscalatedRedialTcpDelayMs
            : learnedDelayMs < 0
                ? InitialConnectTcpDelayMs
                : AdaptiveTransportHedgePolicy.NormalizeDelayMs(false, learnedDelayMs);
}

public static class TransportRecoveryPolicy
{
    public const int InitialGraceMs = 1_500;
    public const int MaximumGraceMs = 6_000;
    public const int ProbeIntervalMs = 500;
    public const int RecentInboundActivityMs = 1_500;

    public static bool ShouldExtendGrace(
        long disconnectedElapsedMs, long freshestInboundAgeMs, bool controlChannelOpen)
    {
        // Grace extends only with the control channel open, under 6000 ms since disconnect, and
        // inbound traffic seen within 1500 ms; a negative inbound age fails.
        if (!controlChannelOpen) return false;
        if (disconnectedElapsedMs >= MaximumGraceMs) return false;
        return freshestInboundAgeMs >= 0 && freshestInboundAgeMs <= RecentInboundActivityMs;
    }
}
