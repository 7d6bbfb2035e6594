using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media;
using NortaRel.Network;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// WebRTC peer lifecycle and signaling — talks only to SignalingServer.
/// </summary>
internal sealed partial class PeerService : IDisposable, IPingTransport
{
    /// <summary>Shared state-change handler used by initial and recovered PCs.</summary>
    private void WireConnectionStateHandler(RTCPeerConnection pc, TaskCompletionSource<string> terminalTcs, ConnectionAttemptTrace trace)
    {
        // Capture epoch BEFORE wiring — startup failures may never replace _pc.
        int createdEpoch = Volatile.Read(ref _sessionEpoch);

        pc.onconnectionstatechange += state =>
        {
            Log($"PC: {state}");
            trace.Event("peer_connection_state", $"state={state} elapsed_ms={trace.ElapsedMilliseconds}");

            // Read epoch first — stale callbacks must stay invisible (including logs).
            int observedEpoch = CurrentSessionEpoch;
            // While this PC is still current, its events take the current epoch so
            // NotifyPeerDisconnected accepts them; a replaced PC keeps the epoch captured at
            // wiring, which is only logged before the stale return.
            int pcEpoch = ReferenceEquals(_pc, pc) ? observedEpoch : createdEpoch;

            if (!ReferenceEquals(_pc, pc))
            {
                trace.Event("stale_peer_state_ignored", $"state={state} stale_epoch={pcEpoch} current_epoch={observedEpoch}");
                Log($"PC state ignored from stale epoch {pcEpoch} (current={observedEpoch}, state={state})");
                return;
            }

            if (state == RTCPeerConnectionState.connected)
            {
                _hasBeenConnected = true;
                // Zero means unset; CompareExchange keeps the first connected time, so a later
                // reconnect of the same PC does not move it.
                Interlocked.CompareExchange(ref _peerConnectedTickMs, Environment.TickCount64, 0);

                // ICE restart: signal waiters that Connected arrived.
                Volatile.Read(ref _iceRestartConnectedTcs)?.TrySetResult(true);

                // Mede latencia DTLS handshake (ICE-Connected -> DTLS-Connected).
                // O timestamp fica em _iceConnectedAtTicks, setado quando ICE chega em Connected.
                var t0 = _iceConnectedAtTicks;
                // Zero means ICE never stamped Connected, so no DTLS latency is logged.
                if (t0 > 0)
                {
                    // Stopwatch ticks to ms: with Frequency 10,000,000, a 2,500,000-tick gap is
                    // 250 ms.
                    var elapsedMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
                    Log($"DTLS handshake completou em {elapsedMs:F0}ms (remote={FormatRemoteEndpoint(pc)})");
                    trace.Event("dtls_connected", $"dtls_ms={elapsedMs:F0} total_ms={trace.ElapsedMilliseconds}");
                }

                Log($"PC connected — canTrickleIceCandidates={pc.canTrickleIceCandidates}");
                // Diagnostico do path nominado: so depois do connected este metodo
                // devolve algo confiavel (GetSelectedIceCandidatePair requer PC live).
                var iceType = GetActiveIceCandidateType();
                var proto = GetActiveIceProtocol();
                Log("ICE par nominado: tipo remoto=" + (iceType ?? "?") + " protocolo=" + (proto ?? "?"));
                trace.Event("transport_selected", $"protocol={proto ?? "unknown"} ice_type={iceType ?? "unknown"} direct_p2p=1");

                if (string.Equals(iceType, "relay", StringComparison.OrdinalIgnoreCase))
                {
                    Log("SECURITY: nominated relay path rejected before session start");
                    trace.Event("relay_path_rejected", "policy=p2p_only stage=connected");
                    // Result is set before close(): the closed callback's "PC closed" TrySetResult
                    // is then a no-op, and its second disconnect is dropped as a duplicate.
                    terminalTcs.TrySetResult("relay path rejected");

                    try { pc.close(); } catch (ObjectDisposedException) { }
                    NotifyPeerDisconnected("relay path rejected by P2P-only policy", pcEpoch);
                    return;
                }

                // Sticky port: record which local IP the nominated path used.
                // Next session on the same network will preferr this IP when binding.
                var activeLocal = GetActiveLocalRouteAddress();
                trace.RecordNominatedPath(pc, activeLocal);
                if (activeLocal is not null)
                {
                    Log($"ICE rota local ativa: {activeLocal}");
                    // Key is read once here so the background write uses the profile at connect
                    // time.
                    var profileKey = RemoteProfileKey;
                    _ = Task.Run(() => NetworkPathHistory.Record(profileKey!, activeLocal));
                }

                var activePath = GetActiveIcePath();
                var endpointKey = RemoteProfileKey;
                if (activePath is not null && !string.IsNullOrWhiteSpace(endpointKey))
                {
                    // Fields are copied to locals so the background task works from this snapshot,
                    // not a later path.
                    var snapshot = activePath.Value;
                    var remoteIp = snapshot.RemoteIp;
                    var remotePort = snapshot.RemotePort;
                    var remoteType = snapshot.RemoteType;
                    var protocol = snapshot.Protocol;
                    var localPort = 0;
                    // The RTP channel may already be torn down; 0 then means no sticky local port.
                    try { localPort = pc.GetRtpChannel()?.RTPPort ?? 0; }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                    // A port the policy rejects is stored as 0.
                    if (!StickyLocalPortPolicy.ShouldRecord(localPort))
                        localPort = 0;
                    _ = Task.Run(() => PeerEndpointHistory.Record(
                        endpointKey,
                        remoteIp,
                        remotePort,
                        remoteType,
                        localPort,
                        protocol));
                }

                // Keepalive, stats and the input watchdog start only after a connected, non-relay
                // path.
                StartKeepalive();
                StartStatsTimer();
                StartInputChannelWatchdog();
            }
            else if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
            {
                // Do NOT null _pc here. CreatePeerConnection can return dead peers
                // (closed/failed immediately). Nulling _pc would break WaitConnectedAsync
                // and dead-peer detection. CleanupConnection / DisposeWebRtc manages cleanup.
                terminalTcs.TrySetResult($"PC {state}");

                // Startup must not turn an aborted attempt into a session-ending
                // peer loss. WaitConnectedAsync owns this result and will retry
                // from SessionController. A PC that already connected stays fatal.
                if (!_hasBeenConnected && state == RTCPeerConnectionState.failed)
                {
                    // Mede quanto tempo o DTLS handshake demorou antes de falhar.
                    var tfail = _iceConnectedAtTicks;
                    if (tfail > 0)
                    {
                        var elapsedMs = (Stopwatch.GetTimestamp() - tfail) * 1000.0 / Stopwatch.Frequency;
                        Log($"DTLS handshake FALHOU apos {elapsedMs:F0}ms (remote={FormatRemoteEndpoint(pc)})");
                        trace.Event("dtls_failed", $"dtls_ms={elapsedMs:F0} total_ms={trace.ElapsedMilliseconds}");
                    }
                    // A failure before the first connect only completes terminalTcs; no disconnect
                    // is reported, so the caller may retry.
                    return;
                }

                // A closed PC that never connected is also silent for the same reason.
                if (!_hasBeenConnected)
                    return;

                // Closed goes straight to the disconnect; failed gets one in-place ICE restart
                // first, run off the callback thread.
                if (state == RTCPeerConnectionState.closed)
                    NotifyPeerDisconnected($"connection state: {state}", pcEpoch);
                else
                    _ = Task.Run(async () =>
                    {
                        if (!await TryRecoverIceInPlaceAsync(
                                pc, pcEpoch, trace,
                                includeBareSession: false,
                                reason: "transport_failure").ConfigureAwait(false))
                        {
                            NotifyPeerDisconnected($"connection state: {state} after ICE restart", pcEpoch);
                        }
                    });
            }
            else if (state == RTCPeerConnectionState.disconnected)
            {
                // Ignore disconnected during startup (fake "went away immediately")
                if (!_hasBeenConnected)
                    return;

                // Wait grace period — "disconnected" often recovers without user knowing.
                // Only fire PeerDisconnected if still disconnected after grace.
                _ = Task.Run(async () =>
                {
                    // Explicit stopwatch so every ICE recovery attempt is logged with its duration.
                    var disconnectedTimer = Stopwatch.StartNew();

                    await Task.Delay(DisconnectedGraceMs).ConfigureAwait(false);

                    // Each round probes, waits 500 ms and rechecks. It continues only while the
                    // policy extends grace. failed, closed or a null _pc (null is never
                    // disconnected) ends the wait and goes to recovery.
                    while (true)
                    {
                        // Reads the current _pc, not the pc captured by this handler.
                        var current = _pc?.connectionState;
                        if (current == RTCPeerConnectionState.connected)
                        {
                            Log($"disconnected recovered (back to connected) - ignoring");
                            trace.Event("ice_disconnected_recovered", $"grace_ms={disconnectedTimer.ElapsedMilliseconds}");
                            return;
                        }

                        if (current != RTCPeerConnectionState.disconnected)
                            break;

                        // The probe invites inbound traffic so the liveness ages used by
                        // ShouldExtendGrace reflect a live peer.
                        SendTransportLivenessProbe();
                        trace.Event("ice_disconnected_probe_sent", $"elapsed_ms={disconnectedTimer.ElapsedMilliseconds}");
                        await Task.Delay(500).ConfigureAwait(false);

                        current = _pc?.connectionState;
                        if (current == RTCPeerConnectionState.connected)
                        {
                            Log($"disconnected recovered after liveness probe - ignoring");
                            trace.Event("ice_disconnected_recovered", $"grace_ms={disconnectedTimer.ElapsedMilliseconds} via=probe");
                            return;
                        }

                        if (current != RTCPeerConnectionState.disconnected)
                            break;

                        TransportLivenessSnapshot liveness = GetTransportLivenessSnapshot();
                        if (!TransportRecoveryPolicy.ShouldExtendGrace(
                                disconnectedTimer.ElapsedMilliseconds,
                                liveness.FreshestInboundAgeMs,
                                liveness.ControlChannelOpen))
                        {
                            break;
                        }

                        trace.Event(
                            "ice_disconnected_grace_extended",
                            $"elapsed_ms={disconnectedTimer.ElapsedMilliseconds} " +
                            $"rtp_age_ms={liveness.InboundRtpAgeMs} data_age_ms={liveness.InboundDataAgeMs} " +
                            $"pong_age_ms={liveness.PongAgeMs}");
                    }

                    // Captured before the restart attempt so the reported reason shows the state
                    // that ended the grace period.
                    var terminal = _pc?.connectionState;
                    var terminalLiveness = GetTransportLivenessSnapshot();
                    trace.Event(
                        "ice_disconnected_terminal",
                        $"state={terminal?.ToString() ?? "unknown"} grace_ms={disconnectedTimer.ElapsedMilliseconds} " +
                        $"rtp_age_ms={terminalLiveness.InboundRtpAgeMs} data_age_ms={terminalLiveness.InboundDataAgeMs} " +
                        $"pong_age_ms={terminalLiveness.PongAgeMs}");

                    // Attempt ICE restart before giving up.
                    if (!await TryRecoverIceInPlaceAsync(
                            pc, pcEpoch, trace,
                            includeBareSession: false,
                            reason: "transport_failure").ConfigureAwait(false))
                    {
                        NotifyPeerDisconnected($"connection state: {terminal} (after ICE restart fallback)", pcEpoch);
                    }
                });
            }
        };
    }

