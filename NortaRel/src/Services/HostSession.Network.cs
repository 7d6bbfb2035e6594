/*
 * Handles the host session's network side. A watchdog polls the peer and forces a disconnect once
 * teardown persists. After transport recovery, a reset clears the adaptive network measurements
 * and restarts the session controller. Route migration runs on local network changes and on peer
 * requests. Window-drag and cursor-shape hints go to the peer as JSON, throttled by tick
 * timestamps and skipped when unchanged. Most shared state goes through Interlocked or Volatile,
 * and separate locks guard the controller, the last decision, the media target and keyframe
 * recovery.
 */
using NortaRel.Core;
using System;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Media.Video;
using System.Text.Json;

namespace NortaRel.Services;

internal sealed partial class HostSession : IDisposable
{
    // Monta um watchdog de conexĂŁo que detecta zombie sessions: peer quebrado
    // sem desconexĂŁo formal (ex: OS suspend, cable unplug sem close gracioso).
    // Sem isso, a session iria zombie pra sempre.
    private async Task ConnectionWatchdogLoop(CancellationToken ct)
    {
        // Counts only ticks where the peer is neither established nor recoverably disconnected;
        // any other tick resets it, so the three ticks must be consecutive.
        int consecutiveDown = 0;
        try
        {
            // Startup grace: 5s pra deixar ICE/DTLS estabilizar.
            await Task.Delay(5000, ct).ConfigureAwait(false);
            // Cancellation usually ends the loop inside Task.Delay, which throws
            // TaskCanceledException, caught below as the normal exit.
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(2000, ct).ConfigureAwait(false);
                // Disposal is checked every tick, so the loop stops quietly after dispose even if
                // the token has not been cancelled yet.
                if (_disposed != 0) return;

                if (_peer.IsEstablished)
                {
                    consecutiveDown = 0;
                }
                else if (_peer.IsRecoverableDisconnect)
                {
                    // ICE 'Disconnected' e o estado transitorio da rede.
                    consecutiveDown = 0;
                    Log("Watchdog: peer down mas recuperavel (ICE disconnected) - aguardando");
                }
                else
                {
                    consecutiveDown++;
                    Log($"Watchdog: peer NOT established ({consecutiveDown}/3)");
                    // 3 ticks de teardown confirmado (~6s) = session zombie.
                    if (consecutiveDown >= 3)
                    {
                        Log("Watchdog: forcing PeerDisconnected (zombie session detected)");
                        // The reported duration is ticks times two, e.g. 3 ticks gives "6s",
                        // excluding the 5s grace. The method returns whether the notify succeeds
                        // or throws, so it notifies at most once per run.
                        try { _peer.NotifyPeerDisconnected($"watchdog: peer DC down {consecutiveDown * 2}s", _sessionEpoch); return; }
                        catch (Exception ex) { Log("Watchdog NotifyPeerDisconnected ERR: " + ex.Message); return; }
                    }
                }
            }
        }
        catch (TaskCanceledException) { /* normal */ }
        catch (Exception ex) { Log("ConnectionWatchdog ERR: " + ex.Message); }
    }

    /// <summary>
    /// Puts adaptation back into a cold-start state for the given peer epoch, asks the controller
    /// for a fresh decision, and applies it. It also requests a recovery keyframe and restarts the
    /// path bitrate policy in the background.
    /// </summary>
    private void ResetNetworkAdaptationAfterTransportRecovery(int peerEpoch)
    {
        _lastAdaptivePeerEpoch = peerEpoch;
        Interlocked.Exchange(ref _adaptiveBytesSent, 0);
        Interlocked.Exchange(ref _adaptiveFramesSent, 0);
        Interlocked.Exchange(ref _networkFeedbackSeen, 0);
        Interlocked.Exchange(ref _lastNetworkFeedbackTick, 0);
        // RTT fields are reset to -1, while the loss, jitter and TWCC fields below are reset to 0.
        Volatile.Write(ref _latestNetworkRttMs, -1d);
        Volatile.Write(ref _minimumObservedNetworkRttMs, -1d);
        Volatile.Write(ref _latestRawMediaRttMs, -1d);
        Volatile.Write(ref _smoothedRecoveryRttMs, -1d);
        Volatile.Write(ref _latestNetworkLossFraction, 0d);
        Volatile.Write(ref _latestNetworkJitterMs, 0d);
        Volatile.Write(ref _latestTwccDelayVariationMs, 0d);
        Volatile.Write(ref _latestTwccOneWayQueueDelayMs, 0d);
        Volatile.Write(ref _latestTwccConfirmedBitrateBps, 0d);
        Interlocked.Exchange(ref _latestTwccBytesInFlight, 0);
        Interlocked.Exchange(ref _latestTwccAcknowledgedBytes, 0);
        Volatile.Write(ref _latestTwccLossFraction, 0d);
        Volatile.Write(ref _latestTwccReceivedCount, 0);
        Volatile.Write(ref _latestTwccLostCount, 0);
        // Clears the congestion window; the controller reset below starts its own window afresh.
        _peer.SetVideoCongestionWindowBytes(0L);

        // Each lock here is taken and released alone, never nested inside another.
        lock (_adaptiveKeyframeRecoveryLock)
        {
            _adaptiveKeyframeRecovery.Reset();
        }
        _backpressureKeyframeRecovery.Reset();
        string? icePath = _peer.GetActiveIceCandidateType();
        // Path kind is always set to Wifi here; the ICE candidate type read above is used only for
        // telemetry and the log.
        Volatile.Write(ref _classifiedPathKind, (int)SceneLinkPathKind.Wifi);
        int currentTransportBitrate;
        // The bitrate in use before recovery is read under the media-target lock and becomes
        // previousBitrateBps for the controller reset.
        lock (_mediaTargetLock)
        {
            currentTransportBitrate = _currentBitrate;
        }
        // Capture, pacing and controller are all set up as non-LAN, matching isLan: false below;
        // only the TCP flag comes from the active ICE protocol.
        _capture.SetLanPath(false);
        _capture.SetTcpPath(TcpPathAdaptationPolicy.IsTcpProtocol(
            _peer.GetActiveIceProtocol()));
        _peer.SetPacingProfile(false, strictCeiling: true);
        AdaptiveSessionDecision resetDecision;
        lock (_controllerLock)
        {
            resetDecision = _sessionController.ResetForTransportRecovery(
                isLan: false,
                maximumFps: _capture.MaximumFps,
                nowMs: Environment.TickCount64,
                previousBitrateBps: currentTransportBitrate);
        }
        lock (_adaptiveDecisionLock)
        {
            _lastAdaptiveDecision = resetDecision;
            _lastAdaptiveDecisionTick = Environment.TickCount64;
        }

        // force: true makes the decision apply even when it equals the current targets.
        ApplyUnifiedMediaTargets(resetDecision, "transport-recovered", force: true);
        // A nonzero flag makes TryRequestStartupVisualRefinement return at once, so no refinement
        // keyframe follows the recovery keyframe requested next.
        Interlocked.Exchange(ref _startupRefinementRequested, 1);
        _capture.RequestKeyframe(keyframeOnly: true);
        _qualityTelemetry.Event("network_adaptation_reset",
            $"epoch={peerEpoch} "
            + "controller=free_bandwidth_queue "
            + $"restart_kbps={resetDecision.NetworkBitrateBps / 1000} " +
            $"encoder_budget_kbps={resetDecision.EncoderBudgetBps / 1000} " +
            $"target_fps={resetDecision.TargetFps} " +
            $"reason={resetDecision.Reason} ice_type={icePath ?? "unknown"} " +
            "path=direct_p2p " +
            "resumed=1 recovery_idr=1 visual_anchor=0");
        Log($"Unified adaptation after transport recovery: epoch={peerEpoch} "
            + $"network={resetDecision.NetworkBitrateBps / 1000}k "
            + $"fps={resetDecision.TargetFps} reason={resetDecision.Reason} "
            + $"ice={icePath ?? "?"}");
        // Fire-and-forget on the thread pool, using the session cancellation token.
        _ = Task.Run(() => ApplyPathBitratePolicyAsync(_cts.Token));
    }

    /// <summary>
    /// Requests at most one refinement keyframe early in the session. The cheap flag checks come
    /// first, then the eligibility policy, then a CompareExchange so only one caller wins even if
    /// two pass eligibility together.
    /// </summary>
    private void TryRequestStartupVisualRefinement(
        long nowMs,
        bool feedbackFresh,
        double controlLoss,
        double pacerQueueMs,
        double queueDelayMs,
        ContentActivity activity,
        bool visualHealthKnown,
        bool visualHealthGood)
    {
        if (!H264EncoderProfile.StartupVisualRefinementEnabled) return;
        if (Volatile.Read(ref _startupRefinementRequested) != 0) return;
        if (IsPostIdrHoldActive()) return;
        long decodedAtTick = Interlocked.Read(ref _viewerDecodedOkTick);
        // -1 means the viewer has not reported a decoded frame (tick 0); otherwise the age is
        // clamped at 0, e.g. now 10500 and decoded 10000 give 500.
        long decodedAgeMs = decodedAtTick > 0
            ? Math.Max(0L, unchecked(nowMs - decodedAtTick))
            : -1L;
        long sessionAgeMs = Math.Max(0L, unchecked(nowMs - _sessionStartedTick));
        if (!StartupVisualRefinementPolicy.IsEligible(
            sessionAgeMs,
            decodedAgeMs,
            _viewerDecodedOk,
            feedbackFresh,
            controlLoss,
            pacerQueueMs,
            queueDelayMs,
            activity,
            _capture.HasPendingKeyframe,
            _capture.IsVisualRefreshProtectionActive,
            Volatile.Read(ref _viewerVideoPaused),
            visualHealthKnown,
            visualHealthGood)) return;
        // Re-checks the flag atomically, because the policy call can race with another caller or
        // with the recovery reset.
        if (Interlocked.CompareExchange(ref _startupRefinementRequested, 1, 0) != 0)
            return;
        _capture.RequestKeyframe(true, true);
        Log($"Startup visual refinement requested: session={sessionAgeMs}ms " +
            $"decoded={decodedAgeMs}ms loss={controlLoss * 100.0:F2}% " +
            $"pacer={pacerQueueMs:F1}ms qdelay={queueDelayMs:F1}ms activity={activity}");
        _qualityTelemetry.Event("startup_visual_refinement",
            $"session_age_ms={sessionAgeMs} decoded_age_ms={decodedAgeMs} " +
            $"loss_pct={SessionQualityTelemetry.F(controlLoss * 100.0, "F2")} " +
            $"pacer_ms={SessionQualityTelemetry.F(pacerQueueMs, "F1")} " +
            $"qdelay_ms={SessionQualityTelemetry.F(queueDelayMs, "F1")} " +
            $"activity={activity} encoder_budget_kbps={_currentEncoderBudget / 1000} " +
            $"target_fps={_currentControllerFps}");
    }

    /// <summary>
    /// Adds the time since the previous call to the bucket for targetFps, with inclusive upper
    /// bounds, e.g. previous 1000, now 1250, fps 24 adds 250 ms to the 30 fps bucket; anything
    /// above 50 counts as 60.
    /// </summary>
    private void AccumulateQualityBucket(int targetFps, long nowTick)
    {
        long previous = Interlocked.Exchange(ref _lastQualityBucketTick, nowTick);
        // The first call (previous 0) only stores the tick, and a clock that did not advance
        // yields 0 through Math.Max, so both add nothing.
        long elapsedMs = previous > 0 ? Math.Max(0, nowTick - previous) : 0;
        if (elapsedMs == 0) return;
        if (targetFps <= 10) Interlocked.Add(ref _timeAt10FpsMs, elapsedMs);
        else if (targetFps <= 20) Interlocked.Add(ref _timeAt20FpsMs, elapsedMs);
        else if (targetFps <= 30) Interlocked.Add(ref _timeAt30FpsMs, elapsedMs);
        else if (targetFps <= 40) Interlocked.Add(ref _timeAt40FpsMs, elapsedMs);
        else if (targetFps <= 50) Interlocked.Add(ref _timeAt50FpsMs, elapsedMs);
        else Interlocked.Add(ref _timeAt60FpsMs, elapsedMs);
    }

    private void OnNetworkChanged()
    {
        // The Exchange lets only one migration run at a time; network changes arriving while one
        // is running are dropped, not queued, and the finally block reopens the gate.
        if (_disposed != 0
            || Interlocked.Exchange(ref _routeMigrationRunning, 1) != 0)
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                bool migrated = await _peer.CoordinateNetworkRouteMigrationAsync(
                    "host_network_change",
                    _cts.Token).ConfigureAwait(false);
                _qualityTelemetry.Event(
                    "route_migration_outcome",
                    $"source=host success={(migrated ? 1 : 0)} connection={_peer.ConnectionType}");
                if (migrated)
                {
                    _capture.RequestKeyframe(false);
                    Log("NetworkChange: rota P2P migrada sem recriar a sessao");
                }
                else
                {
                    Log("NetworkChange: migracao coordenada indisponivel; watchdog/reconexao permanecem armados");
                }
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException ex) { Log("NetworkChange route migration state ERR: " + ex.Message); }
            finally { Volatile.Write(ref _routeMigrationRunning, 0); }
        });
    }

    /// <summary>
    /// Handles a migration request sent by the peer. Unlike OnNetworkChanged it has no running
    /// gate, so each request starts its own task. The reason falls back to "network_change" when
    /// the property is absent or null.
    /// </summary>
    private void HandleRouteMigrationRequest(JsonElement root)
    {
        if (_disposed != 0) return;
        string reason = root.TryGetProperty("reason", out var reasonElement)
            ? reasonElement.GetString() ?? "network_change"
            : "network_change";
        _ = Task.Run(async () =>
        {
            try
            {
                bool migrated = await _peer.HandleNetworkRouteMigrationRequestAsync(
                    reason,
                    _cts.Token).ConfigureAwait(false);
                _qualityTelemetry.Event(
                    "route_migration_request_handled",
                    $"side=host success={(migrated ? 1 : 0)}");
                if (migrated) _capture.RequestKeyframe(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException ex)
            {
                Log("Route migration request state ERR: " + ex.Message);
            }
        });
    }

    private void PublishWindowDragHint(int absoluteX, int absoluteY, bool force)
    {
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastWindowDragHintPollTick);
        // The poll tick is updated before any lookup, so the interval limits lookups even when
        // nothing ends up being sent.
        if (!force && now - last < WindowDragHintPollIntervalMs) return;
        Interlocked.Exchange(ref _lastWindowDragHintPollTick, now);

        var (offsetX, offsetY) = _capture.ScreenOffset();
        var (width, height) = _capture.ScreenSize();
        if (RemoteWindowInteractionReader.TryRead(absoluteX, absoluteY, out var snapshot))
        {
            // Converts the window rectangle from absolute screen coordinates to capture-relative
            // ones by subtracting the capture offset.
            int left = snapshot.Left - offsetX;
            int top = snapshot.Top - offsetY;
            int right = snapshot.Right - offsetX;
            int bottom = snapshot.Bottom - offsetY;
            // This is an overlap test, e.g. offset 1920, width 1920 and an absolute left of 1800
            // give left -120; the window counts as visible if its right edge is above 0.
            bool visibleOnCapture = right > 0 && bottom > 0
                && left < width && top < height;
            if (visibleOnCapture)
            {
                string mode = RemoteWindowDragProtocol.ToWireValue(snapshot.Mode);
                string signature = $"{mode}:{left}:{top}:{right}:{bottom}";
                // The signature covers mode and all four edges, so an unchanged window is not
                // resent unless forced.
                if (!force && string.Equals(signature, _lastWindowDragHintSignature, StringComparison.Ordinal))
                    return;
                _lastWindowDragHintSignature = signature;
                // w and h carry the right and bottom edges, not the width and height.
                _peer.SendJsonAsync(new
                {
                    type = "window_drag_hint",
                    mode,
                    x = left,
                    y = top,
                    w = right,
                    h = bottom
                });
                return;
            }
        }

        // "none" is sent once per transition to no window, then suppressed until a window hint or
        // a forced call.
        if (!force && string.Equals(_lastWindowDragHintSignature, "none", StringComparison.Ordinal))
            return;
        _lastWindowDragHintSignature = "none";
        _peer.SendJsonAsync(new { type = "window_drag_hint", mode = "none" });
    }

    private void PublishCursorShapeIfChanged()
    {
        long now = Environment.TickCount64;
        long last = Volatile.Read(ref _lastCursorShapePollTick);
        // Throttles reads to at most one every 16 ms; calls inside the window return without
        // reading.
        if (now - last < 16)
        {
            return;
        }

        Volatile.Write(ref _lastCursorShapePollTick, now);
        RemoteCursorShapeKind shape;
        try
        {
            shape = RemoteCursorShapeReader.ReadCurrent();
        }
        catch (Exception ex)
        {
            Log("Cursor shape read ERR: " + ex.Message);
            // On a read failure the last published shape stays unchanged, so the next successful
            // read still compares against it.
            return;
        }

        int newValue = (int)shape;
        // The Exchange stores the new shape and returns the old one in one step, so only an actual
        // change is sent.
        int oldValue = Interlocked.Exchange(ref _lastPublishedCursorShape, newValue);
        if (oldValue == newValue) return;

        string wire = RemoteCursorShapeProtocol.ToWireValue(shape);
        _qualityTelemetry.Event("cursor_shape_changed", "shape=" + wire);
        _peer.SendJsonAsync(new { type = "cursor_shape", shape = wire });
    }

    private void OnEncodedFrameReady()
    {
        // The version increments before the disposed check, so it still advances during shutdown
        // even when no signal follows.
        Interlocked.Increment(ref _encodedFrameReadyVersion);
        if (Volatile.Read(ref _disposed) != 0)
            return;
        try
        {
            // Wakes whatever waits on _inputSignal; the catch covers the signal being disposed
            // between the check above and Set.
            _inputSignal.Set();
        }
        catch (ObjectDisposedException)
        {
            // Race benigno no encerramento da sessao.
        }
    }
}
