using System.Runtime.CompilerServices;

namespace NortaRel.Services;

/// <summary>
/// Diagnostic transport-liveness snapshot.
///
/// Each age is in milliseconds since the relevant event was last seen.
/// A negative value means "unknown".
/// </summary>
internal readonly record struct TransportLivenessSnapshot(
    long InboundRtpAgeMs,
    long InboundDataAgeMs,
    long PongAgeMs,
    long ProbeSentAgeMs,
    bool ControlChannelOpen)
{
    /// <summary>
    /// Smallest non-negative age across the three inbound channels — the
    /// freshest evidence that "something the host sent us" arrived. -1 only
    /// if all three are unknown.
    /// </summary>
    public long FreshestInboundAgeMs
    {
        // ProbeSentAgeMs is left out because it tracks our own send, not anything received.
        // Example: RTP -1, data 250, pong 40 yields 40.
        get
        {
            long best = -1;
            if (InboundRtpAgeMs >= 0) best = InboundRtpAgeMs;
            // The best < 0 test lets a known age replace the -1 sentinel.
            if (InboundDataAgeMs >= 0 && (best < 0 || InboundDataAgeMs < best)) best = InboundDataAgeMs;
            if (PongAgeMs >= 0 && (best < 0 || PongAgeMs < best)) best = PongAgeMs;
            return best;
        }
    }
}
