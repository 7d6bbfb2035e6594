/*
 * Immutable value records hold an SDP tagged with a generation, origin addresses and port with a
 * certificate hash, and a timed TCP punch plan between observed and peer endpoints.
 */
using System;

namespace NortaRel.Network.Signaling;

internal readonly record struct IceRestartSdp(int Generation, string Sdp);
internal readonly record struct TcpPunchConfig(string OriginIp, string OriginIp6, int OriginPort, string CertificateSha256);

internal readonly record struct TcpPunchPlan(
    int Generation,
    long ServerNowMs,
    long StartAtMs,
    long ExpiresAtMs,
    string OwnObservedIp,
    int OwnObservedPort,
    string PeerIp,
    int PeerPort,
    int LocalPort,
    int Family,
    string Mode,
    string PunchRole,
    int DialerDelayMs,
    bool ListenerMapped,
    string AuthToken)
{
    /// <summary>
    /// Comparisons are ordinal and case-sensitive, so "Sequential" or a null Mode or role yields
    /// false.
    /// </summary>
    public bool IsSequential =>
        string.Equals(Mode, "sequential", StringComparison.Ordinal) &&
        (string.Equals(PunchRole, "listener", StringComparison.Ordinal) ||
         string.Equals(PunchRole, "dialer", StringComparison.Ordinal));
}
