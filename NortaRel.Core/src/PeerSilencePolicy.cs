/*
 * Liveness checks for a peer are based on ages in milliseconds. A negative inbound age means
 * nothing has arrived yet. The silence checks count that as silent, while the alive and fresh
 * checks count it as false.
 */
namespace NortaRel.Core;

public static class PeerSilencePolicy
{
    public const int SilenceTimeoutMs = 30000;
    public const int MinConnectedAgeMs = 60000;
    public const int EarlyDeadPathMs = 8000;
    public const int TcpBlackHoleTimeoutEpisodes = 2;
    public const int TcpBlackHoleInboundMs = 5000;

    /// <summary>
    /// A ghost needs at least 60 s of connection plus either 30 s of inbound silence or no inbound
    /// data at all.
    /// </summary>
    public static bool IsGhost(long connectedAgeMs, long inboundAgeMs)
        => connectedAgeMs >= MinConnectedAgeMs &&
            (inboundAgeMs < 0 || inboundAgeMs >= SilenceTimeoutMs);

    public static bool IsEarlyDeadPath(long controlOpenAgeMs, long inboundAgeMs)
        => controlOpenAgeMs >= EarlyDeadPathMs &&
            (inboundAgeMs < 0 || inboundAgeMs >= EarlyDeadPathMs);

    /// <summary>
    /// A TCP black hole needs at least 2 timeout episodes, unacknowledged bytes still in flight,
    /// and no inbound data for 5 s or ever.
    /// </summary>
    public static bool IsTcpBlackHole(long timeoutEpisodes, long bytesInFlight, long inboundAgeMs)
        => timeoutEpisodes >= TcpBlackHoleTimeoutEpisodes &&
            bytesInFlight > 0 &&
            (inboundAgeMs < 0 || inboundAgeMs >= TcpBlackHoleInboundMs);

    public static bool IsControlAlive(bool controlChannelOpen, long inboundDataAgeMs)
        => controlChannelOpen && inboundDataAgeMs >= 0 && inboundDataAgeMs < SilenceTimeoutMs;

    /// <summary>
    /// The 8000 ms bound is inclusive and is written as a literal, not taken from EarlyDeadPathMs.
    /// </summary>
    public static bool IsMediaFresh(long inboundRtpAgeMs)
        => inboundRtpAgeMs >= 0 && inboundRtpAgeMs <= 8000;
}
