/*
 * Ranks the machine's local IPv4 paths for reaching a peer. It looks only at NICs that are up and
 * not loopback, and only at IPv4 addresses that are neither loopback nor link-local. WarmupAsync
 * runs once per process: it STUN-probes every such address and logs them ordered by round-trip
 * time. Rank builds one candidate per address with its gateway, subnet, route-selected, history
 * and cached-RTT facts, then scores and logs them. It starts a background re-probe, picks a
 * physical path for an explicit bind and returns up to three addresses. The two methods share
 * state only through InterfaceStunProbe's RTT cache, so Rank sees no RTTs until a probe has
 * finished.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using NortaRel.Core;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// Warm-up de rede e ranking de caminho (STUN-per-NIC RTT, bind vs route selected).
/// </summary>
internal static class NetworkPathSelector
{
    /// <summary>
    /// Set to 1 by the first WarmupAsync call and never reset, so a warmup that fails or is
    /// cancelled is not retried later in the process.
    /// </summary>
    private static int _startupWarmupStarted;

    /// <summary>
    /// The STUN re-measurement Rank starts after ranking (tests replace it so no probe leaves the
    /// machine).
    /// </summary>
    internal static Func<IEnumerable<IPAddress>, Task> RefreshProbes { get; set; } =
        addresses => InterfaceStunProbe.RefreshAsync(addresses);

    /// <summary>Mede STUN por NIC (RTT) uma vez no arranque.</summary>
    public static async Task WarmupAsync(CancellationToken ct = default)
    {
        // Exchange returns the previous value, so only the caller that flips 0 to 1 goes on; every
        // later or concurrent call returns at once.
        if (Interlocked.Exchange(ref _startupWarmupStarted, 1) != 0)
            return;

        // Enumeration and probe errors are swallowed without logging; a cancellation is swallowed
        // only when it comes from this method's own token.
        try
        {
            var physical = new List<IPAddress>();
            var virtuals = new List<IPAddress>();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties props;
                try { props = nic.GetIPProperties(); }
                catch (NetworkInformationException) { continue; }
                // The bucket is chosen per NIC, and physical addresses are concatenated ahead of
                // virtual ones, which is the order the probe list and the log receive.
                var bucket = NetworkPathScoring.IsVirtualInterface(
                    nic.NetworkInterfaceType, nic.Name, nic.Description)
                    ? virtuals : physical;
                foreach (var unicast in props.UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ip) || SdpCandidateFilter.IsIPv4LinkLocal(ip)) continue;
                    // Contains removes duplicates within one bucket; the Distinct below removes an
                    // address that appears in both buckets.
                    if (!bucket.Contains(ip)) bucket.Add(ip);
                }
            }

            var addresses = physical.Concat(virtuals).Distinct().ToArray();
            // With no usable address there is no probe and no log line.
            if (addresses.Length == 0) return;
            var started = Environment.TickCount64;
            await InterfaceStunProbe.RefreshAsync(addresses, ct).ConfigureAwait(false);
            // An address with no answer sorts as int.MaxValue, so RTTs 40, none and 12 are listed
            // as 12ms, 40ms, sem-resposta.
            var best = addresses
                .Select(ip => (Ip: ip, Rtt: InterfaceStunProbe.GetCachedRtt(ip)))
                .OrderBy(x => x.Rtt ?? int.MaxValue)
                .ToArray();
            var bestText = string.Join(", ", best.Select(x =>
                $"{x.Ip}={(x.Rtt.HasValue ? x.Rtt.Value + "ms" : "sem-resposta")}"));
            LogHelper.Write(LogHelper.GetPath("peer-debug.log"),
                $"Network warmup: interfaces={addresses.Length} physical_first=1 elapsed_ms={Environment.TickCount64 - started} best={bestText}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (NetworkInformationException)
        {
        }
        catch (SocketException)
        {
        }
    }

    /// <summary>
    /// Ordena candidatos e devolve os 3 melhores IPs para ICE/NAT; define <paramref name="punchRoute"/> a partir
    /// do melhor caminho físico escolhido para bind explícito.
    /// </summary>
    public static IReadOnlyList<IPAddress> Rank(
        PeerInfo remote,
        IReadOnlyCollection<IPAddress> routeSelected,
        IPAddress? publicRoute,
        string? remoteProfileKey,
        Action<string>? log,
        out TcpPunchIpv4Route punchRoute)
    {
        // History is keyed by remoteProfileKey; the success count belongs only to the remembered
        // address.
        var remembered = NetworkPathHistory.Get(remoteProfileKey);
        var successes = NetworkPathHistory.GetSuccesses(remoteProfileKey);
        // Only an IPv4 peer LocalIp is kept; an IPv6 or unparsable value leaves this null, so no
        // candidate is marked SameSubnet.
        IPAddress? remoteIPv4 = IPAddress.TryParse(remote.LocalIp, out var parsed) && parsed.AddressFamily == AddressFamily.InterNetwork
            ? parsed
            : null;
        var candidates = new List<(IPAddress Address, NetworkInterface Nic, bool HasGateway,
            bool SameSubnet, bool RouteSelected, bool LastSuccessful, bool IsVirtual,
            (int? StunRttMs, int Successes) Metrics)>();

        // If enumeration throws partway through, the candidates gathered so far are still ranked.
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties props;
                try
                {
                    props = nic.GetIPProperties();
                }
                catch (NetworkInformationException)
                {
                    continue;
                }

                bool hasGateway = props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork
                    && !g.Address.Equals(IPAddress.Any));
                bool isVirtual = NetworkPathScoring.IsVirtualInterface(
                    nic.NetworkInterfaceType, nic.Name, nic.Description);

                foreach (var unicast in props.UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (ip.AddressFamily != AddressFamily.InterNetwork) continue;
                    if (IPAddress.IsLoopback(ip) || SdpCandidateFilter.IsIPv4LinkLocal(ip)) continue;

                    // An address without an IPv4 mask is never treated as being on the peer's
                    // subnet.
                    bool sameSubnet = remoteIPv4 != null
                        && unicast.IPv4Mask != null
                        && IsSameSubnet(ip, remoteIPv4, unicast.IPv4Mask);
                    bool routeSel = routeSelected.Contains(ip);
                    bool last = remembered != null && remembered.Equals(ip);
                    // If the remembered address has 4 successes, that candidate carries 4 and
                    // every other address carries 0.
                    int rememberedSuccesses = last ? successes : 0;
                    int? stun = InterfaceStunProbe.GetCachedRtt(ip);

                    candidates.Add((ip, nic, hasGateway, sameSubnet, routeSel, last, isVirtual, (stun, rememberedSuccesses)));
                }
            }
        }
        catch (NetworkInformationException)
        {
        }
        catch (PlatformNotSupportedException)
        {
        }

        // True when at least one non-virtual NIC has a gateway; this both feeds the score and
        // decides whether virtual paths are filtered out below.
        bool hasPhysicalRoutable = candidates.Any(x => x.HasGateway && !x.IsVirtual);

        // Candidates are sorted by score, highest first; ties go to the lower cached RTT, and
        // addresses without an RTT come last.
        var scored = candidates
            .Select(x => new PathCandidate(
                x.Address, x.Nic, x.HasGateway, x.SameSubnet, x.RouteSelected, x.LastSuccessful, x.IsVirtual,
                x.Metrics.StunRttMs, x.Metrics.Successes,
                NetworkPathScoring.Score(
                    x.Nic.NetworkInterfaceType, x.HasGateway, x.SameSubnet, x.RouteSelected, x.LastSuccessful, x.IsVirtual,
                    hasPhysicalRoutable, x.Nic.Speed, x.Metrics.StunRttMs, x.Metrics.Successes)))
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.StunRttMs ?? int.MaxValue)
            .ToList();

        foreach (var entry in scored)
        {
            log?.Invoke(
                $"Network path: {entry.Address} nic='{entry.Nic.Name}' type={entry.Nic.NetworkInterfaceType} " +
                $"virtual={entry.IsVirtual} sameSubnet={entry.SameSubnet} route={entry.RouteSelected} remembered={entry.LastSuccessful} " +
                $"successes={entry.Successes} stun={entry.StunRttMs?.ToString() ?? "?"}ms score={entry.Score}");
        }

        // The refresh task is discarded rather than awaited, so Rank stays synchronous and new
        // RTTs only affect later calls.
        _ = RefreshProbes(scored.Select(x => x.Address));
        // Virtual addresses are dropped from the returned list only when a routable physical path
        // exists; otherwise they may still be returned.
        var active = hasPhysicalRoutable ? scored.Where(x => !x.IsVirtual) : scored;

        // True if any VPN or tunnel NIC has a gateway or holds a route-selected address; it is
        // passed to the bind decision for every candidate.
        bool virtualRouteActive = candidates.Any(x =>
            NetworkPathScoring.IsVpnOrTunnelInterface(x.Nic.NetworkInterfaceType, x.Nic.Name, x.Nic.Description)
            && (x.HasGateway || x.RouteSelected));
        // The first candidate in score order that passes the bind test becomes best; if none
        // passes, best is null.
        var best = scored.FirstOrDefault(x => NetworkPathScoring.ShouldBindPhysicalPath(
            x.IsVirtual,
            x.HasGateway,
            x.SameSubnet,
            x.LastSuccessful,
            x.StunRttMs.HasValue,
            InterfaceStunProbe.HasFreshFailure(x.Address),
            virtualRouteActive));

        // The VPN and tunnel addresses are passed so the route choice can take those interfaces
        // into account.
        punchRoute = TcpPunchIpv4Route.Select(best?.Address, publicRoute,
            candidates.Where(x => NetworkPathScoring.IsVpnOrTunnelInterface(
                x.Nic.NetworkInterfaceType, x.Nic.Name, x.Nic.Description)).Select(x => x.Address));

        // Logs only when a caller log exists and the chosen route carries an explicit bind
        // address.
        if (punchRoute.PreferredBindAddress is { } bindAddr && log != null)
            log($"Network path: bind explicito em {bindAddr} (sameSubnet={best!.SameSubnet}, remembered={best.LastSuccessful}, successes={best.Successes})");

        // Returns at most three addresses, fewer when fewer candidates survive, and an empty array
        // when none do.
        return active.Take(3).Select(x => x.Address).ToArray();
    }

    private static bool IsSameSubnet(IPAddress left, IPAddress right, IPAddress mask)
    {
        var l = left.GetAddressBytes();
        var r = right.GetAddressBytes();
        var m = mask.GetAddressBytes();
        if (l.Length != 4 || r.Length != 4 || m.Length != 4) return false;

        for (var i = 0; i < 4; i++)
            if ((l[i] & m[i]) != (r[i] & m[i])) return false;
        return true;
    }

    /// <summary>
    /// Flattened candidate plus its computed Score; the sort and the log lines read it, and the
    /// bind decision in Rank reads its fields.
    /// </summary>
    private sealed record PathCandidate(
        IPAddress Address,
        NetworkInterface Nic,
        bool HasGateway,
        bool SameSubnet,
        bool RouteSelected,
        bool LastSuccessful,
        bool IsVirtual,
        int? StunRttMs,
        int Successes,
        int Score);
}
