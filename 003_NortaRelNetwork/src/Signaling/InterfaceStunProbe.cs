using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using NortaRel.Core;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Measures, per local interface address, the round trip of a STUN binding request (RFC 5389) to
/// the configured STUN server, sent from a socket bound to that address. The results are cached so
/// path ranking can prefer the interface that actually reaches the Internet and how fast.
/// </summary>
internal static class InterfaceStunProbe
{
    private const int TimeoutMs = 1500;
    private const int RetransmitMs = 500;
    /// <summary>A measured RTT is trusted this long.</summary>
    private const long RttTtlMs = 5 * 60_000;
    /// <summary>A failed probe marks the interface as failing for this long.</summary>
    private const long FailureTtlMs = 60_000;
    private const uint MagicCookie = 0x2112A442;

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
            var request = new byte[20];
            BinaryPrimitives.WriteUInt16BigEndian(request, 0x0001);
            BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), MagicCookie);
            RandomNumberGenerator.Fill(request.AsSpan(8, 12));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeoutMs);
            long started = Environment.TickCount64;
            await udp.SendAsync(request, server, timeout.Token).ConfigureAwait(false);
            var receive = ReceiveResponseAsync(udp, server, request, timeout.Token);
            // One retransmission if the first request gets no answer in time.
            if (await Task.WhenAny(receive, Task.Delay(RetransmitMs, timeout.Token)).ConfigureAwait(false) != receive)
                await udp.SendAsync(request, server, timeout.Token).ConfigureAwait(false);
            await receive.ConfigureAwait(false);
            rtt = (int)(Environment.TickCount64 - started);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            // Cancelled by the caller: nothing learned, nothing recorded.
            if (ct.IsCancellationRequested) return;
        }
        Cache[local] = new Entry(rtt, Environment.TickCount64);
    }

    private static async Task ReceiveResponseAsync(UdpClient udp, IPEndPoint server, byte[] request, CancellationToken ct)
    {
        while (true)
        {
            var reply = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            var b = reply.Buffer;
            // Binding success response (0x0101) carrying our transaction id.
            if (reply.RemoteEndPoint.Equals(server) && b.Length >= 20
                && BinaryPrimitives.ReadUInt16BigEndian(b) == 0x0101
                && b.AsSpan(4, 16).SequenceEqual(request.AsSpan(4, 16)))
                return;
        }
    }
}
