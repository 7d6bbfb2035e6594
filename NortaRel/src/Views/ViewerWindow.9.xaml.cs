/*
 * Recovers the viewer when video stalls, the local network changes, or the peer connection drops.
 * The stall watchdog waits for rendered frames after safe mode and escalates in steps: a keyframe
 * request, then producer recovery, then a forced disconnect. Bursts of network-change events merge
 * into one transition record guarded by _networkTransitionLock. Each burst starts a probation that
 * coordinates route migration, then looks for proof of life from video packets or a ping
 * acknowledgement, and falls back to OnPeerDisconnected if none arrives. OnPeerDisconnected does
 * its work once per disconnect through _disconnectHandled, resets decoder and recovery state, and
 * starts a debounced reconnect. TryReconnectAsync clears that flag and resets per-stream counters
 * only after the peer reports an established link.
 */
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using NortaRel.Core;
using NortaRel.Media;
using NortaRel.Network;
using NortaRel.Services;
using SIPSorceryMedia.Abstractions;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    #region Decode reliability (IDR gate + PLI backoff)

    private async Task VideoProducerRecoveryWatchdogAsync(ulong safeModeEpoch, long renderedBaseline)
    {
        // The 8 s wait gives the stream time to render. The watchdog stops early if the peer is
        // gone, if a newer session epoch now owns recovery, or if any frame has rendered since the
        // baseline.
        await Task.Delay(8000).ConfigureAwait(false);
        if (!_peer.IsEstablished ||
            _peer.CurrentSessionEpoch != safeModeEpoch ||
            Interlocked.Read(ref _streamRenderedFrames) > renderedBaseline)
            return;

        var liveness = _peer.GetTransportLivenessSnapshot();
        // Transport liveness is the inbound-data age combined with the pong age through
        // MinNonNegative, so either signal can show the control path is alive.
        var transportAge = MinNonNegative(liveness.InboundDataAgeMs, liveness.PongAgeMs);
        // This first decision passes renderedFrame false and controlAlive true. It therefore
        // depends only on the RTP and transport ages within the 8000 ms window.
        if (!VideoProducerRecoveryPolicy.ShouldReconnect(
                renderedFrame: false,
                controlAlive: true,
                liveness.InboundRtpAgeMs,
                transportAge,
                recoveryWindowMs: 8000))
        {
            // A negative RTP age fails this test. That case goes to producer recovery instead of a
            // keyframe request.
            if (liveness.InboundRtpAgeMs >= 0 && liveness.InboundRtpAgeMs <= 8000)
            {
                // Video RTP is still arriving: ask for a fresh keyframe without
                // disconnecting the transport.
                _peer.RequestKeyframe();
                // Returning here ends the watchdog: a keyframe was requested, so no reconnect
                // decision is made in this run.
                return;
            }

            // Give the producer one bounded recovery window before the final
            // reconnect decision.
            RequestVideoProducerRecovery("runtime_fallback_no_frame", safeModeEpoch);
            // 8000 ms already waited plus 17000 ms here gives 25000 ms, which is the
            // recoveryWindowMs used in the final decision below. When the first ShouldReconnect is
            // true, this delay is skipped.
            await Task.Delay(17000).ConfigureAwait(false);
        }

        // The ages are read again because they have changed during the delays.
        liveness = _peer.GetTransportLivenessSnapshot();
        transportAge = MinNonNegative(liveness.InboundDataAgeMs, liveness.PongAgeMs);
        // The epoch is checked again so a reconnect that replaced this session is not torn down.
        // The Exchange lets only one caller request a reconnect until OnPeerDisconnected or a
        // successful reconnect resets _stallReconnectRequested.
        if (_peer.CurrentSessionEpoch == safeModeEpoch &&
            VideoProducerRecoveryPolicy.ShouldReconnect(
                Interlocked.Read(ref _streamRenderedFrames) > renderedBaseline,
                _peer.IsEstablished,
                liveness.InboundRtpAgeMs,
                transportAge,
                recoveryWindowMs: 25000) &&
            Interlocked.Exchange(ref _stallReconnectRequested, 1) == 0)
        {
            // For example, transportAge 3000 means control is alive and the reason is "recovery
            // exhausted". An age of -1 or 9000 gives the transport-fallback reason instead.
            var controlAlive = transportAge >= 0 && transportAge <= 8000;
            var reason = controlAlive ? "session video producer recovery exhausted" : "video stalled (session transport fallback)";
            _peer.ReportConnectionRecovery(
                "video_recovery_result",
                $"result=reconnect control_alive={(controlAlive ? 1 : 0)} inbound_rtp_age_ms={liveness.InboundRtpAgeMs}");
            // The epoch is passed so the disconnect applies only to the session this watchdog was
            // armed for.
            _peer.NotifyPeerDisconnected(reason, safeModeEpoch);
        }
    }

    #endregion

    #region Network transition (single owner instead of per-route log cascade)

    private void NetworkTransition_Changed(object? sender, EventArgs e)
    {
        // The route snapshot is taken outside the lock, so only the shared state below is mutated
        // under _networkTransitionLock.
        var normalized = NormalizeNetworkRoutes(SnapshotLocalNetworkRoutes());
        var routeKey = string.Join("|", normalized);
        NetworkTransitionState transition;
        var isMigrationCandidate = false;

        lock (_networkTransitionLock)
        {
            // Events are ignored once the window is closing or a disconnect is already being
            // handled.
            if (Volatile.Read(ref _viewerClosing) != 0 || Volatile.Read(ref _disconnectHandled) != 0)
                return;

            var now = Environment.TickCount64;
            var currentTransition = _networkTransition;
            // A new transition starts when none exists, when the last one was already summarized,
            // or when the last one began more than 5 s ago. For example, events at 0, 2000 and
            // 4900 ms share one Id, and an event at 5100 ms gets a new Id.
            if (currentTransition == null ||
                currentTransition.Emitted ||
                now - currentTransition.StartedTick > 5_000)
            {
                // The replaced transition is disposed before the new one becomes current.
                _networkTransition?.Dispose();
                currentTransition = new NetworkTransitionState { Id = ++_networkTransitionSeq };
                _networkTransition = currentTransition;
            }

            transition = currentTransition;
            // Routes accumulate across the burst under the transition's own RoutesLock, nested
            // inside _networkTransitionLock. RouteKey, by contrast, holds only the latest
            // snapshot.
            lock (transition.RoutesLock)
                transition.Routes.AddRange(normalized);
            transition.RouteKey = routeKey;
            _networkChangedPending = true;
            // Each event replaces the pending timeout source, so only the newest one remains.
            _networkTransitionTimeoutCts?.Cancel();
            _networkTransitionTimeoutCts?.Dispose();
            _networkTransitionTimeoutCts = new CancellationTokenSource();
            // Route migration is only worth timing when the connection was verified and the peer
            // is still usable.
            isMigrationCandidate = _connectionVerified && !_peer.IsDisposed;
        }

        // An empty route key is logged as a burst without a telemetry event. Both branches reset
        // the path-quality window in the same way.
        if (string.IsNullOrWhiteSpace(routeKey))
        {
            Log($"NetworkChange: transition={transition.Id} state=burst");
            ResetPathQualityWindow("network_change", 0.45);
        }
        else
        {
            _qualityTelemetry.Event(
                "network_change",
                $"transition={transition.Id} route={routeKey}");
            Log($"NetworkChange: transition={transition.Id} route={routeKey}");
            ResetPathQualityWindow("network_change", 0.45);
        }

        // The timeout task carries this transition so its snapshot cannot summarize a later
        // transition.
        if (isMigrationCandidate)
            _ = RunNetworkTransitionTimeoutAsync(transition);

        // Probation is started on every event; the guard inside lets only one run at a time.
        _ = RunNetworkProbationAsync();
    }

    private async Task RunNetworkTransitionTimeoutAsync(NetworkTransitionState transition)
    {
        // After 30 s the summary is emitted as a timeout snapshot. Nothing happens if probation
        // already emitted it or a newer transition replaced this one.
        await Task.Delay(30_000).ConfigureAwait(false);
        EmitNetworkTransitionSummary("timeout_snapshot", transition.Id);
    }

    private async Task RunNetworkProbationAsync()
    {
        // A single-runner flag: later events during a running probation return at once. The
        // finally block clears the flag.
        if (Interlocked.Exchange(ref _netProbationRunning, 1) != 0) return;
        try
        {
            var migrationStarted = Environment.TickCount64;
            var complete = false;
            try
            {
                // The linked token ends migration when the reconnect lifetime is cancelled, and
                // CancelAfter bounds it by the peer's migration timeout. A cancellation leaves
                // complete false, and probation still probes the path.
                using var migrationCts = CancellationTokenSource.CreateLinkedTokenSource(_reconnectLifetimeCts.Token);
                migrationCts.CancelAfter(_peer.RouteMigrationTimeoutMs);
                complete = await _peer
                    .CoordinateNetworkRouteMigrationAsync("viewer_network_change", migrationCts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            var migrationMs = Math.Max(0, Environment.TickCount64 - migrationStarted);
            Log($"NetworkChange: migracao coordenada success={(complete ? 1 : 0)} elapsed_ms={migrationMs}");
            _qualityTelemetry.Event(
                "route_migration_outcome",
                $"source=viewer success={(complete ? 1 : 0)} elapsed_ms={migrationMs} " +
                $"connection={_peer.ConnectionType}");

            if (Volatile.Read(ref _disconnectHandled) != 0) return;

            // The packet count is captured before probing, so the delta after the wait shows
            // whether data resumed.
            var dataPktBefore = Volatile.Read(ref _dataPktCount);
            var rttSnapshot = _peer.RttMs;
            var rebindTimeoutMs = SessionTuning.NetworkChangeProbeTimeoutMs(rttSnapshot);
            // With no ping client the token is 0, so hasPongProof is always false.
            var expectedNetProbeToken = _pingClient?.SendProbeNow() ?? 0L;

            var visualProbeSent = false;
            // A keyframe is requested only while the viewer is visible. A minimized viewer relies
            // on the ping alone.
            if (!_isMinimized)
            {
                try
                {
                    _peer.RequestKeyframe();
                    visualProbeSent = true;
                    Log("NetworkChange: ping tokenizado + PLI pos-migracao enviados");
                }
                catch (Exception ex)
                {
                    Log("NetworkChange: PLI pos-migracao falhou: " + ex.Message);
                }
            }
            else
            {
                Log("NetworkChange: viewer minimizado - validando migracao somente pelo controle");
            }

            // If the reconnect lifetime is cancelled during this wait, the
            // OperationCanceledException reaches the outer catch and probation ends silently.
            await Task.Delay(rebindTimeoutMs, _reconnectLifetimeCts.Token).ConfigureAwait(false);

            if (Volatile.Read(ref _disconnectHandled) != 0) return;

            // The delta counts data packets, not decoded frames.
            var videoFrames = Volatile.Read(ref _dataPktCount) - dataPktBefore;
            var hasVideoProof = videoFrames != 0;
            var hasPongProof = expectedNetProbeToken > 0 &&
                _pingClient?.HasAcknowledged(expectedNetProbeToken) == true;
            // When visible, only video counts as proof; when minimized, either video or a pong
            // does. For example, a visible viewer with a pong but no packets falls through to a
            // forced reconnect.
            if (!_isMinimized ? hasVideoProof : (hasVideoProof || hasPongProof))
            {
                var probe = hasVideoProof && hasPongProof ? "video+pong"
                    : hasVideoProof ? "video"
                    : "pong_only_minimized";
                var result = complete ? "route_migrated" : "survived";
                Log($"NetworkChange: {result} confirmado por {probe}");
                _qualityTelemetry.Event(
                    "network_change_outcome",
                    $"result={result} probe={probe} migration={(complete ? 1 : 0)} " +
                    $"migration_ms={migrationMs} probation_ms={rebindTimeoutMs} " +
                    $"probe_rtt_ms={SessionQualityTelemetry.F(rttSnapshot, "F1")} " +
                    $"frames_delta={videoFrames} video_probe={(visualProbeSent ? 1 : 0)} " +
                    $"minimized={(_isMinimized ? 1 : 0)}");
                // The outcome is recorded only on a transition not yet summarized.
                lock (_networkTransitionLock)
                {
                    var transition = _networkTransition;
                    if (transition is { Emitted: false })
                        transition.Outcome = result;
                }
                // ownerId 0 emits the summary for whichever transition is current.
                EmitNetworkTransitionSummary(result, 0);
                return;
            }

            if (!_isMinimized && hasPongProof && !hasVideoProof)
                Log($"NetworkChange: controle respondeu, mas RTP nao voltou em {rebindTimeoutMs}ms - reconectando");
            else
                Log($"NetworkChange: migracao/probe sem resposta em {rebindTimeoutMs}ms - reconectando");
            _qualityTelemetry.Event(
                "network_change_outcome",
                $"result=forced_reconnect migration={(complete ? 1 : 0)} migration_ms={migrationMs} " +
                $"probation_ms={rebindTimeoutMs} probe_rtt_ms={SessionQualityTelemetry.F(rttSnapshot, "F1")} " +
                $"frames_delta={videoFrames} video_probe={(visualProbeSent ? 1 : 0)} " +
                $"minimized={(_isMinimized ? 1 : 0)}");
            lock (_networkTransitionLock)
            {
                var transition = _networkTransition;
                if (transition is { Emitted: false })
                    transition.Outcome = "forced_reconnect";
            }
            // This forces the full disconnect and auto-reconnect path.
            OnPeerDisconnected();
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            Volatile.Write(ref _netProbationRunning, 0);
        }
    }

    private void EmitNetworkTransitionSummary(string outcome, long ownerId)
    {
        // Each transition is summarized at most once. ownerId 0 matches any transition, while a
        // nonzero id must equal the current one.
        lock (_networkTransitionLock)
        {
            var transition = _networkTransition;
            if (transition == null || transition.Emitted ||
                (ownerId != 0 && transition.Id != ownerId))
                return;

            // Marking it Emitted makes the next network event start a new transition. Cancelling
            // the timeout source clears the pending state.
            transition.Emitted = true;
            transition.Outcome = outcome;
            _networkChangedPending = false;
            _networkTransitionTimeoutCts?.Cancel();
            _networkTransitionTimeoutCts?.Dispose();
            _networkTransitionTimeoutCts = null;

            var durationMs = Math.Max(0L, Environment.TickCount64 - transition.StartedTick);
            // migration_success is derived from MigrationElapsedMs being non-negative.
            _qualityTelemetry.Event(
                "network_transition_summary",
                $"transition={transition.Id} outcome={outcome} duration_ms={durationMs} " +
                $"route={transition.RouteKey} migration={(transition.MigrationRequested ? 1 : 0)} " +
                $"migration_success={(transition.MigrationElapsedMs >= 0 ? 1 : 0)} migration_ms={transition.MigrationElapsedMs} " +
                $"probe_kind={transition.ProbeKind} probe_rtt_ms={SessionQualityTelemetry.F(transition.ProbeRttMs, "F1")} " +
                $"connection={_peer.ConnectionType}");
        }
    }

    #endregion

    #region Connection lost / auto-reconnect

    private void OnPeerDisconnected()
    {
        Log($"OnPeerDisconnected sid={_sessionId} handled={_disconnectHandled}");

        // Only the first caller proceeds. TryReconnectAsync clears the flag after a successful
        // reconnect.
        if (Interlocked.Exchange(ref _disconnectHandled, 1) != 0)
            return;

        // The reconnect token is armed first, so the debounce and reconnect below can be cancelled
        // as a unit.
        var reconnectToken = ArmReconnectLifetime();

        // Recording stops before the session ends.
        if (_recWindow?.IsRecording == true)
            StopRecording();

        EndSession();
        SignalSessionEvent("session_end");

        ViewerSessionActivity.Instance.Freeze("NetworkTransition");

        // All decoder paths are reset so the next stream starts decoding from a clean state.
        VideoDecoder_.Reset();
        Helpers.RealTimeDecoder.ResetH264();
        Helpers.RealTimeDecoder.SoftwareH264.ResetSync();
        Interlocked.Exchange(ref _decodeCount, 0);
        _decoder = null;
        _externalH264Decodes = 0;
        _annexBProbedTransport = 0;
        _annexBTryDecode = false;

        Log("PeerDisconnected — viewer permanece aberto");

        // "sem controle" is used when the peer has no recorded reason.
        var disconnectReason = _peer.View(v => v.LastDisconnectReason) ?? "sem controle";
        // Diagnostics and telemetry are fire-and-forget so the disconnect path does not wait on
        // them.
        _ = _peer.FlushRemoteDiagnosticEvidenceAsync(5_000);
        _ = _qualityTelemetry.RecordAsync(
            "disconnect",
            "peer_disconnected",
            $"reason={disconnectReason} session={_peer.SessionId} " +
            _peer.BuildTransportDiagnosticSnapshot());
        _ = _qualityTelemetry.FlushAsync();

        Interlocked.Exchange(ref _firstRenderLogged, 0);
        _peer.InvalidateDecodedFrames();
        _videoOkSent = false;
        _qpThrottled = false;

        // Both PLI backoffs are reset. The stall backoff uses _stallPliLock, matching its other
        // users.
        _pliBackoff.Reset();
        Interlocked.Exchange(ref _startupRecoveryStage, 0);
        Interlocked.Exchange(ref _startupRecoveryStartedTick, 0L);
        Interlocked.Exchange(ref _firstDecodedAttemptMs, 0L);
        Interlocked.Exchange(ref _firstRenderLogged, 0);
        Interlocked.Exchange(ref _pipelineStableTelemetryScheduled, 0);
        lock (_stallPliLock)
            _stallPliBackoff.Reset();
        // Clearing this lets a later stall watchdog request a reconnect again.
        Interlocked.Exchange(ref _stallReconnectRequested, 0);
        Interlocked.Exchange(ref _runtimeStallRecoveryStage, 0);
        Interlocked.Exchange(ref _runtimeStallRecoveryStartedTick, 0L);
        _lastGoodVideoTick = Environment.TickCount64;
        Interlocked.Exchange(ref _transportLastProgressTick, Environment.TickCount64);
        _lastGoodVideoTick = 0L;
        RearmDecodeProgress();

        // The reconnect runs in the background under the token armed above.
        _ = BeginAutoReconnectAsync(disconnectReason, reconnectToken);
    }

    private async Task BeginAutoReconnectAsync(string disconnectReason, CancellationToken reconnectToken)
    {
        // The debounce absorbs rapid repeat disconnects. Cancellation during it throws from
        // Task.Delay and ends the discarded task.
        await Task.Delay(SessionTuning.PeerDisconnectReconnectDebounceMs, reconnectToken).ConfigureAwait(false);
        if (reconnectToken.IsCancellationRequested) return;

        // The UI is reset on the dispatcher thread. Errors from a closing window are swallowed so
        // the reconnect still proceeds.
        Dispatcher.Invoke(() =>
        {
            try
            {
                _leftButtonDown = false;
                EndWindowDragPreview("peer_disconnected");
                FpsText.Text = Strings.ViewerReconnecting;
                ScreenImage.Source = null;
            }
            catch (InvalidOperationException)
            {
            }
            catch (Win32Exception)
            {
            }
        });

        await TryReconnectAsync(disconnectReason, reconnectToken);
    }

    private async Task TryReconnectAsync(
        string? disconnectReason = null,
        CancellationToken cancellationToken = default)
    {
        // Without an agent id there is nothing to reconnect to.
        if (_agentId == null) return;
        if (_license?.IsConnectionBlocked == true)
        {
            Log("Reconexão bloqueada — licença inválida");
            Dispatcher.Invoke(() => FpsText.Text = Strings.LicenseInvalidConnect);
            return;
        }

        // A linked source per attempt lets either the caller's token or the reconnect lifetime
        // cancel it. It is released in the outer finally.
        var localToken = CreateLinkedReconnectCts(cancellationToken);
        try
        {
            var token = localToken.Token;
            // The semaphore serializes attempts, so overlapping reconnects do not prepare and
            // connect the peer at the same time.
            await _reconnectAttemptLock.WaitAsync(token).ConfigureAwait(false);
            try
            {
                await _peer.PrepareForReconnectAsync().ConfigureAwait(false);

                Log($"Tentando reconexão com {_agentId}...");
                await _peer.ConnectViewerAsync(_agentId, disconnectReason, _quality, token).ConfigureAwait(false);

                // Success requires an established, undisposed peer with a connection type. Its
                // agent id must be ours or the direct pre-connect id.
                var reconnected = _peer.View(v =>
                    !v.IsDisposed &&
                    v.ConnectionType != ConnectionType.None &&
                    (v.AgentId == ConnectionEvents.DirectPreConnectAgentId || v.AgentId == _agentId) &&
                    v.IsEstablished);

                if (reconnected)
                {
                    // Clearing the flag lets the next disconnect be handled.
                    _disconnectHandled = 0;
                    SessionState.End();
                    _viewerCert?.Repin();
                    _ = _qualityTelemetry.RecordAsync(
                        "reconnect",
                        "reconnected",
                        $"agent={_agentId} connection={_peer.ConnectionType} session={_peer.SessionId}");

                    // If View returns null, the label is computed from ConnectionType directly.
                    var connType = _peer.View(v => v.ConnectionType ==
                                                   ConnectionType.RelayServer ? "Relay (UDP)" : "Direto (UDP)")
                                   ?? (_peer.ConnectionType ==
                                       ConnectionType.RelayServer ? "Relay (UDP)" : "Direto (UDP)");

                    Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            SessionState.Begin(
                                SessionRole.Viewer,
                                _agentId ?? "",
                                connType);

                            // A 15 s heartbeat signals that the restored session is alive.
                            _heartbeat = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
                            _heartbeat.Tick += (_, _) => SignalSessionEvent("session_heartbeat");
                            _heartbeat.Start();

                            // Audio playback is recreated only when it is missing or idle and the
                            // user has audio enabled. Unsubscribing before subscribing prevents a
                            // double handler.
                            if ((_audioService == null || IsIdleAudioService(_audioService)) &&
                                _preferences.AudioEnabled)
                            {
                                _audioService = new AudioBufferPlaybackService();
                                _audioService.VolumeLevel = _preferences.AudioVolume;
                                _peer.RemoteAudioEncodingChanged -= OnRemoteAudioEncodingChanged;
                                _peer.RemoteAudioEncodingChanged += OnRemoteAudioEncodingChanged;
                                ApplyRemoteAudioEncoding(_peer.RemoteAudioEncoding);
                            }

                            FpsText.Text = Strings.ViewerReconnected;
                            if (_wbmp != null && ScreenImage.Source != _wbmp)
                                ScreenImage.Source = _wbmp;

                            // Per-stream counters restart and the epoch advances, so startup and
                            // stall logic judge the new stream on its own.
                            _dataPktCount = 0;
                            Interlocked.Increment(ref _streamEpoch);
                            Interlocked.Exchange(ref _streamReceivedFrames, 0);
                            Volatile.Write(ref _transportFirstFrameTick, 0);
                            Interlocked.Exchange(ref _earlyUdpDropRecordedForTransport, 0);
                            Interlocked.Exchange(ref _stableUdpHistoryRecorded, 0);
                            Interlocked.Exchange(ref _stableRouteQualityRecorded, 0);
                            Interlocked.Exchange(ref _streamDecodedFrames, 0);
                            Interlocked.Exchange(ref _streamRenderedFrames, 0);
                            Interlocked.Exchange(ref _streamDecodeFailures, 0);
                            Interlocked.Exchange(ref _streamConcealedFrames, 0);
                            Interlocked.Exchange(ref _streamDecoderRejects, 0);
                            Interlocked.Exchange(ref _streamAwaitingIdrSkips, 0);
                            Volatile.Write(ref _expectedVclNalCount, 0);
                            ResetVisualProbeState();
                            Interlocked.Exchange(ref _visualProbeReceived, 0);
                            Interlocked.Exchange(ref _visualProbeResults, 0);
                            Interlocked.Exchange(ref _visualProbeWarnings, 0);
                            Interlocked.Exchange(ref _visualProbeFailures, 0);
                            Interlocked.Exchange(ref _visualRenderDrops, 0);
                            Interlocked.Exchange(ref _lastVisualWarningTick, 0);
                            Interlocked.Exchange(ref _lastVisualFailureTick, 0);
                            Interlocked.Exchange(ref _lastVisualRenderDropTick, 0);
                            // Baselines capture the peer's cumulative totals, so per-stream deltas
                            // start from zero.
                            _streamRxMissingBaseline = _peer.RxMissingEstimatedTotal;
                            _streamRxOutOfOrderBaseline = _peer.RxOutOfOrderTotal;
                            _streamRxMarkerBaseline = _peer.RxMarkerAnomaliesTotal;
                            _streamRxAbandonedBaseline = _peer.RxAbandonedFramesTotal;
                            _streamRxSecurityBaseline = _peer.RxSecurityRejectTotal;
                            _streamRxReorderBaseline = _peer.RxReorderDroppedTotal;
                            _healthMissingObserved = 0;
                            _healthSecurityObserved = 0;
                            _healthReorderObserved = 0;
                            _lastConnectionFaultTick = 0;
                            _healthAudioDecodeErrorsObserved = 0;
                            _healthAudioOverflowsObserved = 0;
                            _lastAudioFaultTick = 0;
                            Interlocked.Exchange(ref _firstRenderLogged, 0);
                            Interlocked.Exchange(ref _pipelineStableTelemetryScheduled, 0);
                            Interlocked.Exchange(ref _startupRecoveryStage, 0);
                            Interlocked.Exchange(ref _startupRecoveryStartedTick, 0L);
                            Interlocked.Exchange(ref _firstDecodedAttemptMs, 0L);
                            Interlocked.Exchange(ref _startupSafeModeTriggered, 0);
                            Interlocked.Exchange(ref _startupTransportReconnectTriggered, 0);
                            Interlocked.Exchange(ref _startupRemoteRecoveryLastTick, 0L);

                            _videoOkSent = false;
                            RearmDecodeProgress();
                            _pliBackoff.Reset();
                            lock (_stallPliLock)
                                _stallPliBackoff.Reset();
                            Interlocked.Exchange(ref _stallReconnectRequested, 0);
                            Interlocked.Exchange(ref _runtimeStallRecoveryStage, 0);
                            Interlocked.Exchange(ref _runtimeStallRecoveryStartedTick, 0L);
                            Interlocked.Exchange(ref _sessionVideoFallbackMask, 0);
                            Volatile.Write(ref _fallbackFastProbeUsed, 0);
                            Volatile.Write(ref _sessionVideoFallbackReason, "none");
                            Interlocked.Exchange(ref _sessionFallbackHealthySinceTick, 0L);

                            // The GPU presenter is re-enabled for the new stream.
                            Volatile.Write(ref _gpuPresenterDisabled, 0);
                        }
                        catch (InvalidOperationException)
                        {
                        }
                        catch (Win32Exception)
                        {
                        }
                    });

                    // Activity resumes only after a confirmed reconnect; a failed attempt leaves
                    // it frozen.
                    ViewerSessionActivity.Instance.Resume();
                }
            }
            finally
            {
                // The semaphore is released even when connecting throws.
                _ = _reconnectAttemptLock.Release();
            }
        }
        catch (OperationCanceledException) when (
            localToken.IsCancellationRequested || _reconnectLifetimeCts.IsCancellationRequested)
        {
            Log("Reconnect canceled before replacing the disconnected peer");
        }
        catch (Exception ex)
        {
            // The license is checked again because the connect attempt may have set it to blocked.
            if (_license?.IsConnectionBlocked == true)
                Dispatcher.Invoke(() => FpsText.Text = Strings.LicenseInvalidConnect);
            else
                Log("Reconnect falhou: " + ex.Message);
        }
        finally
        {
            ReleaseReconnectCts(localToken);
        }
    }

    #endregion
}
