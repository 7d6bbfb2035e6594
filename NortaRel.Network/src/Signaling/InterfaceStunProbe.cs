using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using NortaRel.Core;
using NortaRel.Network.Nat;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Measures, per local interface address, the round trip of a STUN binding request (RFC 5389) to
/// the configured STUN server, sent from a socket bound to that address. The results are cached so
/// path ranking can prefer the interface that actually reaches the Internet and how fast.
/// </summary>
internal static class InterfaceStunProbe
{
    private const int TimeoutMs = 1500;
    /// <summary>A measured RTT is trusted this long.</summary>
    private const long RttTtlMs = 5 * 60_000;
    /// <summary>A failed probe marks the interface as failing for this long.</summary>
    private const long FailureTtlMs = 60_000;

    private readonly record struct Entry(int? RttMs, long AtMs);

    private static readonly ConcurrentDictionary<IPAddress, Entry> Cache = new();

    /// <summary>RTT in ms of the last successful probe within five minutes, or null.</summary>
    internal static int? GetCachedRtt(IPAddress address)
        => Cache.TryGetValue(address, out var e) && e.RttMs.HasValue && Environment.TickCount64 - e.AtMs < RttTtlMs
            ? e.RttMs
            : null;

    /// <summary>True when the last probe of this address failed within the last minute.</summary>
    internal static bool HasFreshFailure(IPAddress address)
        => Cache.TryGetValue(address, out var e) && !e.RttMs.HasValue && Environment.TickCount64 - e.AtMs < FailureTtlMs;

    /// <summary>Probes every address in parallel and updates the cache. Never throws.</summary>
    internal static async Task RefreshAsync(IEnumerable<IPAddress> addresses, CancellationToken ct = default)
    {
        IPAddress? server;
        try
        {
            var resolved = await Dns.GetHostAddressesAsync(AppConfig.StunServer, AddressFamily.InterNetwork, ct).ConfigureAwait(false);
            server = resolved.FirstOrDefault();
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return;
        }
        if (server is null) return;
        var target = new IPEndPoint(server, AppConfig.StunPort);
        await Task.WhenAll(addresses.Distinct().Select(a => ProbeAsync(a, target, ct))).ConfigureAwait(false);
    }

    /// <summary>Sends a binding request from <paramref name="local"/> to <paramref name="server"/> and records the RTT.</summary>
    internal static async Task ProbeAsync(IPAddress local, IPEndPoint server, CancellationToken ct)
    {
        if (local.AddressFamily != server.AddressFamily) return;
        int? rtt = null;
        try
        {
            using var udp = new UdpClient(new IPEndPoint(local, 0));
            long started = Environment.TickCount64;
            if (await StunBinding.RequestAsync(udp, server, false, false, TimeoutMs, ct).ConfigureAwait(false) != null)
                rtt = (int)(Environment.TickCount64 - started);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Cancelled by the caller: nothing learned, nothing recorded.
            if (ct.IsCancellationRequested) return;
        }
        Cache[local] = new Entry(rtt, Environment.TickCount64);
    }
}
