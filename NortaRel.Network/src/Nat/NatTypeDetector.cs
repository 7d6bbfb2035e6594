using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Network.Nat;

/// <summary>
/// Classic NAT type test over STUN, from one UDP socket: the mapping the first server sees (A), the
/// mapping a second destination sees (B: another address of the server, or the first server's
/// alternate address), and whether the first server's answer from its other address gets through
/// (CHANGE-REQUEST). The last verdict is cached on disk so the next start shows it at once.
/// </summary>
internal static class NatTypeDetector
{
    /// <summary>
    /// The configured STUN server; each address its name resolves to is a destination of its own.
    /// </summary>
    internal static readonly (string Host, int Port)[] DefaultServers =
    [
        (AppConfig.StunServer, AppConfig.StunPort),
    ];

    private const int DefaultTimeoutMs = 1500;
    private static readonly string CachePath = LogHelper.GetPath("nat-type.json");
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    private static readonly object _cacheGate = new();
    private static NatProbeResult? _cached;

    public static async Task<NatProbeResult> DetectAsync(CancellationToken ct = default)
    {
        var servers = await ResolveServersAsync(ct).ConfigureAwait(false);
        if (servers.Count == 0)
            return new NatProbeResult(NatType.Unknown, "no STUN server resolved", null, null);
        return await DetectAsync(servers, DefaultTimeoutMs, ct).ConfigureAwait(false);
    }

    /// <summary>The IPv4 addresses of <see cref="DefaultServers"/>; an unresolved name is logged and skipped.</summary>
    internal static async Task<List<IPEndPoint>> ResolveServersAsync(CancellationToken ct)
    {
        var servers = new List<IPEndPoint>();
        foreach (var (host, port) in DefaultServers)
        {
            try
            {
                var addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
                servers.AddRange(addresses.Select(address => new IPEndPoint(address, port)));
            }
            catch (SocketException ex)
            {
                LogHelper.Write(_logFile, $"STUN server {host} unresolved: {ex.Message}");
            }
        }
        return servers;
    }

    internal static async Task<NatProbeResult> DetectAsync(IReadOnlyList<IPEndPoint> servers, int timeoutMs, CancellationToken ct)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

        // Test I: the first server that answers is A.
        StunBinding.Response? a = null;
        int aIndex = 0;
        for (; aIndex < servers.Count && a == null; aIndex++)
            a = await StunBinding.RequestAsync(udp, servers[aIndex], false, false, timeoutMs, ct).ConfigureAwait(false);
        if (a == null)
            return new NatProbeResult(NatType.UdpBlocked, "no STUN answer", null, null);
        var serverA = servers[aIndex - 1];

        // The second mapping: another server, else A's alternate address.
        StunBinding.Response? b = null;
        for (int i = aIndex; i < servers.Count && b == null; i++)
            b = await StunBinding.RequestAsync(udp, servers[i], false, false, timeoutMs, ct).ConfigureAwait(false);
        if (b == null && a.OtherAddress != null)
            b = await StunBinding.RequestAsync(udp, a.OtherAddress, false, false, timeoutMs, ct).ConfigureAwait(false);

        // Test II: A answers from its other IP and port; only an answer from elsewhere counts.
        bool changeSupported = a.OtherAddress != null;
        bool changedAnswer = false;
        if (changeSupported)
        {
            var changed = await StunBinding.RequestAsync(udp, serverA, true, true, timeoutMs, ct).ConfigureAwait(false);
            changedAnswer = changed != null && !changed.Source.Equals(serverA);
        }

        var detail = $"A={a.Mapped} B={b?.Mapped.ToString() ?? "-"} change={(changeSupported ? (changedAnswer ? "answered" : "filtered") : "unsupported")}";
        return new NatProbeResult(Classify(StunBinding.IsLocalEndpoint(udp, a.Mapped), a.Mapped, b?.Mapped, changeSupported, changedAnswer),
            detail, a.Mapped, b?.Mapped);
    }

    /// <summary>
    /// No NAT: open when the changed answer arrives or the server cannot send one, a symmetric
    /// firewall when it was sent and filtered. Behind NAT: two destinations seeing different
    /// mappings make it symmetric; with one mapping the changed answer tells full cone from
    /// restricted, and without that test it is a cone of unknown filtering. With no second mapping
    /// the type cannot be told.
    /// </summary>
    internal static NatType Classify(bool notNatted, IPEndPoint mappedA, IPEndPoint? mappedB, bool changeSupported, bool changedAnswer)
    {
        if (notNatted)
            return changedAnswer || !changeSupported ? NatType.OpenInternet : NatType.SymmetricUdpFw;
        if (mappedB == null)
            return NatType.Unknown;
        if (!mappedA.Equals(mappedB))
            return NatType.Symmetric;
        if (!changeSupported)
            return NatType.ConeNat;
        return changedAnswer ? NatType.FullCone : NatType.Restricted;
    }

    public static NatProbeResult? LoadCached()
    {
        lock (_cacheGate)
        {
            if (_cached != null) return _cached;
            try
            {
                if (!File.Exists(CachePath)) return null;
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(CachePath));
                if (stored == null || !Enum.TryParse<NatType>(stored.Type, out var type)) return null;
                _cached = new NatProbeResult(type, stored.Detail ?? "", ParseEndpoint(stored.PublicA), ParseEndpoint(stored.PublicB));
                return _cached;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (JsonException) { return null; }
        }
    }

    public static void SaveCached(NatProbeResult result)
    {
        lock (_cacheGate)
        {
            _cached = result;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(new Stored(
                    result.Type.ToString(), result.Detail, result.PublicA?.ToString(), result.PublicB?.ToString())));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Forgets the verdict (network changed, or a connect proved it wrong).</summary>
    public static void InvalidateCache()
    {
        lock (_cacheGate)
        {
            _cached = null;
            try { File.Delete(CachePath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private static IPEndPoint? ParseEndpoint(string? text)
        => IPEndPoint.TryParse(text ?? "", out var ep) ? ep : null;

    private sealed record Stored(string Type, string? Detail, string? PublicA, string? PublicB);
}
