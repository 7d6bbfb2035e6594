/*
 * Declares immutable records that carry signaling data: an SDP tagged with an ICE-restart
 * generation, TCP punch origin settings, a timed TCP punch plan, and a UDP punch peer's mapping
 * with its endpoints.
 */
using System.Net;
using System.Text.Json;

using SIPSorcery.Net;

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
    string AuthToken,
    bool FamilyRace = false)
{
    /// <summary>
    /// True only when Mode is exactly "sequential" and PunchRole is exactly "listener" or "dialer".
    /// Matching is ordinal and case-sensitive, so "Sequential" gives false.
    /// </summary>
    public bool IsSequential =>
        string.Equals(Mode, "sequential", StringComparison.Ordinal) &&
        (string.Equals(PunchRole, "listener", StringComparison.Ordinal) ||
         string.Equals(PunchRole, "dialer", StringComparison.Ordinal));
}

/// <summary>
/// Record equality compares Endpoints by array reference, so two peers holding equal but separate
/// arrays are not equal.
/// </summary>
internal sealed record UdpPunchPeer(string Mapping, IPEndPoint[] Endpoints);
