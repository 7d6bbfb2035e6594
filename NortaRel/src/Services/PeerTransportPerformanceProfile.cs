/*
 * Holds one immutable set of transport measurements and choices as a value type: UDP and TCP
 * sample counts, median connect times and weighted scores, the preferred protocol, family and ICE
 * type, the PreferTcp flag, a hedge delay and two optional flags. Values enter through the
 * constructor or an object initializer. Deconstruct hands them back in constructor order.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using SIPSorcery.Media;
using SIPSorcery.Net;
using NortaRel.Media;
using NortaRel.Network;

namespace NortaRel.Services;

/// <summary>
/// As a record struct, equality and hashing compare every property by value, with strings compared
/// ordinally. default(PeerTransportPerformanceProfile) skips this constructor, giving zeros, false
/// and null strings.
/// </summary>
internal readonly record struct PeerTransportPerformanceProfile : IEquatable<PeerTransportPerformanceProfile>
{
    /// <summary>
    /// No argument is checked, so null strings and negative counts or delays are stored as given.
    /// The last two flags default to false, so a call with thirteen arguments leaves both unset.
    /// </summary>
    public PeerTransportPerformanceProfile(
        int SampleCount,
        int UdpSamples,
        int TcpSamples,
        string PreferredProtocol,
        string PreferredFamily,
        string PreferredIceType,
        long MedianConnectMs,
        long UdpMedianMs,
        long TcpMedianMs,
        int UdpWeightedScore,
        int TcpWeightedScore,
        bool PreferTcp,
        int HedgeDelayMs,
        bool LatestTcpFailed = false,
        bool ProtectHealthyUdp = false)
    {
        this.SampleCount = SampleCount;
        this.UdpSamples = UdpSamples;
        this.TcpSamples = TcpSamples;
        this.PreferredProtocol = PreferredProtocol;
        this.PreferredFamily = PreferredFamily;
        this.PreferredIceType = PreferredIceType;
        this.MedianConnectMs = MedianConnectMs;
        this.UdpMedianMs = UdpMedianMs;
        this.TcpMedianMs = TcpMedianMs;
        this.UdpWeightedScore = UdpWeightedScore;
        this.TcpWeightedScore = TcpWeightedScore;
        this.PreferTcp = PreferTcp;
        this.HedgeDelayMs = HedgeDelayMs;
        this.LatestTcpFailed = LatestTcpFailed;
        this.ProtectHealthyUdp = ProtectHealthyUdp;
    }

    /// <summary>
    /// Init-only setters let a with expression build a changed copy, such as profile with {
    /// HedgeDelayMs = 0 }, while the original keeps its values.
    /// </summary>
    public int SampleCount { get; init; }
    public int UdpSamples { get; init; }
    public int TcpSamples { get; init; }
    public string PreferredProtocol { get; init; }
    public string PreferredFamily { get; init; }
    public string PreferredIceType { get; init; }
    public long MedianConnectMs { get; init; }
    public long UdpMedianMs { get; init; }
    public long TcpMedianMs { get; init; }
    public int UdpWeightedScore { get; init; }
    public int TcpWeightedScore { get; init; }
    public bool PreferTcp { get; init; }
    public int HedgeDelayMs { get; init; }
    public bool LatestTcpFailed { get; init; }
    public bool ProtectHealthyUdp { get; init; }

    /// <summary>
    /// The order of these out parameters matches the constructor. Reordering only one of the two
    /// lists would silently swap same-typed values, such as the first three ints.
    /// </summary>
    public void Deconstruct(
        out int SampleCount,
        out int UdpSamples,
        out int TcpSamples,
        out string PreferredProtocol,
        out string PreferredFamily,
        out string PreferredIceType,
        out long MedianConnectMs,
        out long UdpMedianMs,
        out long TcpMedianMs,
        out int UdpWeightedScore,
        out int TcpWeightedScore,
        out bool PreferTcp,
        out int HedgeDelayMs,
        out bool LatestTcpFailed,
        out bool ProtectHealthyUdp)
    {
        SampleCount = this.SampleCount;
        UdpSamples = this.UdpSamples;
        TcpSamples = this.TcpSamples;
        PreferredProtocol = this.PreferredProtocol;
        PreferredFamily = this.PreferredFamily;
        PreferredIceType = this.PreferredIceType;
        MedianConnectMs = this.MedianConnectMs;
        UdpMedianMs = this.UdpMedianMs;
        TcpMedianMs = this.TcpMedianMs;
        UdpWeightedScore = this.UdpWeightedScore;
        TcpWeightedScore = this.TcpWeightedScore;
        PreferTcp = this.PreferTcp;
        HedgeDelayMs = this.HedgeDelayMs;
        LatestTcpFailed = this.LatestTcpFailed;
        ProtectHealthyUdp = this.ProtectHealthyUdp;
    }
}
