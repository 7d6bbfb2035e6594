using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Network.Nat;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// Connection lifecycle: start-up discovery, the offerer and answerer connects, reconnect,
/// trickle ICE, NAT mapping and punch tasks, in-place ICE recovery and teardown.
/// </summary>
internal sealed partial class PeerService
{
    private string? _lastConnectId;
    private Func<string, CancellationToken, Task<bool>>? _lastOnOfferPosted;
    private Func<CancellationToken, Task<PeerInfo?>>? _lastLookup;
    private int _incomingTransportReady;
    private string? _answerFromInvite;

    /// <summary>Set once the incoming warm-up finished; announced to the directory.</summary>
    public bool IncomingTransportReady => Volatile.Read(ref _incomingTransportReady) != 0;

    // ── Start-up ───────────────────────────────────────────────────────────

    /// <summary>
    /// Finds this machine's local address and its public endpoint (STUN binding on the app's STUN
    /// server). Null when no public endpoint could be learned.
    /// </summary>
    public async Task<PeerInfo?> InitAsync()
    {
        try
        {
            var server = (await Dns.GetHostAddressesAsync(AppConfig.StunServer).ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (server is null)
            {
                Log("InitAsync: STUN server has no IPv4 address");
                return null;
            }
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
            var stunEp = new IPEndPoint(server, AppConfig.StunPort);
            var mapped = (await StunBinding.RequestAsync(udp, stunEp, false, false, 3000, CancellationToken.None).ConfigureAwait(false))?.Mapped;
            udp.Client.Connect(stunEp);
            var local = (IPEndPoint)udp.Client.LocalEndPoint!;
            if (mapped is null)
            {
                Log("InitAsync: no STUN answer");
                return null;
            }
            PublicEndpoint = mapped;
            var info = new PeerInfo(mapped.Address.ToString(), mapped.Port, local.Address.ToString(), local.Port)
            {
                PublicEndpointV4 = mapped.ToString(),
            };
            Log($"InitAsync: public={mapped} local={local}");
            return info;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
        {
            Log("InitAsync ERR: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Warms what an incoming connect needs (the network path ranking and the router's UPnP
    /// discovery). True when a network is available; <paramref name="force"/> repeats the warm-up
    /// after a network change.
    /// </summary>
    public async Task<bool> PrepareForIncomingAsync(bool force = false, CancellationToken ct = default)
    {
        if (!force && IncomingTransportReady) return true;
        try
        {
            await Task.WhenAll(
                NetworkPathSelector.WarmupAsync(ct),
                NortaRel.Network.Nat.UPnPService.WarmupDiscoveryAsync()).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        bool ready = System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();
        Volatile.Write(ref _incomingTransportReady, ready ? 1 : 0);
        return ready;
    }

    // ── Offerer (viewer) ───────────────────────────────────────────────────

    /// <summary>
    /// Connects to <paramref name="remote"/> as the offerer: posts the offer under
    /// <paramref name="connectionId"/>, runs the invite, waits for the answer and the control
    /// channel. The arguments are kept for <see cref="ReconnectAsync"/>.
    /// </summary>
    public Task<bool> ConnectAsync(
        PeerInfo remote,
        string connectionId,
        Func<string, CancellationToken, Task<bool>>? onOfferPosted,
        int answerTimeoutSeconds,
        int dataChannelOpenTimeoutMs,
        Func<CancellationToken, Task<PeerInfo?>>? lookupRemote,
        CancellationToken ct)
    {
        _lastConnectId = connectionId;
        _lastOnOfferPosted = onOfferPosted;
        _lastLookup = lookupRemote;
        _isOffererRole = true;
        _lastRemote = remote;
        UpdatePreferredLocalIPv4(remote);
        CloseConnection("new_attempt");
        return ConnectOffererInternalAsync(connectionId, onOfferPosted, answerTimeoutSeconds, dataChannelOpenTimeoutMs, "initial", ct);
    }

    /// <summary>
    /// A new offerer attempt with the last connect's identity and invite, after refreshing the
    /// remote's directory entry.
    /// </summary>
    public async Task<bool> ReconnectAsync(int answerTimeoutSeconds, int dataChannelOpenTimeoutMs, CancellationToken ct)
    {
        var connectionId = _lastConnectId;
        if (string.IsNullOrEmpty(connectionId)) return false;
        if (_lastLookup is { } lookup)
        {
            try
            {
                var refreshed = await lookup(ct).ConfigureAwait(false);
                if (refreshed is not null) _lastRemote = refreshed;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
        }
        _isOffererRole = true;
        UpdatePreferredLocalIPv4(_lastRemote);
        CloseConnection("reconnect");
        return await ConnectOffererInternalAsync(connectionId, _lastOnOfferPosted, answerTimeoutSeconds,
            dataChannelOpenTimeoutMs, "reconnect", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The answer to this side's offer that the invite step already received (the viewer's
    /// session waits for it while its invite goes out): the offerer's answer wait takes it
    /// instead of polling the server for it a second time.
    /// </summary>
    public void SetAnswerFromInvite(string sdp) => Volatile.Write(ref _answerFromInvite, sdp);

    /// <summary>
    /// Clears the flags and timestamps a previous attempt left, so they can't leak into a new
    /// attempt's disconnect or liveness checks. Both the offerer and the answerer call it before
    /// building the connection.
    /// </summary>
    private void ResetAttemptState()
    {
        SignalingLicenseDenied = false;
        LastSignalingHttpStatus = 0;
        Interlocked.Exchange(ref _disconnectFired, 0);
        _hasBeenConnected = false;
        Interlocked.Exchange(ref _lastInboundRtpTicks, 0);
        Interlocked.Exchange(ref _lastInboundDataTicks, 0);
        Interlocked.Exchange(ref _lastPongTicks, 0);
        Interlocked.Exchange(ref _lastProbeSentTicks, 0);
        _fileDcEverOpened = false;
        _iceConnectedAtTicks = 0;
    }

    // ── Answerer (host) ────────────────────────────────────────────────────

    /// <summary>
    /// Answers <paramref name="sdpOffer"/> from <paramref name="callerId"/>: applies the offer,
    /// posts the answer, trickles candidates and waits for the control channel the offerer opens.
    /// </summary>
    public async Task<bool> AcceptConnectionAsync(string sdpOffer, string callerId, PeerInfo? remote, CancellationToken ct)
    {
        CloseConnection("new_attempt");
        ResetAttemptState();
        _isOffererRole = false;
        _lastRemote = remote;
        UpdatePreferredLocalIPv4(remote);

        var sessionEpoch = Interlocked.Increment(ref _sessionEpoch);
        ResetConnectionTiming();
        var trace = new ConnectionAttemptTrace("answerer", "incoming", sessionEpoch, callerId, RemoteProfileKey);
        bool attemptSucceeded = false;
        string attemptResult = "failed";
        try
        {
            trace.Event("path_selection", _lastPathSelectionSummary);
            var pc = await CreatePeerConnectionAsync(trace).ConfigureAwait(false);
            _pc = pc;
            var openTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The offerer creates the channels (OnRemoteDataChannel files them by label); the
            // control channel's open ends the wait below.
            pc.ondatachannel += dc =>
            {
                if (!IsControlChannel(dc)) return;
                dc.onopen += () => openTcs.TrySetResult(true);
                if (dc.readyState == RTCDataChannelState.open) openTcs.TrySetResult(true);
            };

            var uploadPath = Uri.EscapeDataString(callerId) + "_to_offerer";
            pc.onicecandidate += c => UploadLocalCandidate(c, uploadPath);

            var offer = SdpCandidateFilter.EnforceP2pOnly(sdpOffer, Log);
            var res = pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = offer });
            if (res != SetDescriptionResultEnum.OK)
            {
                attemptResult = "remote_description_failed";
                trace.Event("remote_description_set", $"success=0 result={res}");
                return false;
            }
            trace.RecordRemoteSdpCandidates(offer);
            trace.Event("remote_description_set", "success=1 type=offer");

            await RecycleTrickleCtsAsync().ConfigureAwait(false);
            var trickleToken = _trickleCts!.Token;
            _pendingIce = new PendingIceCandidateQueue();
            StartIceTrickleListener(Uri.EscapeDataString(callerId) + "_to_answerer", _pendingIce, trace, trickleToken);
            FlushPendingIce(_pendingIce, trace);
            InjectRememberedRemoteCandidate(trace, _pendingIce);

            var answer = pc.createAnswer(null);
            await pc.setLocalDescription(answer).ConfigureAwait(false);
            await WaitForGatheringCompleteAsync(pc, Volatile.Read(ref _initialGatheringBudgetMs), ct, trace).ConfigureAwait(false);
            string localSdp = pc.localDescription?.sdp?.ToString() ?? answer.sdp ?? string.Empty;
            localSdp = SdpCandidateFilter.Apply(localSdp, Log, Volatile.Read(ref _preferredLocalIPv4), GetLearnedPreferredAddressFamily());
            if (ct.IsCancellationRequested)
            {
                attemptResult = "cancelled_before_answer_post";
                await StopTrickleAsync().ConfigureAwait(false);
                return false;
            }

            trace.Event("answer_post_start", $"sdp_bytes={localSdp.Length}");
            var posted = (await HttpSignaling.PostAnswerResultAsync(callerId, localSdp, ct).ConfigureAwait(false)).Success;
            trace.Event("answer_post_end", $"success={(posted ? 1 : 0)}");
            if (!posted)
            {
                attemptResult = "answer_post_failed";
                await StopTrickleAsync().ConfigureAwait(false);
                return false;
            }
            StartNatMappedCandidateTasks(uploadPath, trace, trickleToken);
            StartTcpPunchRace(callerId, "callee", uploadPath, trace, trickleToken);

            bool opened = await WaitForChannelOpenAsync(30000, ct, trace, openTcs).ConfigureAwait(false);
            attemptSucceeded = opened;
            attemptResult = opened ? "connected" : "datachannel_not_open";
            if (!opened) await StopTrickleAsync().ConfigureAwait(false);
            return opened;
        }
        catch (Exception ex)
        {
            attemptResult = "exception_" + ex.GetType().Name;
            trace.Event("connection_exception", "type=" + ex.GetType().Name);
            Log("AcceptConnection EX: " + ex.Message);
            await StopTrickleAsync().ConfigureAwait(false);
            return false;
        }
        finally
        {
            RecordConnectionSnapshot(trace, "final");
            trace.Complete(attemptSucceeded, attemptResult);
        }
    }

    // ── Peer connection ────────────────────────────────────────────────────

    /// <summary>
    /// Clears the session state and builds a PC with the video and audio tracks, the pacer and
    /// every handler wired to this attempt's trace.
    /// </summary>
    private async Task<RTCPeerConnection> CreatePeerConnectionAsync(ConnectionAttemptTrace trace)
    {
        await ResetSessionStateAsync().ConfigureAwait(false);
        var config = new RTCConfiguration
        {
            iceServers = new List<RTCIceServer>
            {
                new RTCIceServer { urls = $"stun:{AppConfig.StunServer}:{AppConfig.StunPort}" }
            },
        };
        var pc = new RTCPeerConnection(config);
        _activeConnectionTrace = trace;
        var terminalTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _iceTerminalTcs = terminalTcs;
        AddVideoTrack(pc);
        AddAudioTrack(pc);
        CreateAndStartPacer(pc);
        WireVideoFrameReceived(pc);
        WireRtpPacketReceived(pc);
        WireRtcpReportHandler(pc);
        WireIceStateHandlers(pc, terminalTcs, trace);
        WireConnectionStateHandler(pc, terminalTcs, trace);
        pc.ondatachannel += OnRemoteDataChannel;
        // Disconnect callbacks are live again for the new connection, and its watchdog has its
        // own restart budget.
        Interlocked.Exchange(ref _suppressDisconnectCallbacks, 0);
        Volatile.Write(ref _dataChannelRestartAttempts, 0);
        return pc;
    }

    private static bool IsControlChannel(RTCDataChannel dc) =>
        dc.label is not (InputMoveDataChannelLabel or InputHighDataChannelLabel or FileDataChannelLabel);

    /// <summary>
    /// A channel the peer opened: the answerer gets all four this way, and either side gets a
    /// control channel the peer's watchdog reopened.
    /// </summary>
    private void OnRemoteDataChannel(RTCDataChannel dc)
    {
        switch (dc.label)
        {
            case InputMoveDataChannelLabel: _inputMoveChannel = dc; break;
            case InputHighDataChannelLabel: _inputHighChannel = dc; break;
            case FileDataChannelLabel: _fileChannel = dc; break;
            default: _channel = dc; break;
        }
        WireDataChannel(dc, checkedFromTask: IsControlChannel(dc) && !_isOffererRole);
    }

    /// <summary>
    /// Closes the current connection and its timers silently (no PeerDisconnected). The session
    /// epoch moves on, so callbacks of the closed PC are ignored.
    /// </summary>
    private void CloseConnection(string reason)
    {
        var pc = Interlocked.Exchange(ref _pc, null);
        Interlocked.Exchange(ref _suppressDisconnectCallbacks, 1);
        _keepalive?.Dispose(); _keepalive = null;
        _statsTimer?.Dispose(); _statsTimer = null;
        _inputWatchdog?.Dispose(); _inputWatchdog = null;
        CancelUdpPunch();
        try { _trickleCts?.Cancel(); } catch (ObjectDisposedException) { }
        ReleaseNatMapping();
        if (pc is null) return;
        Interlocked.Increment(ref _sessionEpoch);
        _activeConnectionTrace?.Event("connection_closed", "reason=" + reason);
        foreach (var dc in new[] { _channel, _inputMoveChannel, _inputHighChannel, _fileChannel })
        {
            try { dc?.close(); } catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
        }
        _channel = _inputMoveChannel = _inputHighChannel = _fileChannel = null;
        Volatile.Write(ref _channelOpened, 0);
        try { pc.close(); } catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException) { }
        _pacer?.Dispose();
        _pacer = null;
    }

    // ── Trickle ICE ────────────────────────────────────────────────────────

    private async Task RecycleTrickleCtsAsync()
    {
        await StopTrickleAsync().ConfigureAwait(false);
        _trickleCts = new CancellationTokenSource();
    }

    /// <summary>Stops the trickle listener, the NAT tasks and the punch race of this attempt.</summary>
    private async Task StopTrickleAsync()
    {
        var cts = Interlocked.Exchange(ref _trickleCts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        var punch = Volatile.Read(ref _tcpPunchTask);
        if (punch is not null)
        {
            // The punch ends on the token; waiting bounds how long its socket outlives the attempt.
            try { await punch.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch (Exception ex) when (ex is TimeoutException or OperationCanceledException) { }
        }
        cts.Dispose();
    }

    /// <summary>
    /// Polls the remote's trickled candidates from <paramref name="downloadPath"/> and applies
    /// each one, or queues it until the remote description is set.
    /// </summary>
    private void StartIceTrickleListener(string downloadPath, PendingIceCandidateQueue queue, ConnectionAttemptTrace trace, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var line in HttpSignaling.PollIceCandidatesAsync(downloadPath, ct).ConfigureAwait(false))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (SdpCandidateFilter.IsRelayCandidate(line))
                    {
                        trace.RecordRemoteCandidate(line, "rejected_relay");
                        continue;
                    }
                    var init = new RTCIceCandidateInit { candidate = line, sdpMid = "0", sdpMLineIndex = 0 };
                    if (!queue.TryAcceptOrQueue(init))
                    {
                        trace.RecordRemoteCandidate(line, "queued");
                        continue;
                    }
                    var pc = _pc;
                    if (pc is null) return;
                    pc.addIceCandidate(init);
                    trace.RecordRemoteCandidate(line, "applied");
                    Log("ICE remote: " + DescribeCandidate(line));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex)
            {
                trace.Event("ice_trickle_error", "type=" + ex.GetType().Name);
                Log("ICE trickle listener ERR: " + ex.GetType().Name + ": " + ex.Message);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Trickles one local candidate to <paramref name="uploadPath"/> for the peer's listener, with
    /// the symmetric-NAT predictions made from it. Relay candidates are dropped (P2P only).
    /// </summary>
    private void UploadLocalCandidate(RTCIceCandidate? c, string uploadPath)
    {
        if (c?.candidate == null) return;
        if (c.type == RTCIceCandidateType.relay || SdpCandidateFilter.IsRelayCandidate(c.candidate))
        {
            Log("ICE local relay rejected by P2P-only policy");
            return;
        }
        AdjustLocalCandidatePriority(c);
        _ = HttpSignaling.PostIceCandidateAsync(uploadPath, c);
        PostPredictedSymmetricNatCandidates(c, uploadPath);
    }

    /// <summary>Applies the candidates queued before the remote description was set.</summary>
    private void FlushPendingIce(PendingIceCandidateQueue? queue, ConnectionAttemptTrace trace)
    {
        if (queue is null) return;
        var pc = _pc;
        foreach (var init in queue.Release())
        {
            if (pc is null) return;
            try
            {
                pc.addIceCandidate(init);
                trace.RecordRemoteCandidate(init.candidate, "flushed");
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException)
            {
                Log("FlushPendingIce: " + ex.Message);
            }
        }
    }

    // ── NAT mapping and punch ──────────────────────────────────────────────

    /// <summary>
    /// Maps the ICE UDP port and the direct TCP port on the router; each task ends on its own when
    /// its port is absent or no mapping protocol answers.
    /// </summary>
    private void StartNatMappedCandidateTasks(string remoteUploadPath, ConnectionAttemptTrace trace, CancellationToken ct)
    {
        StartNatMappedCandidateTask(remoteUploadPath, trace, tcp: false, ct);
        StartNatMappedCandidateTask(remoteUploadPath, trace, tcp: true, ct);
    }

    /// <summary>
    /// Starts the TCP punch (bounded by the ICE channel's traversal window) and the UDP punch of
    /// this attempt; both end on <paramref name="ct"/>.
    /// </summary>
    private void StartTcpPunchRace(string signalingId, string role, string candidateUploadPath, ConnectionAttemptTrace trace, CancellationToken ct)
    {
        var pc = _pc;
        var channel = pc?.GetRtpChannel();
        if (pc is null || channel is null) return;
        Interlocked.Increment(ref _tcpPunchAttempts);
        var punchCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var runner = new TcpPunchRunner
        {
            channel = channel,
            tcpTraversal = channel.X_BeginTcpTraversalWindow(),
            Service = this,
            trace = trace,
            role = role,
            signalingId = signalingId,
            candidateUploadPath = candidateUploadPath,
            cts = punchCts,
            punchAttempt = NextTcpPunchAttempt,
            punchEpoch = CurrentSessionEpoch,
            pcLocal = pc,
        };
        var task = Task.Run(runner.RunTcpPunchAsync);
        Volatile.Write(ref _tcpPunchTask, task);
        _ = task.ContinueWith(_ => punchCts.Dispose(), TaskScheduler.Default);

        var udpCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Interlocked.Exchange(ref _udpPunchCts, udpCts)?.Cancel();
        var udp = new UdpPunchRunner { signalingId = signalingId, role = role, channel = channel, trace = trace, cts = udpCts };
        _ = Task.Run(udp.RunUdpPunchAsync);
    }

    /// <summary>Stops the UDP punch once the direct path is confirmed.</summary>
    private void CancelUdpPunch()
    {
        var cts = Interlocked.Exchange(ref _udpPunchCts, null);
        if (cts is null) return;
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        cts.Dispose();
    }

    // ── In-place ICE recovery and route migration ──────────────────────────

    /// <summary>
    /// Restarts ICE on the live PC and waits for it to report connected again, up to the restart
    /// timeout. The offerer sends the restart offer on the control channel ("ice_restart_offer")
    /// and applies the answer the peer sends back; the answerer restarts only when that offer
    /// arrives, so here it waits for the offerer. One restart runs at a time; the outcome is
    /// published to IceRestartCompleted.
    /// </summary>
    private async Task<bool> TryRecoverIceInPlaceAsync(
        RTCPeerConnection pc, int epoch, ConnectionAttemptTrace trace,
        bool includeBareSession, string reason, CancellationToken ct = default)
    {
        var routeOutcome = includeBareSession ? GetOrCreateRouteMigrationOutcomeSignal() : null;
        var role = _isOffererRole ? "offerer" : "answerer";
        if (!SafeVideoFeaturePolicy.IceRestartEnabled || epoch != CurrentSessionEpoch || !ReferenceEquals(pc, _pc))
        {
            PublishIceRestartCompleted(false, 0, role, "not_admitted", 0, epoch, routeOutcome);
            return false;
        }
        if (Interlocked.Exchange(ref _iceRestartInProgress, 1) != 0)
            return false;
        var generation = Interlocked.Increment(ref _iceRestartGeneration);
        Interlocked.Increment(ref _iceRestartAttempts);
        var started = Environment.TickCount64;
        var connected = GetOrCreateIceRestartConnectedSignal();
        var answered = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool success = false;
        string outcomeReason = reason;
        try
        {
            trace.Event("ice_restart_start", $"generation={generation} role={role} reason={reason}");
            var lifetime = _iceRestartLifetimeCts?.Token ?? CancellationToken.None;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime);
            timeout.CancelAfter(CurrentIceRestartTimeoutMs);
            if (_isOffererRole)
            {
                Volatile.Write(ref _iceRestartAnswerTcs, answered);
                pc.restartIce();
                var offer = pc.createOffer(new RTCOfferOptions { iceRestart = true });
                await pc.setLocalDescription(offer).ConfigureAwait(false);
                if (!TrySendJson(new { type = "ice_restart_offer", generation, sdp = offer.sdp }))
                {
                    outcomeReason = "restart_offer_send_failed";
                    return Finish(false);
                }
                var answerSdp = await answered.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
                var res = pc.setRemoteDescription(new RTCSessionDescriptionInit
                {
                    type = RTCSdpType.answer,
                    sdp = SdpCandidateFilter.EnforceP2pOnly(answerSdp, Log),
                });
                if (res != SetDescriptionResultEnum.OK)
                {
                    outcomeReason = "restart_answer_rejected";
                    return Finish(false);
                }
                // A PC that never left connected raises no new connected event.
                if (pc.connectionState == RTCPeerConnectionState.connected)
                    connected.TrySetResult(true);
            }
            success = await connected.Task.WaitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { success = false; outcomeReason = "timeout"; }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            Log("ICE restart ERR: " + ex.Message);
            success = false;
            outcomeReason = "error";
        }
        return Finish(success);

        bool Finish(bool ok)
        {
            Interlocked.CompareExchange(ref _iceRestartAnswerTcs, null, answered);
            ClearIceRestartConnectedSignal(connected);
            Volatile.Write(ref _iceRestartInProgress, 0);
            if (ok) Interlocked.Increment(ref _iceRestartSuccesses);
            var elapsed = (int)Math.Min(int.MaxValue, Environment.TickCount64 - started);
            trace.Event("ice_restart_end", $"generation={generation} success={(ok ? 1 : 0)} elapsed_ms={elapsed} reason={outcomeReason}");
            PublishIceRestartCompleted(ok, generation, role, ok ? reason : outcomeReason, elapsed, epoch, routeOutcome);
            return ok;
        }
    }

    private TaskCompletionSource<string>? _iceRestartAnswerTcs;

    /// <summary>
    /// On the answerer, a restart the offerer led ends when the PC is connected again; that
    /// outcome also answers a route migration this side asked for.
    /// </summary>
    private async Task AwaitPeerLedRestartAsync(RTCPeerConnection pc, int generation, int epoch, long started)
    {
        var connected = GetOrCreateIceRestartConnectedSignal();
        if (pc.connectionState == RTCPeerConnectionState.connected)
            connected.TrySetResult(true);
        bool ok;
        try { ok = await connected.Task.WaitAsync(TimeSpan.FromMilliseconds(CurrentIceRestartTimeoutMs)).ConfigureAwait(false); }
        catch (TimeoutException) { ok = false; }
        finally { ClearIceRestartConnectedSignal(connected); }
        var route = Volatile.Read(ref _routeMigrationOutcomeTcs);
        PublishIceRestartCompleted(ok, generation, "answerer", ok ? "peer_restart" : "peer_restart_timeout",
            (int)Math.Min(int.MaxValue, Environment.TickCount64 - started), epoch,
            route is { Task.IsCompleted: false } ? route : null);
    }

    /// <summary>
    /// The peer's side of a restart: the answerer applies the restart offer and sends its answer;
    /// the offerer hands the answer to the waiting restart.
    /// </summary>
    private void HandleIceRestartMessage(System.Text.Json.JsonElement root, bool isOffer)
    {
        if (!root.TryGetProperty("sdp", out var sdpElement) || sdpElement.GetString() is not { Length: > 0 } sdp)
            return;
        if (!isOffer)
        {
            Volatile.Read(ref _iceRestartAnswerTcs)?.TrySetResult(sdp);
            return;
        }
        var pc = _pc;
        if (pc is null || _isOffererRole) return;
        int generation = root.TryGetProperty("generation", out var g) && g.TryGetInt32(out var v) ? v : 0;
        int epoch = CurrentSessionEpoch;
        long started = Environment.TickCount64;
        try
        {
            var res = pc.setRemoteDescription(new RTCSessionDescriptionInit
            {
                type = RTCSdpType.offer,
                sdp = SdpCandidateFilter.EnforceP2pOnly(sdp, Log),
            });
            if (res != SetDescriptionResultEnum.OK)
            {
                Log($"ICE restart offer rejected: {res}");
                return;
            }
            var answer = pc.createAnswer(null);
            _ = pc.setLocalDescription(answer).ContinueWith(_ =>
            {
                var sent = TrySendJson(new { type = "ice_restart_answer", generation, sdp = answer.sdp });
                _activeConnectionTrace?.Event("ice_restart_answered", $"generation={generation} sent={(sent ? 1 : 0)}");
                _ = AwaitPeerLedRestartAsync(pc, generation, epoch, started);
            }, TaskScheduler.Default);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ObjectDisposedException)
        {
            Log("ICE restart offer ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// The peer asked (route_migration_request) for this side to revalidate its path: the
    /// offerer restarts ICE in place; an answerer only reports that it cannot lead the restart.
    /// </summary>
    public async Task<bool> HandleNetworkRouteMigrationRequestAsync(string? reason, CancellationToken ct = default)
    {
        var pc = _pc;
        var trace = _activeConnectionTrace;
        var epoch = CurrentSessionEpoch;
        if (pc is null || trace is null || !_hasBeenConnected)
            return false;
        var safeReason = string.IsNullOrWhiteSpace(reason) ? "network_change" : reason.Replace(' ', '_');
        trace.Event("route_migration_request_received", $"role={(_isOffererRole ? "offerer" : "answerer")} reason={safeReason}");
        if (!_isOffererRole)
            return false;
        UpdatePreferredLocalIPv4(_lastRemote);
        return await TryRecoverIceInPlaceAsync(pc, epoch, trace, true, safeReason, ct).ConfigureAwait(false);
    }
}
