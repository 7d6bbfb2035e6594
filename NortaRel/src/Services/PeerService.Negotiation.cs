/*
 * Negotiates a peer-to-peer connection as the offerer and publishes NAT-mapped candidates for it.
 * The offerer creates the peer connection and its data channels, then gathers and filters a local
 * SDP offer and posts it through HTTP signaling. It then starts the trickle listener, the
 * NAT-mapping tasks and a TCP punch race on one shared token, waits for the answer with one grace
 * poll, applies the answer, flushes buffered remote candidates and waits for the control channel
 * to open. The NAT tasks open a router mapping for the ICE port and trickle a synthetic srflx
 * candidate. They also store the mapping in fields that ReleaseNatMapping later clears and deletes
 * in the background.
 */
using SIPSorcery.Net;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// Orquestrador P2P: negociação ICE/SDP, DataChannels e mapeamento NAT.
/// </summary>
sealed partial class PeerService : IDisposable, IPingTransport
{
    /// <summary>
    /// Abre UPnP/NAT-PMP/PCP para a porta local do ICE (UDP ou TCP) e injeta
    /// o candidato srflx mapeado via trickle.
    /// </summary>
    private void StartNatMappedCandidateTask(string remoteUploadPath, ConnectionAttemptTrace trace, bool tcp, CancellationToken ct)
    {
        // Runs detached and the returned task is discarded, so results show up only through Log
        // and trace events; both catch blocks at the end keep exceptions from escaping the task.
        _ = Task.Run(async () =>
        {
            string transport = tcp ? "tcp" : "udp";
            try
            {
                // Takes one snapshot of the peer connection so the whole task works on the same
                // instance; the later ReferenceEquals check compares against this snapshot to
                // notice that a new session replaced it.
                var pc = _pc;
                if (pc is null) return;

                int localPort;
                try
                {
                    var rtp = pc.GetRtpChannel();
                    // TCP reads DirectTcpPort and UDP reads RTPPort; a null RTP channel yields 0,
                    // which the next check treats as no local port.
                    localPort = tcp ? (rtp?.DirectTcpPort ?? 0) : rtp?.RTPPort ?? 0;
                }
                catch (ObjectDisposedException)
                {
                    // A disposed peer connection means the session is already torn down, so the
                    // task exits without any trace event.
                    return;
                }

                if (localPort <= 0)
                {
                    Log($"NatMap {transport}: porta local indisponivel - skip");
                    trace.Event("nat_mapping_end", $"transport={transport} success=0 result=no_local_port");
                    return;
                }

                trace.Event("nat_mapping_start", $"transport={transport} local_port={localPort}");

                // A stored mapping is reused only when it was recorded for this same local port.
                // Example: a stored UDP mapping for port 50000 with AnySuccess is reused when
                // RTPPort is again 50000. If the port is 50001, the router is asked again.
                var preparedMap = tcp
                    ? _tcpNatMappedLocalPort == localPort
                        ? _tcpNatMapping
                        : null
                    : _natMappedLocalPort == localPort
                        ? _natMapping
                        : null;
                bool reusedPreparedMap = preparedMap is { AnySuccess: true };
                var map = preparedMap;
                if (!reusedPreparedMap)
                {
                    map = tcp
                        ? await NortaRel.Network.Nat.NatPortMapping
                            .TryOpenTcpAsync(localPort, ct)
                            .ConfigureAwait(false)
                        : await NortaRel.Network.Nat.NatPortMapping
                            .TryOpenUdpAsync(localPort, ct)
                            .ConfigureAwait(false);
                }

                if (reusedPreparedMap)
                {
                    trace.Event("nat_mapping_reused", $"transport={transport} local_port={localPort} method={map!.Method}");
                }

                // The fields below are written only after this check, so they never hold a failed
                // mapping or one that finished after cancellation.
                if (!map!.AnySuccess || ct.IsCancellationRequested)
                {
                    trace.Event("nat_mapping_end", $"transport={transport} success=0 result={(ct.IsCancellationRequested ? "cancelled" : "unsupported")} method={map.Method}");
                    return;
                }
                // These fields are what ReleaseNatMapping reads to delete the mapping, and what a
                // later attempt on the same local port can reuse.
                if (tcp)
                {
                    _tcpNatMapping = map;
                    _tcpNatMappedLocalPort = localPort;
                }
                else
                {
                    _natMapping = map;
                    _natMappedLocalPort = localPort;
                }
                // VPN ativa + LAN física = UPnP pode publicar IP do gateway VPN no IGD.
                // Nesse caso não usa externalIp; exige srflx/candidato público.
                bool upnpMustUseRouterIp = string.Equals(map.Method, "UPnP", StringComparison.OrdinalIgnoreCase)
                                          && NortaRel.Network.Nat.NatGatewaySelector.HasVpnAndPhysicalIPv4Gateways();

                // Returns both the address to advertise and a label for where it came from; that
                // label is logged as ip_source when the candidate is injected.
                var (extIp, publicIpSource) = NortaRel.Network.Nat.NatMappedPublicAddressResolver.Resolve(
                    map.ExternalIp,
                    pc.GetRtpChannel()?.Candidates,
                    PublicEndpoint?.Address,
                    upnpMustUseRouterIp);
                // The retry is skipped when the VPN guard is set, so with the guard a missing
                // address ends the task at once instead of waiting on gathering.
                if (extIp == null && !upnpMustUseRouterIp)
                {
                    // Sem IP publico ainda: espera um srflx ou o fim do gathering e tenta de novo.
                    await WaitForGatheringCompleteAsync(pc, DisconnectedGraceMs, ct, trace).ConfigureAwait(false);
                    // Leaves if the session was cancelled or the peer connection was replaced
                    // during the wait, so no candidate is posted for a connection that is no
                    // longer current.
                    if (ct.IsCancellationRequested || !ReferenceEquals(_pc, pc)) return;
                    (extIp, publicIpSource) = NortaRel.Network.Nat.NatMappedPublicAddressResolver.Resolve(
                        map.ExternalIp,
                        pc.GetRtpChannel()?.Candidates,
                        PublicEndpoint?.Address,
                        upnpMustUseRouterIp);
                }

                if (extIp == null)
                {
                    Log($"NatMap {transport}: mapping OK ({map.Method} porta {map.ExternalPort}) mas sem IP publico compativel - skip candidate vpn_guard={(upnpMustUseRouterIp ? 1 : 0)}");
                    trace.Event("nat_mapping_end", $"transport={transport} success=1 candidate_injected=0 method={map.Method} result=no_public_ip");
                    return;
                }
                // A router that reports external port 0 makes the candidate advertise the local
                // port; for example, local 50000 with external 0 publishes port 50000.
                int extPort = map.ExternalPort > 0 ? map.ExternalPort : localPort;

                // Tipo preferido: 95 para TCP, 105 para UDP, com bonus local 65535
                // para priorizar o mapping explicito antes do srflx cru.
                uint priority = (uint)(((tcp ? 95 : 105) << 24) | (65535 << 8) | 255);

                // The foundation embeds the local port so the UDP and TCP candidates stay
                // distinct, TCP is marked passive, and the related address is zeroed instead of
                // exposing the local one.
                var candidate = RTCIceCandidate.Parse(tcp
                    ? $"candidate:natmaptcp{localPort} 1 tcp {priority} {extIp} {extPort} typ srflx tcptype passive raddr 0.0.0.0 rport 0 generation 0"
                    : $"candidate:natmap{localPort} 1 udp {priority} {extIp} {extPort} typ srflx raddr 0.0.0.0 rport 0 generation 0");

                // Posted on the upload path the caller passes in; the offerer passes its
                // _to_answerer path, so the remote peer receives it through trickle.
                await HttpSignaling.PostIceCandidateAsync(remoteUploadPath, candidate).ConfigureAwait(false);
                Log($"NatMap {transport}: candidate mapeado injetado via trickle: {map.Method} {extIp}:{extPort} -> local {localPort} ip_source={publicIpSource}");
                // well_known_port is 1 only when the external port is 443, and router_ip logs the
                // router-reported address even when a different address was advertised.
                trace.Event("nat_mapping_end", $"transport={transport} success=1 candidate_injected=1 method={map.Method} ip_source={publicIpSource} " +
                    $"ext_port={extPort} well_known_port={(extPort == 443 ? 1 : 0)} " +
                    $"external_family={(extIp.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? "ipv6" : "ipv4")} " +
                    $"local_port={localPort} external_ip={extIp} router_ip={map.ExternalIp}");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation of this session's token counts as cancelled; any other
                // OperationCanceledException falls to the generic handler below.
                trace.Event("nat_mapping_end", $"transport={transport} success=0 result=cancelled");
            }
            catch (Exception ex)
            {
                trace.Event("nat_mapping_end", $"transport={transport} success=0 result=exception type={ex.GetType().Name}");
                Log($"NatMappedCandidate {transport} ERR: {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    /// Encerra os mappings NAT da sessão.
    private void ReleaseNatMapping()
    {
        // Fields are cleared before release starts, so a caller reading them afterwards sees no
        // mapping. The punch mapping and its port are swapped out atomically, so each of those
        // values is handed to release once.
        var udp = _natMapping;
        _natMapping = null;
        var tcp = _tcpNatMapping;
        _tcpNatMapping = null;
        var punchTcp = Interlocked.Exchange(ref _tcpPunchNatMapping, null);
        var punchLocalPort = Interlocked.Exchange(ref _tcpPunchNatMappedLocalPort, 0);
        // The UDP and TCP local ports are read from fields this method does not reset, unlike the
        // punch port, which was swapped to 0 above.
        _activeConnectionTrace?.Event("nat_mapping_release", $"transport=udp local_port={_natMappedLocalPort} ext_port={udp?.ExternalPort ?? 0} method={udp?.Method}");
        _activeConnectionTrace?.Event("nat_mapping_release", $"transport=tcp local_port={_tcpNatMappedLocalPort} ext_port={tcp?.ExternalPort ?? 0} method={tcp?.Method}");
        _activeConnectionTrace?.Event("nat_mapping_release", $"transport=tcp local_port={punchLocalPort} ext_port={punchTcp?.ExternalPort ?? 0} method={punchTcp?.Method}");
        // Each call spawns its own background task, so the three releases run independently and
        // this method returns without waiting for them.
        ReleaseNatMapping(udp, _natMappedLocalPort, tcp: false);
        ReleaseNatMapping(tcp, _tcpNatMappedLocalPort, tcp: true);
        ReleaseNatMapping(punchTcp, punchLocalPort, tcp: true);
    }

    private static void ReleaseNatMapping(NortaRel.Network.Nat.NatPortMapping.Result? map, int localPort, bool tcp)
    {
        // Null or unsuccessful mappings never reached the router, so there is nothing to delete.
        if (map is null || !map.AnySuccess)
            return;

        string transport = tcp ? "TCP" : "UDP";
        _ = Task.Run(async () =>
        {
            try
            {
                // The method string is matched exactly; any other value skips the switch and still
                // reaches the log line below.
                switch (map.Method)
                {
                    case "UPnP":
                        await NortaRel.Network.Nat.UPnPService
                            .TryDeletePortAsync(map.ExternalPort, transport)
                            .ConfigureAwait(false);
                        break;
                    case "PCP":
                        if (tcp)
                        {
                            // CancellationToken.None lets the release run to completion even after
                            // the session's own token has been cancelled.
                            await NortaRel.Network.Nat.PcpService
                                .TryMapTcpAsync(localPort, map.ExternalPort, 0, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await NortaRel.Network.Nat.PcpService
                                .TryMapUdpAsync(localPort, map.ExternalPort, 0, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        break;
                    case "NAT-PMP":
                        if (tcp)
                        {
                            await NortaRel.Network.Nat.NatPmpService
                                .TryMapTcpAsync(localPort, map.ExternalPort, 0, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await NortaRel.Network.Nat.NatPmpService
                                .TryMapUdpAsync(localPort, map.ExternalPort, 0, CancellationToken.None)
                                .ConfigureAwait(false);
                        }
                        break;
                }
                Log($"NatMap: mapping {map.Method} {map.ExternalPort}/{transport} liberado");
            }
            catch (Exception ex)
            {
                Log($"NatMap release {transport} ERR: {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    private static string DescribeCandidate(string candidate)
    {
        if (string.IsNullOrEmpty(candidate))
            return "(vazio)";

        var parts = candidate.Split(' ');
        if (parts.Length >= 8 && string.Equals(parts[6], "typ", StringComparison.Ordinal))
            return $"{parts[7]} {parts[4]}:{parts[5]}";

        return candidate.Length > 60 ? candidate[..60] : candidate;
    }

    /// <summary>
    /// Returns true only when the control data channel opens. Every early return records its reason
    /// in attemptResult, which the finally block reports to the trace.
    /// </summary>
    private async Task<bool> ConnectOffererInternalAsync(
        string myId,
        Func<string, CancellationToken, Task<bool>>? onOfferPosted,
        int answerTimeoutSeconds = 30,
        int dataChannelOpenTimeoutMs = 30000,
        string attemptReason = "initial",
        CancellationToken ct = default)
    {
        // Clears state from any earlier attempt, including an answer that an invite may have left
        // behind, before the new session epoch is taken.
        ResetAttemptState();
        Volatile.Write(ref _answerFromInvite, null);

        // Novo epoch ANTES de criar outro PC/DC: invalida callbacks de sessões antigas.
        var sessionEpoch = Interlocked.Increment(ref _sessionEpoch);

        ResetConnectionTiming();
        // One trace per attempt; it is completed exactly once in the finally block, whichever path
        // returns.
        var trace = new ConnectionAttemptTrace("offerer", attemptReason, sessionEpoch, myId, RemoteProfileKey);
        bool attemptSucceeded = false;
        string attemptResult = "failed";

        try
        {
            Log("ConnectOfferer: myId=" + myId);
            trace.Event("path_selection", _lastPathSelectionSummary);
            trace.Event("peer_connection_create_start", $"bind=multi_interface tcp_bind={System.Threading.Volatile.Read(ref _tcpPunchIpv4Route).BindMode} preferred_count={System.Threading.Volatile.Read(ref _preferredLocalIPv4).Length}");
            _pc = await CreatePeerConnectionAsync(trace);
            trace.Event("peer_connection_created", $"elapsed_ms={trace.ElapsedMilliseconds}");

            // The control channel is ordered and reliable, and its onopen handler is the one that
            // completes openTcs further down.
            _channel = await _pc.createDataChannel(ControlDataChannelLabel, new RTCDataChannelInit { ordered = true });
            WireDataChannel(_channel, checkedFromTask: true);

            if (EnableDedicatedInputMoveChannel)
            {
                // Unordered with zero retransmits: a lost move message is dropped rather than
                // resent, so stale positions never hold up newer ones.
                _inputMoveChannel = await _pc.createDataChannel(InputMoveDataChannelLabel, new RTCDataChannelInit
                {
                    ordered = false,
                    maxRetransmits = 0,
                });
                WireDataChannel(_inputMoveChannel, checkedFromTask: false);

                _inputHighChannel = await _pc.createDataChannel(InputHighDataChannelLabel, new RTCDataChannelInit { ordered = true });
                WireDataChannel(_inputHighChannel, checkedFromTask: false);
                Log("input-move DC criado (unordered, maxRetransmits=0); input-high DC criado (reliable/ordered)");
            }
            else
            {
                _inputMoveChannel = null;
                _inputHighChannel = null;
                Log("input dedicado DC desabilitado por compatibilidade com host antigo/desconhecido");
            }

            if (EnableDedicatedFileChannel)
            {
                _fileChannel = await _pc.createDataChannel(FileDataChannelLabel, new RTCDataChannelInit { ordered = true });
                WireDataChannel(_fileChannel, checkedFromTask: false);
                Log("file DC criado (reliable/ordered)");
            }
            else
            {
                _fileChannel = null;
                Log("file DC dedicado desabilitado por compatibilidade");
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // thread that raises onopen.
            var openTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _channel.onopen += () => { Log("DC OPEN"); openTcs.TrySetResult(true); };

            // Local candidates are uploaded under the id with _to_answerer, and remote ones are
            // read from _to_offerer below.
            var candidateUploadPath = System.Uri.EscapeDataString(myId) + "_to_answerer";
            _pc.onicecandidate += c => UploadLocalCandidate(c, candidateUploadPath);

            trace.Event("offer_create_start", null);
            var offer = _pc!.createOffer(null);
            await _pc!.setLocalDescription(offer);
            trace.Event("offer_local_description_set", $"sdp_bytes={offer.sdp?.Length ?? 0}");
            // Waits for gathering up to the configured budget, so the SDP read next already lists
            // the gathered candidates.
            await WaitForGatheringCompleteAsync(_pc, System.Threading.Volatile.Read(ref _initialGatheringBudgetMs), ct, trace);

            // Prefers the current local description, which includes candidates gathered since
            // createOffer; it falls back to the raw offer and then to an empty string.
            string localSdp = _pc.localDescription?.sdp?.ToString() ?? offer.sdp ?? string.Empty;
            localSdp = NortaRel.Network.Signaling.SdpCandidateFilter.Apply(
                localSdp, Log, System.Threading.Volatile.Read(ref _preferredLocalIPv4), GetLearnedPreferredAddressFamily());

            if (ct.IsCancellationRequested)
            {
                Log("ConnectOfferer cancelado (takeover) antes do post da offer");
                attemptResult = "cancelled_before_offer_post";
                trace.Event("connection_cancelled", "stage=before_offer_post");
                return false;
            }

            trace.Event("offer_post_start", $"sdp_bytes={localSdp.Length}");
            var offerPost = await HttpSignaling.PostOfferResultAsync(myId, localSdp, ct);
            // Status and license denial are stored even on success, so the invite-failure branch
            // below can read them.
            LastSignalingHttpStatus = offerPost.HttpStatus;
            SignalingLicenseDenied = offerPost.LicenseDenied;
            if (!offerPost.Success)
            {
                attemptResult = offerPost.LicenseDenied ? "license_required" : "offer_post_failed";
                trace.Event("offer_post_end", $"success=0 http_status={offerPost.HttpStatus} reason={offerPost.Failure}");
                return false;
            }
            trace.Event("offer_post_end", $"success=1 elapsed_ms={trace.ElapsedMilliseconds}");

            // A null callback counts as success; only an explicit false from the callback aborts
            // before the answer wait.
            bool inviteFailed = onOfferPosted != null && !await onOfferPosted(myId, ct).ConfigureAwait(false);
            if (inviteFailed)
            {
                Log("Invite falhou/foi recusado - abortando negociacao sem esperar SDP answer");
                attemptResult = SignalingLicenseDenied ? "license_required" : "invite_failed";
                // Example: status 403 gives "http_403". With no status recorded, the reason is
                // "cancelled" if the token was cancelled and "no_response" otherwise.
                var inviteFailure = LastSignalingHttpStatus > 0
                    ? $"http_{LastSignalingHttpStatus}"
                    : ct.IsCancellationRequested ? "cancelled" : "no_response";
                trace.Event("invite_end", "success=0 reason=" + inviteFailure);
                await StopTrickleAsync();
                return false;
            }
            trace.Event("invite_end", $"success=1 elapsed_ms={trace.ElapsedMilliseconds}");

            // The trickle listener, the NAT tasks and the punch race all share one token from the
            // recycled source, so StopTrickleAsync on a failure path ends all of them together.
            await RecycleTrickleCtsAsync();
            var trickleToken = _trickleCts!.Token;
            // A fresh queue holds remote candidates that arrive before setRemoteDescription;
            // FlushPendingIce applies them once the answer is set.
            _pendingIce = new PendingIceCandidateQueue();
            StartIceTrickleListener(System.Uri.EscapeDataString(myId) + "_to_offerer", _pendingIce, trace, trickleToken);
            InjectRememberedRemoteCandidate(trace, _pendingIce);
            StartNatMappedCandidateTasks(
                System.Uri.EscapeDataString(myId) + "_to_answerer",
                trace,
                trickleToken);
            StartTcpPunchRace(
                myId,
                "caller",
                System.Uri.EscapeDataString(myId) + "_to_answerer",
                trace,
                trickleToken);

            trace.Event("answer_wait_start", $"timeout_s={answerTimeoutSeconds}");
            string? answerSdp;
            // Either a trickle stop or the caller's cancellation ends the poll. An answer the
            // invite step already received is taken instead: each offer's answer is waited once.
            using (var answerCts = CancellationTokenSource.CreateLinkedTokenSource(trickleToken, ct))
            {
                answerSdp = Interlocked.Exchange(ref _answerFromInvite, null)
                    ?? await HttpSignaling.PollAnswerAsync(myId, answerTimeoutSeconds, answerCts.Token);
            }
            if (ct.IsCancellationRequested)
            {
                Log("ConnectOfferer cancelado (takeover) durante espera da answer");
                attemptResult = "cancelled_answer_wait";
                trace.Event("answer_wait_end", "success=0 result=cancelled");
                await StopTrickleAsync();
                return false;
            }

            // Um unico long poll extra sobre a mesma offer, sem reabrir a PeerConnection.
            if (answerSdp == null && !ct.IsCancellationRequested)
            {
                // The grace poll runs only when the first wait returned nothing, so the worst case
                // is the timeout plus 8 seconds, for example 30 + 8 = 38 seconds.
                const int postTimeoutGraceSeconds = 8;
                Log($"Answer timeout after {answerTimeoutSeconds}s — waiting {postTimeoutGraceSeconds}s more on the same offer");
                trace.Event("answer_wait_grace_start", $"grace_s={postTimeoutGraceSeconds}");
                using (var graceCts = CancellationTokenSource.CreateLinkedTokenSource(trickleToken, ct))
                {
                    answerSdp = await HttpSignaling.PollAnswerAsync(myId, postTimeoutGraceSeconds, graceCts.Token);
                }
            }

            // The timeout trace reports only the first timeout value, not the added grace period.
            if (answerSdp == null)
            {
                Log("Timeout waiting for sdp-answer");
                attemptResult = "answer_timeout";
                trace.Event("answer_wait_end", $"success=0 result=timeout timeout_s={answerTimeoutSeconds}");
                await StopTrickleAsync();
                return false;
            }

            Log($"SDP answer received ({answerSdp.Length}B)");
            trace.Event("answer_wait_end", $"success=1 sdp_bytes={answerSdp.Length} elapsed_ms={trace.ElapsedMilliseconds}");
            // The answer passes through EnforceP2pOnly before it is applied and before its
            // candidates are recorded in the trace.
            answerSdp = NortaRel.Network.Signaling.SdpCandidateFilter.EnforceP2pOnly(answerSdp, Log);

            var res = _pc.setRemoteDescription(
                new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = answerSdp });
            // Any result other than OK stops trickle and fails the attempt without waiting for the
            // channel.
            if (res != SetDescriptionResultEnum.OK)
            {
                Log($"setRemoteDescription FAILED: {res}");
                attemptResult = "remote_description_failed";
                trace.Event("remote_description_set", $"success=0 result={res}");
                await StopTrickleAsync();
                return false;
            }
            trace.RecordRemoteSdpCandidates(answerSdp);
            trace.Event("remote_description_set", "success=1 type=answer");

            // Aplica os candidatos remotos que chegaram antes do setRemoteDescription.
            FlushPendingIce(_pendingIce, trace);

            // O DC pode já estar aberto neste ponto.
            if (_channel.readyState == RTCDataChannelState.open)
                openTcs.TrySetResult(true);

            bool opened = await WaitForChannelOpenAsync(dataChannelOpenTimeoutMs, ct, trace, openTcs);
            Log($"ConnectOfferer: {opened}");
            attemptSucceeded = opened;
            attemptResult = opened ? "connected" : "datachannel_not_open";
            // On success trickle is left running, so candidates keep flowing for the live session.
            if (!opened) await StopTrickleAsync();
            return opened;
        }
        catch (Exception ex)
        {
            // An exception is reported by its type name, for example "exception_TimeoutException",
            // and trickle is stopped as on the other failure paths.
            attemptResult = "exception_" + ex.GetType().Name;
            trace.Event("connection_exception", "type=" + ex.GetType().Name);
            Log("ConnectOfferer EX: " + ex.Message);
            await StopTrickleAsync();
            return false;
        }
        finally
        {
            // Runs on every exit, including the early returns, so each attempt leaves a final
            // snapshot and exactly one completed trace.
            RecordConnectionSnapshot(trace, "final");
            trace.Complete(attemptSucceeded, attemptResult);
        }
    }

    /// <summary>
    /// Overload that passes no peer info and cannot be cancelled.
    /// </summary>
    public Task<bool> AcceptConnectionAsync(string sdpOffer, string callerId) =>
        AcceptConnectionAsync(sdpOffer, callerId, (PeerInfo?)null, CancellationToken.None);
}