    /// <summary>Single disconnect path — fires PeerDisconnected once; skips MessageBox during cleanup.</summary>
    public void NotifyPeerDisconnected(string reason)
    {
        // This overload has no epoch check; it relies only on the suppression and one-shot guards.
        LastDisconnectReason = reason;
        FirePeerDisconnected(reason);
    }

    /// <summary>
    /// ICE restart race fix: detached callbacks can still race cleanup and ICE recovery.
    /// If epoch changed, preserve caller-observed outcome but skip handler invoke.
    /// </summary>
    public void NotifyPeerDisconnected(string reason, int callerEpoch)
    {
        var currentEpoch = Volatile.Read(ref _sessionEpoch);
        // The reason is recorded and the event fired only for the current epoch; stale callers are
        // logged and dropped.
        if (callerEpoch == currentEpoch)
            LastDisconnectReason = reason;

        if (callerEpoch != currentEpoch)
        {
            Log($"PeerDisconnected IGNORED (epoca obsoleta {callerEpoch} != atual {currentEpoch}) - {reason}");
            return;
        }
        FirePeerDisconnected(reason);
    }

    /// <summary>
    /// Order matters: the suppression check runs before the one-shot flag, so a disconnect silenced
    /// during cleanup does not use up the single PeerDisconnected a later, unsuppressed failure may
    /// still fire.
    /// </summary>
    private void FirePeerDisconnected(string reason)
    {
        var reasonkey = ConnectionTelemetryPolicy.NormalizeReason(reason);
        // Silence disconnect callbacks during CleanupConnection — UI
        // already shows cleanup cause. Prevents race where ICE Disconnected event
        // fires MessageBox "peer went away" while user is still in error dialog.
        if (Interlocked.CompareExchange(ref _suppressDisconnectCallbacks, 0, 0) == 1)
        {
            _activeConnectionTrace?.Event("disconnect_suppressed", $"reason={reasonkey} epoch={CurrentSessionEpoch}");
            Log($"PeerDisconnected SUPPRESSED ({reason}) - cleanup callback");
            return;
        }
        // First caller wins; nothing in this method resets _disconnectFired, so duplicates from
        // the closed callback, recovery tasks or the relay rejection only leave a trace event.
        if (Interlocked.Exchange(ref _disconnectFired, 1) != 0)
        {
            _activeConnectionTrace?.Event("disconnect_duplicate", $"reason={reasonkey} epoch={CurrentSessionEpoch}");
            return;
        }
        _activeConnectionTrace?.Event(
            "disconnect_fired",
            $"reason={reasonkey} epoch={CurrentSessionEpoch} pc={_pc?.connectionState.ToString() ?? "none"} " +
            $"ice={_pc?.iceConnectionState.ToString() ?? "none"} control_dc={_channel?.readyState.ToString() ?? "none"} " +
            $"inbound_data_age_ms={GetTransportLivenessSnapshot().InboundDataAgeMs} " +
            $"inbound_rtp_age_ms={GetTransportLivenessSnapshot().InboundRtpAgeMs} " +
            $"pong_age_ms={GetTransportLivenessSnapshot().PongAgeMs}");
        // Taken before the handler runs, while the transport counters still describe the dying
        // connection.
        RecordTerminalTransportSnapshot(reasonkey);
        Log($"PeerDisconnected fired: {reason}");

        // Transport death also needs durable memory: this profile/route just
        // failed the current network in a way a plain user disconnect would not.
        RememberPunchListenerOutcome(reason);

        try
        {
            // Handler exceptions are caught, so a throwing subscriber cannot escape the
            // state-change callback or the recovery task.
            PeerDisconnected?.Invoke();
        }
        catch (Exception ex)
        {
            // Handler must never take the service down — log and move on.
            Log($"PeerDisconnected handler ERR: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void RecordTerminalTransportSnapshot(string reason)
    {
        try
        {
            var metrics = new Dictionary<string, double>();
            AppendDirectTcpPathMetrics(metrics);
            var metricText = string.Join(
                " ",
                metrics.Select(entry => entry.Key + "=" + SessionQualityTelemetry.F(entry.Value)));
            var liveness = GetTransportLivenessSnapshot();
            _activeConnectionTrace?.Event(
                "terminal_transport_snapshot",
                $"reason={reason} protocol={GetActiveIcePath()?.Protocol ?? "unknown"} " +
                $"tcp_send_timeout_ms={KeyframePacketTtlMs} " +
                $"tcp_queue_bytes={DirectTcpQueuedBytes} tcp_priority_bytes={DirectTcpPriorityQueuedBytes} " +
                $"tcp_queue_age_ms={SessionQualityTelemetry.F(DirectTcpQueueAgeMs)} " +
                $"tcp_send_failures={DirectTcpSendFailures} tcp_dropped={DirectTcpDroppedPackets} " +
                $"inbound_data_age_ms={liveness.InboundDataAgeMs} inbound_rtp_age_ms={liveness.InboundRtpAgeMs} " +
                $"pong_age_ms={liveness.PongAgeMs} {metricText}");
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            Log("Terminal transport snapshot unavailable: " + ex.GetType().Name);
        }
    }

    internal void RememberStablePunchMode(long stableMediaMs, bool failed)
    {
        lock (_punchModeHistoryGate)
        {
            int attempt = LastTcpPunchAttempt;
            // Read before any forgetting so the forget call below receives the mode that was in
            // effect.
            bool? learnedRace = TcpPunchAttemptOrderPolicy.LearnedRaceMode(_lastTcpPunchMode);

            // A bad server-delayed route gets one neutral run after forgetting.
            if (failed &&
                string.Equals(GetActiveIcePath()?.Protocol, "tcp", StringComparison.OrdinalIgnoreCase))
            {
                PeerEndpointHistory.ForgetPunchModeSuccess(RemoteProfileKey ?? "", attempt, learnedRace);
                return;
            }

            // Any nonzero origin counts as a server-declared stale route.
            bool serverDeclaredStale = LastTcpPunchOrigin != 0;

            bool dataChannelReady = _channel?.readyState == RTCDataChannelState.open;

            if (!TcpPunchAttemptOrderPolicy.ShouldRecordSuccess(
                    serverDeclaredStale,
                    dataChannelReady,
                    GetActiveIceProtocol(),
                    attempt,
                    stableMediaMs,
                    failed) ||
                Volatile.Read(ref _disconnectFired) != 0 ||
                string.IsNullOrWhiteSpace(RemoteProfileKey))
            {
                return;
            }

            // One durable vote per PC/session. The following chunks intentionally
            // skip the disk/history path immediately.
            int recordEpoch = CurrentSessionEpoch;
            // One vote per session epoch: Exchange stores this epoch, and a repeat call in the
            // same epoch returns here before touching disk.
            if (Interlocked.Exchange(ref _punchModeRecordedEpoch, recordEpoch) == recordEpoch)
                return;

            var profileKey = RemoteProfileKey!;
            try
            {
                PeerEndpointHistory.RecordPunchModeSuccess(
                    profileKey,
                    attempt,
                    actualRace: learnedRace);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                Log($"TCP punch history save failed: {ex.GetType().Name}");
            }
        }
    }

    private void RememberPunchListenerOutcome(string reason)
    {
        try
        {
            // Only a TCP path we had decided to direct (rendezvous or predicted-port)
            // can be blamed for a video death — if the punch succeeded, ICE is on TCP
            // but nothing forced it, and nothing should be learned.
            if (!string.Equals(LastTcpPunchReason, "accepted", StringComparison.Ordinal))
                return;

            // Prefers the nominated-pair protocol and falls back to the ICE protocol query when no
            // path snapshot exists.
            var protocol = GetActiveIcePath()?.Protocol ?? GetActiveIceProtocol();
            if (!string.Equals(protocol, "tcp", StringComparison.OrdinalIgnoreCase))
                return;

            // Video death only. A clean disconnect means the connection worked.
            var dead = TransportEscalationPolicy.IsVideoDeadTeardown(reason)
                       || reason.Contains("connection_state", StringComparison.OrdinalIgnoreCase)
                       || reason.Contains("peer silent", StringComparison.OrdinalIgnoreCase);
            if (!dead)
                return;

            PeerEndpointHistory.MarkPunchListenerFailed(RemoteProfileKey);
            Log($"Punch listener falhou com {RemoteProfileKey} ({reason}) — proximo punch com este peer pede para discar");
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException)
        {
            Log("RememberPunchListenerOutcome ERR: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Última observação de NAT simétrico: (porta apresentada ao peer em candidates,
    /// porta real de origem nos pacotes). Ambas 0 = nada observado. O peer consome isto para
    /// prever as portas NAT seguintes e contrabandear os alvos no trickle.
    /// </summary>
    internal static (int advertised, int observed) SymmetricNatObservation { get; set; }

    /// <summary>
    /// Injeta candidatos do endpoint lembrado antes do trickle chegar. O mais
    /// conhecido entra primeiro; rotas sem history antigas continuam como fallback.
    /// </summary>
    private void InjectRememberedRemoteCandidate(ConnectionAttemptTrace trace, PendingIceCandidateQueue? queue)
    {
        try
        {
            var profileKey = RemoteProfileKey!;
            var ranked = PeerEndpointHistory.GetRankedUdp(profileKey, 2);
            var routes = new List<(string Ip, int Port, long HistoryAgeMs)>();
            foreach (var route in ranked)
            {
                // Routes are deduplicated by IP and port, with the IP compared case-insensitively.
                if (routes.Any(x => x.Port == route.Port && string.Equals(x.Ip, route.Address, StringComparison.OrdinalIgnoreCase)))
                    continue;
                routes.Add((route.Address, route.Port, route.ConnectMs));
            }
            // The older single entry is used only when no ranked route exists and its protocol is
            // empty or UDP; zero age marks it as legacy in the log.
            if (routes.Count == 0)
            {
                var old = PeerEndpointHistory.Get(profileKey);
                if (old is null) return;
                if (!string.IsNullOrEmpty(old.Value.Protocol)
                    && !string.Equals(old.Value.Protocol, "udp", StringComparison.OrdinalIgnoreCase))
                    return;
                routes.Add((old.Value.Address, old.Value.Port, 0));
            }

            for (int i = 0; i < routes.Count; i++)
            {
                var known = routes[i];
                // Type-preference byte 112 for rank 1 and 111 for rank 2 (1879048192 and
                // 1862270976), with local preference and component bits zero, so the better-ranked
                // remembered route is checked first.
                uint priority = (uint)((112 - i) << 24);
                var cand = $"candidate:remembered{i} 1 udp {priority.ToString(CultureInfo.InvariantCulture)} " +
                           $"{known.Ip} {known.Port.ToString(CultureInfo.InvariantCulture)} typ prflx generation 0";
                var init = new RTCIceCandidateInit
                {
                    candidate = cand,
                    sdpMid = "0",
                    sdpMLineIndex = 0,
                };
                var rankSuffix = known.HistoryAgeMs > 0 ? $" rank={i+1} history_ms={known.HistoryAgeMs}" : $" rank={i+1} legacy=1";
                // With a queue, a candidate that cannot be applied yet waits for the remote
                // description. With no queue it is added directly.
                if (queue is not null && !queue.TryAcceptOrQueue(init))
                {
                    Log($"ICE candidato historico enfileirado (pre-SRD): {known.Ip}:{known.Port}{rankSuffix}");
                    trace.RecordRemoteCandidate(cand, $"remembered_rank_{i+1}_queued");
                    continue;
                }
                // _pc is reread for each candidate; if it is gone, the remaining routes are
                // dropped.
                var pc = _pc;
                if (pc is null) return;
                pc.addIceCandidate(init);
                Log($"ICE candidato historico aplicado: {known.Ip}:{known.Port}{rankSuffix}");
                trace.RecordRemoteCandidate(cand, $"remembered_rank_{i+1}_applied");
            }
        }
        catch (ObjectDisposedException) { /* connection closing */ }
        catch (FormatException fex) { Log($"InjectRememberedRemoteCandidate: {fex.Message}"); }
        catch (InvalidOperationException iex) { Log($"InjectRememberedRemoteCandidate: {iex.Message}"); }
    }

    /// <summary>
    /// NAT simétrico: dado um candidato prflx UDP IPv4, prevê as portas do
    /// próximo mapeamento a partir do passo observado e anuncia candidatos com essas portas.
    /// </summary>
    private void PostPredictedSymmetricNatCandidates(RTCIceCandidate? source, string uploadPath)
    {
        try
        {
            // Only IPv4 UDP prflx candidates are used as the anchor for port prediction.
            if (source is null || source.type != RTCIceCandidateType.prflx
                || source.protocol != RTCIceProtocol.udp
                || string.IsNullOrEmpty(source.address)
                || !IPAddress.TryParse(source.address, out var ip)
                || ip.AddressFamily != AddressFamily.InterNetwork)
                return;

            var (advertised, observed) = SymmetricNatObservation;
            var predicted = SymmetricNatPortPredictor.PredictFromCurrentMapping(advertised, observed, source.port);
            if (predicted.Count == 0)
                return;

            // Type byte 1 (16777216) puts predicted ports below ordinary candidates; each posted
            // port is one lower (16777216, 16777215, ...). A skipped port does not advance idx.
            uint basePriority = 1u << 24;
            int idx = 0;
            int posted = 0;
            foreach (var port in predicted)
            {
                // The anchor's own port is already announced, so it is not posted again.
                if (port == source.port) continue;
                var candStr = "candidate:natpredict" + port.ToString(CultureInfo.InvariantCulture)
                              + " 1 udp " + (basePriority - (uint)idx).ToString(CultureInfo.InvariantCulture)
                              + " " + source.address + " " + port.ToString(CultureInfo.InvariantCulture)
                              + " typ srflx generation 0";
                var cand = new RTCIceCandidate(new RTCIceCandidateInit
                {
                    candidate = candStr,
                    sdpMid = source.sdpMid ?? "0",
                    sdpMLineIndex = source.sdpMLineIndex,
                    usernameFragment = source.usernameFragment,
                });
                HttpSignaling.PostIceCandidateAsync(uploadPath, cand);
                idx++;
                posted++;
            }

            if (posted > 0)
                Log($"NAT simetrico: {posted} candidato(s) de porta prevista anunciados " +
                    $"(passo observado {advertised}->{observed}, ancora ICE {source.address}:{source.port})");
        }
        catch (FormatException ex)
        {
            Log("PostPredictedSymmetricNatCandidates: " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            Log("PostPredictedSymmetricNatCandidates: " + ex.Message);
        }
    }

    private AddressFamily? GetLearnedPreferredAddressFamily()
    {
        if (PreferredTransportFamily.Equals("ipv4", StringComparison.OrdinalIgnoreCase))
            return AddressFamily.InterNetwork;
        if (PreferredTransportFamily.Equals("ipv6", StringComparison.OrdinalIgnoreCase))
            return AddressFamily.InterNetworkV6;
        // Any value other than ipv4 or ipv6 means no family nudge.
        return null;
    }

    // Ajusta a priority de candidatos locais: rebaixa hosts nao-confiaveis,
    // eleva o host cuja rota IPv4 default esta ativa e, por fim, favorece a
    // familia de enderecos aprendida no perfil do peer.
    private void AdjustLocalCandidatePriority(RTCIceCandidate? c)
    {
        try
        {
            if (c is null) return;
            // A candidate address that is not an IP literal is left unchanged.
            if (!IPAddress.TryParse(c.address, out var ip)) return;

            // The rules are SdpCandidateFilter's, the same the offer's SDP is ranked by.
            var uint32Priority = c.priority;
            var (rule, newPriority) = SdpCandidateFilter.Rank(uint32Priority, c.type == RTCIceCandidateType.host, ip,
                _preferredLocalIPv4, GetLearnedPreferredAddressFamily());
            // Unchanged priority returns early so nothing is logged.
            if (newPriority == uint32Priority) return;
            c.priority = newPriority;
            Log(rule switch
            {
                SdpCandidateFilter.RankRule.Unreliable =>
                    $"Trickle: RFC 8421 rebaixou candidate host nao-confiavel {c.address} (priority {uint32Priority} -> {newPriority})",
                SdpCandidateFilter.RankRule.Route =>
                    $"Trickle: route-aware priorizou candidate host {c.address} (priority {uint32Priority} -> {newPriority})",
                _ => $"Trickle: perfil do peer priorizou familia {PreferredTransportFamily} em {c.address} " +
                     $"(priority {uint32Priority} -> {newPriority})",
            });
        }
        catch (FormatException)
        {
            // invalid candidate string from sipsorcery — ignore
        }
    }
}
