/*
 * Works out which local IPv4 addresses and TCP punch route to prefer toward the remote peer, reads
 * SIPSorcery's ICE channel and checklist into diagnostics and path snapshots, and coordinates ICE
 * restart outcomes during route migration. UpdatePreferredLocalIPv4 probes the OS routing table
 * and ranks the results, then publishes them with Volatile writes for readers on other threads.
 * The path readers prefer the nominated pair and fall back to succeeded checklist pairs, and a
 * lock-guarded cache keeps the last complete path. Restart coordination shares
 * TaskCompletionSource fields swapped with Interlocked, so concurrent or duplicate callers await
 * one outcome. PublishIceRestartCompleted resolves a caller-supplied outcome signal before it
 * updates state or tells event subscribers.
 */
using NortaRel.Core;
using NortaRel.Network.Signaling;
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;

namespace NortaRel.Services
{
    /// <summary>
    /// Gerencia a conexão WebRTC Peer-to-Peer pelo lado do Servidor (Host).
    /// </summary>
    internal sealed partial class PeerService : IDisposable, IPingTransport
    {
        /// <summary>
        /// Recomputes the route-aware preferences from the remote PeerInfo. A null remote resets
        /// everything to defaults: no preferred addresses, the Automatic TCP route, a 600 ms
        /// gathering budget and no same-LAN fast path.
        /// </summary>
        private void UpdatePreferredLocalIPv4(PeerInfo? remote)
        {
            if (remote is null)
            {
                // An empty array, not null, is stored. Readers of _preferredLocalIPv4 therefore
                // always get a valid array.
                Volatile.Write(ref _preferredLocalIPv4, Array.Empty<IPAddress>());
                Volatile.Write(ref _tcpPunchIpv4Route, TcpPunchIpv4Route.Automatic);
                Volatile.Write(ref _initialGatheringBudgetMs, 600);
                _sameLanFastPath = false;
                return;
            }

            var routedAddresses = new List<IPAddress>();
            // The remote LAN address is probed before the public one, so its local route address
            // lands first in routedAddresses. The public probe's result is also passed to Rank on
            // its own.
            AddRouteLocalIPv4(remote.LocalIp, "remote-local", routedAddresses);
            var publicRouteAddress = AddRouteLocalIPv4(remote.PublicIp, "remote-public", routedAddresses);
            // Rank may return the same address more than once. Distinct keeps the first
            // occurrence, so the ranking order survives deduplication.
            var preferred = NetworkPathSelector.Rank(remote, routedAddresses, publicRouteAddress, RemoteProfileKey, Log, out var tcpRoute)
                .Distinct()
                .ToArray();
            Volatile.Write(ref _preferredLocalIPv4, preferred);
            // The same-LAN test compares interface subnet masks and does not depend on the route
            // probes above.
            _sameLanFastPath = IsRemoteOnLocalSubnet(remote.LocalIp);
            var profile = PeerFastPathProfile.Build(RemoteProfileKey, _sameLanFastPath);
            // The profile's budget replaces the 600 ms default used when there is no remote.
            Volatile.Write(ref _initialGatheringBudgetMs, profile.GatheringBudgetMs);
            Log($"ICE fast profile: lan={(profile.SameLan ? 1 : 0)} known_endpoint={(profile.HasRememberedEndpoint ? 1 : 0)} " +
                $"known_path={(profile.HasRememberedPath ? 1 : 0)} path_successes={profile.PathSuccesses} " +
                $"last_connect_ms={profile.LastConnectMs} gather_ms={profile.GatheringBudgetMs}");
            Volatile.Write(ref _tcpPunchIpv4Route, tcpRoute);

            var tcpBind = tcpRoute.PreferredBindAddress;
            var remoteLocalFamily = AddressFamilyText(remote.LocalIp);
            var remotePublicFamily = AddressFamilyText(remote.PublicIp);
            // The summary is kept for later diagnostics. For tcp_bind_family, an IPv6 bind address
            // gives "ipv6", any other non-null address gives "ipv4", and a null bind address gives
            // "none".
            _lastPathSelectionSummary =
                $"preferred_count={preferred.Length} bind=multi_interface tcp_bind={tcpRoute.BindMode} " +
                $"tcp_bind_family={(tcpBind?.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : tcpBind is not null ? "ipv4" : "none")} " +
                $"remote_local_family={remoteLocalFamily} remote_public_family={remotePublicFamily}";

            // The log line is written only when ranking produced at least one address.
            if (preferred.Length != 0)
                Log("Route-aware ICE: IPv4 local preferido(s) " + string.Join(",", preferred.Select(ip => ip.ToString())));
        }

