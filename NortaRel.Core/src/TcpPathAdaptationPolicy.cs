using System;

namespace NortaRel.Core;

public static class TcpPathAdaptationPolicy
{
    // Extra time a TCP path is given for a TWCC report before it is treated as blind.
    public const int BlindTwccGraceMs = 4000;
    // Estimated TCP transport queue depth that qualifies as congestion for TCP payload sizing.
    public const double CongestionQueueMs = 40;
    // Length of the startup window after connect.
    public const int StartupWindowMs = 10_000;
    // Consecutive TCP P-frame send drops after which a send failure arms an IDR.
    public const int ConsecutivePDropIdrThreshold = 8;

    /// <summary>
    /// Ordinal ignore-case match, so "TCP" and "Tcp" count and null is never TCP.
    /// </summary>
    public static bool IsTcpProtocol(string protocol) => string.Equals(protocol, "tcp", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A TCP path with TWCC never counts as blind; without it, blindness starts only once the grace
    /// period has fully elapsed.
    /// </summary>
    public static bool IsBlindTcpPath(bool isTcp, bool twccAvailable, long elapsedMs) => isTcp && !twccAvailable && elapsedMs >= BlindTwccGraceMs;

    /// <summary>
    /// Negative inputs are clamped to zero, so the result is never below zero; e.g. pacer -5 and
    /// TCP 30 give 30.
    /// </summary>
    public static double EffectiveQueueMs(double pacerQueueMs, double tcpQueueAgeMs) => Math.Max(Math.Max(0, pacerQueueMs), Math.Max(0, tcpQueueAgeMs));

    /// <summary>Send failures arm an IDR except a single TCP non-keyframe drop.</summary>
    public static bool ShouldArmIdrAfterSendFailure(bool isTcp, bool failedKeyframe) => ShouldArmIdrAfterSendFailure(isTcp, failedKeyframe, 0);

    /// <summary>TCP P-frame send drops arm an IDR only once they reach the consecutive-drop threshold. Keyframe drops and non-TCP failures always arm.</summary>
    public static bool ShouldArmIdrAfterSendFailure(bool isTcp, bool failedKeyframe, int consecutivePDrops)
    {
        // Keyframe loss and any non-TCP failure arm at once; only TCP P-frame drops are tolerated.
        if (!isTcp || failedKeyframe) return true;
        return consecutivePDrops >= ConsecutivePDropIdrThreshold;
    }
}