        private static bool IsRemoteOnLocalSubnet(string? remoteLocalIp)
        {
            if (!IPAddress.TryParse(remoteLocalIp, out var remoteAddress) ||
                remoteAddress.AddressFamily != AddressFamily.InterNetwork)
                return false;

            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up ||
                        nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        NetworkPathScoring.IsVirtualInterface(nic.NetworkInterfaceType, nic.Name, nic.Description))
                        continue;

                    IPInterfaceProperties properties;
                    try
                    {
                        // A failure to read one interface's properties skips only that interface.
                        // Failures while enumerating all interfaces are caught outside and give
                        // false.
                        properties = nic.GetIPProperties();
                    }
                    catch (NetworkInformationException)
                    {
                        continue;
                    }

                    foreach (var unicast in properties.UnicastAddresses)
                    {
                        // IPv6 entries, and IPv4 entries that report no mask, cannot be compared
                        // byte by byte and are skipped.
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask is null)
                            continue;

                        var localBytes = unicast.Address.GetAddressBytes();
                        var remoteBytes = remoteAddress.GetAddressBytes();
                        var maskBytes = unicast.IPv4Mask.GetAddressBytes();
                        var sameSubnet = true;
                        // Exactly four bytes are compared because both addresses are IPv4 here.
                        // The first byte that differs under the mask rejects this unicast entry.
                        for (int i = 0; i < 4; i++)
                        {
                            if ((localBytes[i] & maskBytes[i]) != (remoteBytes[i] & maskBytes[i]))
                            {
                                sameSubnet = false;
                                break;
                            }
                        }
                        if (sameSubnet)
                            return true;
                    }
                }
            }
            catch (NetworkInformationException)
            {
            }
            catch (PlatformNotSupportedException)
            {
            }
            // Also reached when the platform cannot enumerate interfaces at all.
            return false;
        }

        /// <summary>
        /// Null or unparsable input gives "unknown". Any parsed family other than IPv6 is reported
        /// as "ipv4".
        /// </summary>
        private static string AddressFamilyText(string? address)
        {
            if (!IPAddress.TryParse(address, out var parsed))
                return "unknown";
            return parsed.AddressFamily == AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4";
        }

        private static IPAddress? AddRouteLocalIPv4(string? destination, string reason, List<IPAddress> results)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(destination))
                    return null;
                if (!IPAddress.TryParse(destination, out var destinationAddress))
                    return null;
                if (destinationAddress.AddressFamily != AddressFamily.InterNetwork)
                    return null;
                if (IPAddress.IsLoopback(destinationAddress) || destinationAddress.Equals(IPAddress.Any))
                    return null;

                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // Port 9 only makes the endpoint valid for Connect; no traffic is sent to it.
                socket.Connect(new IPEndPoint(destinationAddress, 9));
                if (socket.LocalEndPoint is not IPEndPoint localEndPoint)
                    return null;

                var localAddress = localEndPoint.Address;
                if (localAddress.AddressFamily != AddressFamily.InterNetwork)
                    return null;
                if (localAddress.Equals(IPAddress.Any) || IPAddress.IsLoopback(localAddress))
                    return null;

                if (!results.Contains(localAddress))
                    results.Add(localAddress);
                Log($"Route-aware ICE: {reason} {destination} -> local {localAddress}");
                return localAddress;
            }
            catch (SocketException ex)
            {
                // A SocketException, such as having no route to the destination, is logged and
                // gives null. A disposed socket gives null silently.
                Log($"Route-aware ICE: route probe {reason} {destination} falhou: {ex.SocketErrorCode}");
            }
            catch (ObjectDisposedException)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes one trace event that combines ICE checklist counts, connection timing, local RTP
        /// and TCP ports, pacing flags, remote NAT data and liveness ages. Missing channel data is
        /// reported as port 0. Any exception is recorded as a connection_exception event that holds
        /// only the exception's type name.
        /// </summary>
        private void RecordConnectionSnapshot(ConnectionAttemptTrace trace, string sample)
        {
            try
            {
                var diagnostics = GetIceAttemptDiagnostics();
                var timing = ConnectionTiming;
                var liveness = GetTransportLivenessSnapshot();
                var channel = _pc?.GetRtpChannel();
                var remote = _lastRemote;
                trace.Event("ice_check_snapshot",
                    $"{diagnostics.ToCompactString()} " +
                    $"sample={sample} " +
                    $"pairs_ok_udp={diagnostics.PairsSucceededUdp} pairs_ok_tcp={diagnostics.PairsSucceededTcp} " +
                    $"local_udp_port={channel?.RTPPort ?? 0} local_tcp_port={channel?.DirectTcpPort ?? 0} " +
                    $"ice_connected_ms={timing.IceConnectedMs} dtls_connected_ms={timing.PeerConnectedMs} " +
                    $"control_open_ms={timing.ControlChannelOpenedMs} first_rtp_ms={timing.FirstVideoRtpMs} " +
                    $"calm_pacing={(UseCalmIcePacing ? 1 : 0)} prefer_tcp={(PreferTcpTransport ? 1 : 0)} " +
                    $"sticky_port={StickyPortResult} hedge_ms={_tcpPunchFallbackDelayMs} " +
                    $"remote_nat_type={remote?.NatType} remote_mapping={remote?.NatMapping} remote_filtering={remote?.NatFiltering} " +
                    $"inbound_rtp_age_ms={liveness.InboundRtpAgeMs} " +
                    $"inbound_data_age_ms={liveness.InboundDataAgeMs} " +
                    $"pong_age_ms={liveness.PongAgeMs}");
            }
            catch (Exception ex)
            {
                trace.Event("connection_exception", "type=" + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Semantic ICE evidence for debugging truncated attempts. This is a
        /// read-only snapshot of SIPSorcery's internal checklist, exposed as
        /// primitives.
        /// </summary>
        public IceAttemptDiagnostics GetIceAttemptDiagnostics()
        {
            try
            {
                var channel = _pc?.GetRtpChannel();
                // With no RTP channel, only the peer connection state (or "none") is reported.
                if (channel is null)
                    return IceAttemptDiagnostics.Unavailable(_pc?.iceConnectionState.ToString() ?? "none");

                // A value of -1 means the count could not be read. Each read has its own try, so
                // one failing read does not blank the others.
                int localCandidates = -1, remoteCandidates = -1;
                try { localCandidates = channel.Candidates?.Count ?? -1; } catch { }
                try
                {
                    // The remote candidate count is used only when the returned object is an
                    // ICollection; otherwise it stays -1.
                    if (IceInternals.RemoteCandidates(channel) is System.Collections.ICollection remote)
                        remoteCandidates = remote.Count;
                }
                catch { }
                int pairCount = -1, waiting = -1, inProgress = -1, succeeded = -1, failed = -1, checks = -1;
                int pairsUdp = -1, pairsTcp = -1, triggeredChecks = -1;
                int pairsIpv4 = -1, pairsIpv6 = -1, pairsSucceededUdp = -1, pairsSucceededTcp = -1;
                try
                {
                    var pairs = IceInternals.ChecklistSnapshot(channel);
                    if (pairs is not null)
                    {
                        // Once a checklist snapshot exists, the counters start at 0, so 0 means an
                        // empty checklist while -1 means it was unreadable. An exception partway
                        // through the loop keeps whatever counts were reached before it.
                        pairCount = 0;
                        waiting = inProgress = succeeded = failed = checks = 0;
                        pairsUdp = pairsTcp = triggeredChecks = 0;
                        pairsIpv4 = pairsIpv6 = pairsSucceededUdp = pairsSucceededTcp = 0;
                        foreach (var pair in pairs)
                        {
                            // Null entries are skipped and are not counted in pairCount.
                            if (pair is null) continue;
                            pairCount++;
                            // Protocols other than "udp" and "tcp" fall into neither bucket, so
                            // pairsUdp plus pairsTcp can be less than pairCount. The family split
                            // below works the same way.
                            switch (IceInternals.PairProtocol(pair))
                            {
                                case "udp": pairsUdp++; break;
                                case "tcp": pairsTcp++; break;
                            }
                            switch (IceInternals.PairFamily(pair))
                            {
                                case "ipv4": pairsIpv4++; break;
                                case "ipv6": pairsIpv6++; break;
                            }
                            if (IceInternals.ReceivedBindingRequest(pair)) triggeredChecks++;
                            // Negative ChecksSent values are clamped to 0 before they are summed.
                            checks += Math.Max(0, IceInternals.ChecksSent(pair));
                            var state = IceInternals.StateName(pair);
                            if (state == "Succeeded")
                            {
                                switch (IceInternals.PairProtocol(pair))
                                {
                                    case "udp": pairsSucceededUdp++; break;
                                    case "tcp": pairsSucceededTcp++; break;
                                }
                            }
                            // A pair in any state name other than these four is counted only in
                            // pairCount.
                            switch (state)
                            {
                                case "Waiting": waiting++; break;
                                case "InProgress": inProgress++; break;
                                case "Succeeded": succeeded++; break;
                                case "Failed": failed++; break;
                            }
                        }
                    }
                }
                catch { }

                // The nominated flag and the protocol token come straight from NominatedEntry, not
                // from the checklist loop.
                return new IceAttemptDiagnostics(
                    _pc?.iceConnectionState.ToString() ?? "none",
                    channel.IceGatheringState.ToString(),
                    localCandidates, remoteCandidates, pairCount,
                    waiting, inProgress, succeeded, failed, checks,
                    channel.NominatedEntry is not null,
                    pairsUdp, pairsTcp,
                    IceTaxonomy.Token(channel.NominatedEntry?.RemoteCandidate?.protocol),
                    triggeredChecks,
                    pairsIpv4, pairsIpv6, pairsSucceededUdp, pairsSucceededTcp);
            }
            catch (ObjectDisposedException) { return IceAttemptDiagnostics.Unavailable("disposed"); }
            catch (InvalidOperationException) { return IceAttemptDiagnostics.Unavailable("invalid"); }
        }

        /// <summary>
        /// Gives the remote candidate type of the nominated pair. It returns null when nothing is
        /// nominated or when any exception is thrown.
        /// </summary>
        public string? GetActiveIceCandidateType()
        {
            try
            {
                var nominated = _pc?.GetRtpChannel()?.NominatedEntry;
                var remoteCandidate = nominated?.RemoteCandidate;
                if (remoteCandidate is null)
                    return null;
                return remoteCandidate.type.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only ObjectDisposedException and InvalidOperationException are turned into null here;
        /// any other exception reaches the caller.
        /// </summary>
        public string? GetActiveIceProtocol()
        {
            try
            {
                return _pc?.GetRtpChannel()?.NominatedEntry?.RemoteCandidate?.protocol.ToString();
            }
            catch (ObjectDisposedException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Returns the nominated ICE path with best-effort endpoint metadata,
        /// falling back to the last path seen when the current one is incomplete.
        /// </summary>
        internal NominatedIcePathSnapshot? GetActiveIcePath()
        {
            // Caching rules: a complete snapshot, meaning one with a non-blank Family and
            // RemoteIp, always replaces the cache. A partial snapshot replaces it only while no
            // complete path is cached. For example, once complete path A is cached, a later
            // partial or null result still returns A.
            NominatedIcePathSnapshot? snapshot = null;
            try
            {
                // Disposal or invalid-state errors leave snapshot null, so the cached path below
                // can still be returned.
                snapshot = CreateNominatedIcePathSnapshot(ResolveNominatedPair(_pc?.GetRtpChannel()));
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }

            // The lock makes the read, compare and write on _lastNominatedIcePath atomic across
            // threads.
            lock (_nominatedIcePathLock)
            {
                var resolvedCompleteSnapshot = IsCompleteIcePath(snapshot);
                if (resolvedCompleteSnapshot)
                {
                    _lastNominatedIcePath = snapshot;
                }
                else if (snapshot.HasValue && !IsCompleteIcePath(_lastNominatedIcePath))
                {
                    // Keep partial metadata only while no complete path has been seen.
                    _lastNominatedIcePath = snapshot;
                }

                // Returns the current snapshot when it is complete. Otherwise it returns the cache
                // if one exists, and otherwise the current snapshot, which may be null.
                return !resolvedCompleteSnapshot && _lastNominatedIcePath.HasValue
                    ? _lastNominatedIcePath
                    : snapshot;
            }
        }

        private static bool IsCompleteIcePath(NominatedIcePathSnapshot? path)
        {
            if (!path.HasValue)
                return false;

            var snapshot = path.Value;
            return !string.IsNullOrWhiteSpace(snapshot.Family) &&
                   !string.IsNullOrWhiteSpace(snapshot.RemoteIp);
        }

        private static ChecklistEntry? ResolveNominatedPair(RtpIceChannel? channel)
        {
            // SIPSorcery sets NominatedEntry only for selected candidates. Fall
            // back to a succeeded checklist pair (UDP first) when none is set.
            var nominated = channel?.NominatedEntry;
            // A nominated entry with both candidates set is used as is, with no checklist scan.
            if (nominated?.LocalCandidate is not null && nominated.RemoteCandidate is not null)
                return nominated;
            if (channel is null)
                return nominated;

            try
            {
                var checklist = IceInternals.ChecklistSnapshot(channel);
                if (checklist is null)
                    return nominated;

                ChecklistEntry? firstSucceeded = null;
                foreach (var raw in checklist)
                {
                    // Only Succeeded entries with both candidates set are considered. The state is
                    // compared with an ordinal match.
                    if (raw is not ChecklistEntry pair || pair.LocalCandidate is null || pair.RemoteCandidate is null ||
                        !string.Equals(IceInternals.StateName(pair), "Succeeded", StringComparison.Ordinal))
                        continue;

                    // The first succeeded UDP pair wins at once, so checklist order decides
                    // between several UDP pairs. A non-UDP pair is used only when no UDP pair has
                    // succeeded.
                    if (string.Equals(IceInternals.PairProtocol(pair), "udp", StringComparison.Ordinal))
                        return pair;

                    firstSucceeded ??= pair;
                }
                // If no pair has succeeded, the original nominated entry is returned, even if it
                // is null or partial.
                return firstSucceeded ?? nominated;
            }
            catch
            {
                return nominated;
            }
        }

        private static NominatedIcePathSnapshot? CreateNominatedIcePathSnapshot(ChecklistEntry? pair)
        {
            if (pair?.LocalCandidate is null || pair.RemoteCandidate is null)
                return null;

            IPAddress? localAddress = null, remoteAddress = null;
            // A failed parse leaves the address null, and it is later recorded as an empty string.
            IPAddress.TryParse(pair.LocalCandidate.address, out localAddress);
            IPAddress.TryParse(pair.RemoteCandidate.address, out remoteAddress);
            if (localAddress is not null && localAddress.IsIPv4MappedToIPv6)
                localAddress = localAddress.MapToIPv4();
            if (remoteAddress is not null && remoteAddress.IsIPv4MappedToIPv6)
                remoteAddress = remoteAddress.MapToIPv4();

            var family = string.Empty;
            if (localAddress is not null && remoteAddress is not null)
            {
                if (localAddress.AddressFamily != remoteAddress.AddressFamily &&
                    !localAddress.Equals(IPAddress.IPv6Any) &&
                    !localAddress.Equals(IPAddress.Any))
                {
                    return null;
                }
                family = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6
                    ? "ipv6"
                    : "ipv4";
            }
            else if (localAddress is not null)
            {
                family = localAddress.AddressFamily == AddressFamily.InterNetworkV6
                    ? "ipv6"
                    : "ipv4";
            }
            else if (remoteAddress is not null)
            {
                family = remoteAddress.AddressFamily == AddressFamily.InterNetworkV6
                    ? "ipv6"
                    : "ipv4";
            }

            // Ports are copied unchanged even when the matching address is empty.
            return new NominatedIcePathSnapshot(
                localAddress?.ToString() ?? string.Empty,
                pair.LocalCandidate.port,
                remoteAddress?.ToString() ?? string.Empty,
                pair.RemoteCandidate.port,
                IceTaxonomy.Token(pair.RemoteCandidate.protocol),
                family,
                IceTaxonomy.Token(pair.LocalCandidate.type),
                IceTaxonomy.Token(pair.RemoteCandidate.type));
        }

        /// <summary>
        /// Reads only NominatedEntry, with none of GetActiveIcePath's checklist fallback. It
        /// returns null unless the remote candidate is UDP, has a non-blank address that parses,
        /// and has a positive port. The address string is returned exactly as the candidate gives
        /// it.
        /// </summary>
        public (string Address, int Port, string CandidateType)? GetNominatedRemoteUdpEndpoint()
        {
            try
            {
                var pair = _pc?.GetRtpChannel()?.NominatedEntry;
                var remoteCandidate = pair?.RemoteCandidate;
                if (remoteCandidate is null)
                    return null;
                if (!string.Equals(remoteCandidate.protocol.ToString(), "udp", StringComparison.OrdinalIgnoreCase))
                    return null;
                if (string.IsNullOrWhiteSpace(remoteCandidate.address) || remoteCandidate.port <= 0)
                    return null;
                if (!IPAddress.TryParse(remoteCandidate.address, out _))
                    return null;
                return (remoteCandidate.address, remoteCandidate.port, remoteCandidate.type.ToString());
            }
            catch (ObjectDisposedException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        /// <summary>
        /// Uses the same UDP connect route probe as AddRouteLocalIPv4, but aimed at the nominated
        /// remote candidate. Only an IPv4 remote is probed. Unlike AddRouteLocalIPv4, the local
        /// address is not filtered for wildcard or loopback values.
        /// </summary>
        private IPAddress? GetActiveLocalRouteAddress()
        {
            try
            {
                var remoteCandidate = _pc?.GetRtpChannel()?.NominatedEntry?.RemoteCandidate;
                if (remoteCandidate is null || !IPAddress.TryParse(remoteCandidate.address, out var remoteAddress))
                    return null;
                if (remoteAddress.AddressFamily != AddressFamily.InterNetwork)
                    return null;

                using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                // A port of 0 is raised to 1, because Connect needs a valid endpoint.
                socket.Connect(new IPEndPoint(remoteAddress, Math.Max(1, (int)remoteCandidate.port)));
                return (socket.LocalEndPoint as IPEndPoint)?.Address;
            }
            catch (SocketException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
            }
        }

        /// <summary>Mark the current connection-timing window as starting now.</summary>
        private void ResetConnectionTiming()
        {
            // TickCount64 is a monotonic millisecond counter. The milestone ticks are zeroed so
            // values from an earlier attempt are not carried into this window.
            var now = Environment.TickCount64;
            Interlocked.Exchange(ref _attemptStartedTickMs, now);
            Interlocked.Exchange(ref _iceConnectedTickMs, 0);
            Interlocked.Exchange(ref _peerConnectedTickMs, 0);
            Interlocked.Exchange(ref _controlChannelOpenedTickMs, 0);
            Interlocked.Exchange(ref _firstVideoRtpTickMs, 0);
        }

        private void PublishIceRestartCompleted(bool success,
            int generation,
            string role,
            string reason,
            int elapsedMs,
            int expectedEpoch,
            TaskCompletionSource<IceRestartOutcome>? routeOutcomeSignal)
        {
            var liveEpoch = CurrentSessionEpoch;
            // An epoch of zero or less, or one that no longer matches the live session, drops the
            // completion entirely, and the outcome signal is not resolved.
            if (expectedEpoch <= 0 || expectedEpoch != liveEpoch)
            {
                Log($"ICE restart completion ignored: stale epoch={expectedEpoch} current={liveEpoch} " +
                    $"role={role} generation={generation}");
                return;
            }

            var safeReason = string.IsNullOrWhiteSpace(reason) ? "unknown" : reason;
            // A blank reason becomes "unknown", and a negative elapsed time is clamped to 0.
            var outcome = new IceRestartOutcome(success, generation, role, safeReason, Math.Max(0, elapsedMs));
            // TrySetResult has no effect if the signal was already completed, for example by a
            // timeout or a send failure elsewhere.
            routeOutcomeSignal?.TrySetResult(outcome);
            // The epoch is checked again because it can advance between the first check and now.
            // In that case the caller's signal has been resolved, but the state fields and
            // subscribers are skipped.
            if (expectedEpoch != CurrentSessionEpoch)
            {
                Log($"ICE restart telemetry ignored after epoch advanced: stale={expectedEpoch} current={CurrentSessionEpoch}");
                return;
            }

            Volatile.Write(ref _lastIceRestartReason, safeReason);
            Volatile.Write(ref _lastIceRestartElapsedMs, Math.Max(0, elapsedMs));

            // Publish telemetry after the caller's outcome signal and the
            // visible state are set; subscribers must never become the
            // authority for caller completion.
            var snapshot = IceRestartCompleted;
            if (snapshot is null)
                return;
            // Each handler runs in its own try, so a throwing subscriber is logged and does not
            // stop later subscribers.
            foreach (var handler in snapshot.GetInvocationList())
            {
                try
                {
                    ((Action<IceRestartOutcome>)handler).Invoke(outcome);
                }
                catch (Exception ex)
                {
                    Log("ICE restart telemetry subscriber ERR: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Creates the signal lazily. CompareExchange against null lets racing callers settle on a
        /// single instance, and a losing candidate is discarded. RunContinuationsAsynchronously
        /// keeps awaiters from running inline on the thread that completes the signal.
        /// </summary>
        private TaskCompletionSource<bool> GetOrCreateIceRestartConnectedSignal()
        {
            var current = Volatile.Read(ref _iceRestartConnectedTcs);
            if (current is not null)
                return current;

            var candidate = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return Interlocked.CompareExchange(ref _iceRestartConnectedTcs, candidate, null) ?? candidate;
        }

        private void ClearIceRestartConnectedSignal(TaskCompletionSource<bool> expected)
        {
            // The field is cleared only if it still holds expected, so a newer signal installed
            // meanwhile is kept.
            Interlocked.CompareExchange(ref _iceRestartConnectedTcs, null, expected);
        }

        /// <summary>
        /// Unlike the restart-connected signal, a completed signal here is replaced, so each
        /// migration gets a fresh one while a pending one is shared. For example, if threads A and
        /// B both see a completed T0 and A installs TA, B's CompareExchange fails, B reads TA again
        /// as pending, and B returns TA.
        /// </summary>
        private TaskCompletionSource<IceRestartOutcome> GetOrCreateRouteMigrationOutcomeSignal()
        {
            var current = Volatile.Read(ref _routeMigrationOutcomeTcs);
            if (current is not null && !current.Task.IsCompleted)
                return current;

            var candidate = new TaskCompletionSource<IceRestartOutcome>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            while (true)
            {
                current = Volatile.Read(ref _routeMigrationOutcomeTcs);
                if (current is not null && !current.Task.IsCompleted)
                    return current;

                if (ReferenceEquals(
                        Interlocked.CompareExchange(ref _routeMigrationOutcomeTcs, candidate, current),
                        current))
                {
                    return candidate;
                }
            }
        }

        /// <summary>
        /// Revalidates the current ICE path after the local network changed:
        /// the offerer restarts ICE in place, the answerer asks the peer to do so.
        /// </summary>
        public async Task<bool> CoordinateNetworkRouteMigrationAsync(string? reason, CancellationToken ct = default)
        {
            // Nothing is attempted when ICE restart is disabled by policy or the session has never
            // connected.
            if (!SafeVideoFeaturePolicy.IceRestartEnabled || !_hasBeenConnected)
                return false;

            var pc = _pc;
            var transport = GetTransportLivenessSnapshot();
            // When the admission policy declines, the current path is kept and false is returned.
            // With no peer connection this check is skipped, and the null check below returns
            // false.
            if (pc is not null && !IceRestartAdmissionPolicy.ShouldAttempt(
                    Volatile.Read(ref _videoHasBeenPresented) != 0,
                    GetActiveIceProtocol(),
                    pc.connectionState == RTCPeerConnectionState.failed,
                    PeerSilencePolicy.IsControlAlive(transport.ControlChannelOpen, transport.InboundDataAgeMs),
                    PeerSilencePolicy.IsMediaFresh(transport.InboundRtpAgeMs)))
            {
                Log("route migration preserved current path: fresh traffic on " + GetActiveIceProtocol());
                return false;
            }

            var trace = _activeConnectionTrace;
            var sessionEpoch = CurrentSessionEpoch;
            if (pc is null || trace is null || sessionEpoch <= 0)
                return false;

            // Spaces become underscores, for example "wifi changed" becomes "wifi_changed". This
            // keeps the value a single token in the space-separated key=value trace text.
            var safeReason = string.IsNullOrWhiteSpace(reason) ? "network_change" : reason.Replace(' ', '_');
            // The route preferences are refreshed for the changed network before a restart is
            // started or joined.
            UpdatePreferredLocalIPv4(_lastRemote);

            // While a restart is already running, the caller joins the shared outcome signal
            // instead of starting another. It waits at most the restart timeout plus the watchdog
            // interval. Cancellation or timeout returns false without completing the signal.
            if (IceRestartInProgress)
            {
                var duplicateOutcomeSignal = GetOrCreateRouteMigrationOutcomeSignal();
                try
                {
                    using var duplicateTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    duplicateTimeout.CancelAfter(CurrentIceRestartTimeoutMs + InputWatchdogIntervalMs);
                    var duplicateOutcome = await duplicateOutcomeSignal.Task.WaitAsync(duplicateTimeout.Token)
                        .ConfigureAwait(false);
                    return duplicateOutcome.Success;
                }
                catch (OperationCanceledException)
                {
                    return false;
                }
            }

            if (_isOffererRole)
            {
                // The outcome signal is created or joined before the in-place restart begins. The
                // call's result is TryRecoverIceInPlaceAsync's own return value.
                var outcomeSignal = GetOrCreateRouteMigrationOutcomeSignal();
                trace.Event("route_migration_requested", $"role=offerer reason={safeReason} state={pc.connectionState}");
                return await TryRecoverIceInPlaceAsync(pc, sessionEpoch, trace, true, safeReason, ct)
                    .ConfigureAwait(false);
            }

            // The answerer cannot restart ICE itself. It creates the signal before sending the
            // request and then waits on that signal.
            var answererOutcomeSignal = GetOrCreateRouteMigrationOutcomeSignal();
            var requestSent = TrySendJson(new RouteMigrationRequestMessage<string, string, int>(
                "route_migration_request", safeReason, sessionEpoch));
            trace.Event("route_migration_requested",
                $"role=answerer reason={safeReason} sent={(requestSent ? 1 : 0)} state={pc.connectionState}");
            if (!requestSent)
            {
                // A failed send resolves the shared signal as a failure, so any callers that
                // joined it finish as well.
                answererOutcomeSignal.TrySetResult(new IceRestartOutcome(false, 0, "answerer", "route_request_send_failed", 0));
                return false;
            }

            try
            {
                // With no lifetime source, only the caller's token and the timeout can end the
                // wait.
                var lifetime = _iceRestartLifetimeCts?.Token ?? CancellationToken.None;
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
                timeout.CancelAfter(CurrentIceRestartTimeoutMs + InputWatchdogIntervalMs);
                var outcome = await answererOutcomeSignal.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                return outcome.Success;
            }
            catch (OperationCanceledException)
            {
                // Only a real timeout, where neither the caller's token nor the lifetime source
                // was cancelled, records route_request_timeout. Its elapsed time is the full
                // budget; for example, an 8000 ms restart timeout plus a 1000 ms watchdog interval
                // gives 9000. Other cancellations leave the signal pending.
                if (!ct.IsCancellationRequested && !(_iceRestartLifetimeCts?.IsCancellationRequested ?? false))
                {
                    answererOutcomeSignal.TrySetResult(new IceRestartOutcome(
                        false, 0, "answerer", "route_request_timeout",
                        CurrentIceRestartTimeoutMs + InputWatchdogIntervalMs));
                }
                return false;
            }
        }
    }
}
