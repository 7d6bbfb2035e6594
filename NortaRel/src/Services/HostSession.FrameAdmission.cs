using System.Diagnostics;
using System.Text.Json;
using NortaRel.Core;
using NortaRel.Media.Video;

namespace NortaRel.Services;

/// <summary>
/// Frame acquisition and admission, the post-IDR hold, the screen-configuration and
/// input-to-render correlations, the remote input handler, the feedback and media-progress
/// watchdogs and the disconnect handler.
/// </summary>
internal sealed partial class HostSession : IDisposable
{
    // ── Frame acquisition and admission ──────────────────────────────────

    private bool IsPostIdrHoldActive()
    {
        lock (_adaptiveKeyframeRecoveryLock) return _adaptiveKeyframeRecovery.PostIdrHoldActive;
    }

    /// <summary>
    /// The learned P-frame size used to admit normal frames. After a long gap without updates the
    /// estimate decays toward the minimum, so one large startup frame does not hold admission down.
    /// </summary>
    private int EffectiveNormalFrameAdmissionEstimateBytes()
    {
        int estimate = Volatile.Read(ref _normalFrameAdmissionEstimateBytes);
        long updated = Interlocked.Read(ref _normalFrameAdmissionEstimateUpdatedMs);
        long idleMs = updated > 0 ? Math.Max(0L, Environment.TickCount64 - updated) : 0L;
        return Math.Min(MaximumNormalFrameAdmissionEstimateBytes,
            FrameAdmissionFreshnessPolicy.DecayedEstimateBytes(estimate, idleMs, MinimumNormalFrameAdmissionEstimateBytes));
    }

    private void UpdateNormalFrameAdmissionEstimate(int encodedBytes)
    {
        int next = FrameAdmissionFreshnessPolicy.NextEstimateBytes(
            EffectiveNormalFrameAdmissionEstimateBytes(), encodedBytes,
            MinimumNormalFrameAdmissionEstimateBytes, MaximumNormalFrameAdmissionEstimateBytes);
        Volatile.Write(ref _normalFrameAdmissionEstimateBytes, next);
        Interlocked.Exchange(ref _normalFrameAdmissionEstimateUpdatedMs, Environment.TickCount64);
    }

    /// <summary>Time since the transport last refused a frame; long.MaxValue when it never has.</summary>
    private long MillisecondsSinceLastVideoAdmissionBlock()
    {
        long last = Interlocked.Read(ref _lastVideoAdmissionBlockedMs);
        return last > 0 ? Math.Max(0L, Environment.TickCount64 - last) : long.MaxValue;
    }

    /// <summary>
    /// The next encoded frame to send, or null when there is none or the transport cannot take it
    /// now. A frame the capture pipeline has already encoded is drained when the ready-frame drain
    /// policy allows; a stale one is replaced by a recovery keyframe. Otherwise one frame is
    /// captured when the peer admits a frame of <paramref name="admissionBytes"/> (a keyframe when
    /// <paramref name="keyframeRequest"/>).
    /// </summary>
    private PooledEncodedVideoFrame? AcquireVideoFrameForTransport(int admissionBytes, bool keyframeRequest, out bool wasKeyframe)
    {
        wasKeyframe = false;
        long now = Environment.TickCount64;
        var ready = default(ReadyEncodedFrameInfo);
        if (_capture.TryPeekReadyEncodedFrame(ref ready))
        {
            double ageMs = ready.CaptureTimestampTicks > 0
                ? Math.Max(0.0, Stopwatch.GetElapsedTime(ready.CaptureTimestampTicks).TotalMilliseconds)
                : 0.0;
            long ageUs = (long)(ageMs * 1000.0);
            Interlocked.Exchange(ref _lastReadyEncodedAgeUs, ageUs);
            if (ageUs > Interlocked.Read(ref _readyEncodedWindowMaxAgeUs)) Interlocked.Exchange(ref _readyEncodedWindowMaxAgeUs, ageUs);
            if (ageUs > Interlocked.Read(ref _maximumReadyEncodedAgeUs)) Interlocked.Exchange(ref _maximumReadyEncodedAgeUs, ageUs);

            var decision = _peer.EvaluateReadyVideoFrameDrain(ready.Length, ready.IsKeyframe, ageMs);
            if (!decision.Drain)
            {
                Interlocked.Increment(ref _readyEncodedDrainBlocked);
                Interlocked.Exchange(ref _lastVideoAdmissionBlockedMs, now);
                // A frame too old to show is dropped and a recovery keyframe takes its place.
                if (decision.Reanchor && _capture.PrepareTransportRecoveryKeyframe("stale_ready_frame"))
                {
                    Interlocked.Increment(ref _readyEncodedReanchors);
                    _qualityTelemetry.Event("ready_frame_reanchored",
                        $"reason={decision.Reason} age_ms={SessionQualityTelemetry.F(ageMs, "F1")} bytes={ready.Length}");
                }
                return null;
            }
            var readyFrame = _capture.TryDequeueReadyEncodedFrame();
            if (readyFrame == null) return null;
            Interlocked.Increment(ref _readyEncodedFramesDrained);
            if (string.Equals(decision.Reason, "drain-urgent-frame", StringComparison.Ordinal))
                Interlocked.Increment(ref _readyEncodedUrgentDrains);
            wasKeyframe = readyFrame.IsKey;
            return readyFrame;
        }

        if (!_peer.CanAdmitVideoFrame(admissionBytes, keyframeRequest))
        {
            Interlocked.Increment(ref _videoAdmissionSkips);
            Interlocked.Exchange(ref _lastVideoAdmissionBlockedMs, now);
            return null;
        }
        var frame = _capture.CaptureFrame(keyframeRequest);
        wasKeyframe = frame?.IsKey ?? false;
        return frame;
    }

    // ── Screen configuration presentation ────────────────────────────────

    /// <summary>Starts waiting for the viewer to show the first frame of a new screen configuration.</summary>
    private void ArmScreenConfigurationPresentation(long configurationVersion)
    {
        Interlocked.Exchange(ref _pendingScreenPresentationRtpTimestamp, 0u);
        Interlocked.Exchange(ref _pendingScreenPresentationStartedTick, Environment.TickCount64);
        Interlocked.Exchange(ref _pendingScreenPresentationVersion, configurationVersion);
    }

    /// <summary>The first keyframe sent after the switch carries the new configuration.</summary>
    private void TryBindScreenConfigurationPresentation(uint rtpTimestamp, bool isKeyframe)
    {
        if (!isKeyframe || Interlocked.Read(ref _pendingScreenPresentationVersion) == 0) return;
        Interlocked.CompareExchange(ref _pendingScreenPresentationRtpTimestamp, rtpTimestamp, 0u);
    }

    private void CompleteScreenConfigurationPresentation(uint renderedRtpTimestamp)
    {
        uint bound = Volatile.Read(ref _pendingScreenPresentationRtpTimestamp);
        if (bound == 0 || !InputRenderCorrelationPolicy.IsRtpAtOrAfter(renderedRtpTimestamp, bound)) return;
        if (Interlocked.CompareExchange(ref _pendingScreenPresentationRtpTimestamp, 0u, bound) != bound) return;
        long version = Interlocked.Exchange(ref _pendingScreenPresentationVersion, 0);
        long elapsed = Math.Max(0L, Environment.TickCount64 - Interlocked.Read(ref _pendingScreenPresentationStartedTick));
        Interlocked.Increment(ref _screenPresentationsConfirmed);
        _qualityTelemetry.Event("screen_config_presented",
            $"config_version={version} rtp_ts={bound} rendered_rtp_ts={renderedRtpTimestamp} elapsed_ms={elapsed}");
    }

    // ── Input-to-render correlation ──────────────────────────────────────

    /// <summary>
    /// Binds the applied inputs still waiting for a frame to the frame just sent, when it was
    /// captured after they were applied, and tells the viewer which frame shows them
    /// (input_frame_bound). Inputs waiting longer than the policy allows expire.
    /// </summary>
    private void BindPendingInputRenderCorrelations(uint rtpTimestamp, long frameCaptureTicks)
    {
        long now = Stopwatch.GetTimestamp();
        long captureTicks = frameCaptureTicks > 0 ? frameCaptureTicks : now;
        List<InputRenderCandidate>? bound = null;
        lock (_inputRenderLock)
        {
            for (int i = _pendingInputRender.Count - 1; i >= 0; i--)
            {
                var candidate = _pendingInputRender[i];
                if (InputRenderCorrelationPolicy.CanBindToFrame(candidate.AppliedTicks, captureTicks, now, Stopwatch.Frequency))
                {
                    (bound ??= new()).Add(candidate with { FrameCaptureTicks = captureTicks });
                    _pendingInputRender.RemoveAt(i);
                }
                else if ((now - candidate.AppliedTicks) * 1000.0 / Stopwatch.Frequency > InputRenderCorrelationPolicy.MaximumPendingAgeMs)
                {
                    _pendingInputRender.RemoveAt(i);
                    Interlocked.Increment(ref _inputRenderExpired);
                }
            }
        }
        // Bound inputs whose frame was never reported rendered expire the same way.
        foreach (var entry in _inputRenderByRtp)
        {
            if (entry.Value.Length == 0 ||
                (now - entry.Value[0].AppliedTicks) * 1000.0 / Stopwatch.Frequency <= InputRenderCorrelationPolicy.MaximumPendingAgeMs ||
                !_inputRenderByRtp.TryRemove(entry.Key, out var stale))
                continue;
            foreach (var candidate in stale)
                if (_inputRenderBySequence.TryRemove(candidate.Sequence, out _))
                    Interlocked.Increment(ref _inputRenderExpired);
        }
        if (bound == null) return;
        _inputRenderByRtp[rtpTimestamp] = bound.ToArray();
        foreach (var candidate in bound)
        {
            _inputRenderBySequence[candidate.Sequence] = candidate;
            Interlocked.Increment(ref _inputRenderBound);
            double applyToCaptureMs = Math.Max(0.0, (candidate.FrameCaptureTicks - candidate.AppliedTicks) * 1000.0 / Stopwatch.Frequency);
            _peer.SendInputJson(new
            {
                type = "input_frame_bound",
                input_seq = candidate.Sequence,
                frame_rtp_ts = rtpTimestamp,
                apply_to_capture_ms = applyToCaptureMs
            });
        }
    }

    /// <summary>
    /// A rendered frame at or after a bound frame completes its inputs: the host's apply-to-render
    /// time is recorded and sent to the viewer (input_rendered).
    /// </summary>
    private void CompleteInputRenderCorrelations(uint renderedRtpTimestamp)
    {
        long now = Stopwatch.GetTimestamp();
        foreach (var entry in _inputRenderByRtp)
        {
            if (!InputRenderCorrelationPolicy.IsRtpAtOrAfter(renderedRtpTimestamp, entry.Key) ||
                !_inputRenderByRtp.TryRemove(entry.Key, out var candidates))
                continue;
            foreach (var candidate in candidates)
            {
                // The viewer's own acknowledgement may have completed it first.
                if (!_inputRenderBySequence.TryRemove(candidate.Sequence, out _)) continue;
                double applyToRenderMs = Math.Max(0.0, (now - candidate.AppliedTicks) * 1000.0 / Stopwatch.Frequency);
                double applyToCaptureMs = Math.Max(0.0, (candidate.FrameCaptureTicks - candidate.AppliedTicks) * 1000.0 / Stopwatch.Frequency);
                _inputApplyToRenderLatency.Add(applyToRenderMs);
                Interlocked.Increment(ref _inputRenderCompleted);
                _peer.SendInputJson(new
                {
                    type = "input_rendered",
                    input_seq = candidate.Sequence,
                    action = candidate.Action,
                    apply_to_capture_ms = applyToCaptureMs,
                    host_apply_to_render_ack_ms = applyToRenderMs,
                    frame_rtp_ts = entry.Key,
                    rendered_rtp_ts = renderedRtpTimestamp
                });
            }
        }
    }

    /// <summary>The viewer's measure of one input's press-to-present time (input_rendered_ack).</summary>
    private void HandleInputRenderedAck(JsonElement root)
    {
        if (_disposed != 0) return;
        try
        {
            if (!root.TryGetProperty("input_seq", out var seqEl) || !seqEl.TryGetInt64(out long seq) || seq <= 0)
                return;
            double totalMs = GetDouble(root, "total_ms");
            string action = root.TryGetProperty("action", out var actionEl) && actionEl.ValueKind == JsonValueKind.String
                ? actionEl.GetString() ?? "unknown"
                : "unknown";
            // Whichever side completes first counts it; the host's rendered ack may already have.
            if (_inputRenderBySequence.TryRemove(seq, out var candidate))
            {
                double applyToRenderMs = Math.Max(0.0, (Stopwatch.GetTimestamp() - candidate.AppliedTicks) * 1000.0 / Stopwatch.Frequency);
                _inputApplyToRenderLatency.Add(applyToRenderMs);
                Interlocked.Increment(ref _inputRenderCompleted);
            }
            _qualityTelemetry.Event("input_rendered_ack",
                $"seq={seq} action={action.Replace(' ', '_')} total_ms={SessionQualityTelemetry.F(totalMs, "F1")} " +
                $"apply_to_capture_ms={SessionQualityTelemetry.F(GetDouble(root, "apply_to_capture_ms"), "F1")}");
        }
        catch (InvalidOperationException ex) { Log("HandleInputRenderedAck value ERR: " + ex.Message); }
    }

    // ── Remote input ─────────────────────────────────────────────────────

    /// <summary>
    /// Applies one viewer input through the input agent. Pointer positions arrive in the viewer's
    /// source-size frame (vw x vh) and are mapped onto the captured monitor. A retried input_seq
    /// gets its cached acknowledgement again instead of being applied twice; a move older than the
    /// pointer order is dropped as coalesced. High actions are acknowledged (input_ack) when the
    /// viewer asks for it. A left press, and a move while it is held, publish the window-drag hint.
    /// </summary>
    private void HandleRemoteInputCore(JsonElement root)
    {
        if (_disposed != 0) return;
        long receivedTicks = Stopwatch.GetTimestamp();
        string action;
        long seq;
        int x, y, vw, vh, delta, vk;
        bool ackRequested, orderedMove;
        double viewerQueueMs;
        try
        {
            if (!root.TryGetProperty("action", out var actionEl) || actionEl.ValueKind != JsonValueKind.String)
                return;
            action = actionEl.GetString() ?? string.Empty;
            if (action.Length == 0) return;
            seq = GetInt64(root, "input_seq");
            x = GetInt32(root, "x");
            y = GetInt32(root, "y");
            vw = GetInt32(root, "vw");
            vh = GetInt32(root, "vh");
            delta = GetInt32(root, "delta");
            vk = GetInt32(root, "vk");
            ackRequested = GetInt32(root, "ack_requested") == 1;
            orderedMove = root.TryGetProperty("ordered_move", out var om) && om.ValueKind == JsonValueKind.True;
            viewerQueueMs = GetDouble(root, "viewer_queue_ms");
        }
        catch (InvalidOperationException ex)
        {
            Log("HandleRemoteInput value ERR: " + ex.Message);
            return;
        }
        Interlocked.Increment(ref _inputEventsReceived);

        // A retry of an input already applied gets the same answer again.
        if (seq > 0 && !_recentInputSequences.TryAdd(seq, 0))
        {
            if (ackRequested && _recentInputAcks.TryGetValue(seq, out var cached))
                SendInputAck(seq, cached);
            return;
        }
        TrimRecentInputs(seq);

        if (!AllowInboundInput(action))
        {
            Interlocked.Increment(ref _inputRateDropped);
            return;
        }

        bool isMove = action == "move";
        bool accepted;
        lock (_pressedInputLock)
        {
            if (isMove) accepted = _pointerOrder.AcceptMove(seq, orderedMove);
            else
            {
                _pointerOrder.ObserveHigh(action, seq);
                accepted = true;
            }
        }
        if (!accepted)
        {
            Interlocked.Increment(ref _inputHostCoalesced);
            if (ackRequested)
                SendInputAck(seq, new CachedInputAck(action, false, "coalesced", viewerQueueMs, 0, 0, 0));
            return;
        }

        // Pointer positions are scaled from the viewer's frame onto the captured monitor.
        int ax = x, ay = y;
        if (InputPointerOrderState.IsPointerAction(action))
        {
            var (offsetX, offsetY) = _capture.ScreenOffset();
            var (sourceWidth, sourceHeight) = _capture.ScreenSize();
            ax = offsetX + (vw > 0 ? (int)Math.Round(x * (double)sourceWidth / vw) : x);
            ay = offsetY + (vh > 0 ? (int)Math.Round(y * (double)sourceHeight / vh) : y);
        }
        byte key = (byte)Math.Clamp(vk, 0, 255);
        long version = TrackRemoteInput(action, key, ax, ay);

        // Keys carry their virtual-key code as the agent's first argument, scrolls their delta last.
        InputService.InputApplyTelemetry result = action switch
        {
            "key_down" or "key_up" => InputService.ApplyRemoteInput(action, key),
            "scroll" => InputService.ApplyRemoteInput(action, ax, ay, delta),
            _ => InputService.ApplyRemoteInput(action, ax, ay),
        };
        long appliedTicks = Stopwatch.GetTimestamp();
        double hostQueueMs = Math.Max(0.0, (appliedTicks - receivedTicks) * 1000.0 / Stopwatch.Frequency - result.AgentMs);
        _inputHostQueueLatency.Add(hostQueueMs);
        _inputAgentLatency.Add(result.AgentMs);
        if (!result.Applied) Interlocked.Increment(ref _inputApplyFailures);
        if (IsStatefulRemoteInput(action))
            ReconcileTrackedInputAfterApply(action, key, version, result);

        if (result.Applied && InputRenderCorrelationPolicy.ShouldCorrelate(action, seq))
        {
            lock (_inputRenderLock)
            {
                _pendingInputRender.Add(new InputRenderCandidate(seq, action, appliedTicks));
                // The oldest waiting input gives way when the list is full.
                while (_pendingInputRender.Count > InputRenderCorrelationPolicy.MaximumPendingCommands)
                {
                    _pendingInputRender.RemoveAt(0);
                    Interlocked.Increment(ref _inputRenderExpired);
                }
            }
        }

        if (action == "left_down") PublishWindowDragHint(ax, ay, force: true);
        else if (isMove && orderedMove) PublishWindowDragHint(ax, ay, force: false);

        if (ackRequested)
        {
            var ack = new CachedInputAck(action, result.Applied, result.Reply, viewerQueueMs, hostQueueMs, result.AgentMs, 0);
            if (seq > 0) _recentInputAcks[seq] = ack;
            SendInputAck(seq, ack);
        }
    }

    private void SendInputAck(long seq, CachedInputAck ack)
    {
        Interlocked.Increment(ref _inputAcksSent);
        _peer.SendInputJson(new
        {
            type = "input_ack",
            input_seq = seq,
            action = ack.Action,
            applied = ack.Applied,
            reply = ack.Reply,
            viewer_queue_ms = ack.ViewerQueueMs,
            host_queue_ms = ack.HostQueueMs,
            agent_ms = ack.AgentMs,
            high_queue_depth = ack.HighQueueDepth
        });
    }

    /// <summary>Keeps the retry caches to the last 512 sequences.</summary>
    private void TrimRecentInputs(long latestSeq)
    {
        const int Window = 512;
        if (_recentInputSequences.Count <= Window) return;
        foreach (var old in _recentInputSequences.Keys)
        {
            if (old > latestSeq - Window) continue;
            _recentInputSequences.TryRemove(old, out _);
            _recentInputAcks.TryRemove(old, out _);
        }
    }

    // ── Watchdogs and disconnect ─────────────────────────────────────────

    /// <summary>
    /// Once a second feeds the controller what was sent and what the feedback reported, applies its
    /// decision to encoder and pacer, restarts adaptation after a transport recovery (a new peer
    /// epoch, or the transport back after a loss) and, once the route proves clean, allows the
    /// one startup visual refinement.
    /// </summary>
    private async Task FeedbackWatchdogLoop(CancellationToken ct)
    {
        var window = Stopwatch.StartNew();
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);
                if (_disposed != 0) return;
                int epoch = _peer.CurrentSessionEpoch;
                bool established = _peer.IsEstablished;
                bool wasEstablished = _lastTransportEstablished;
                _lastTransportEstablished = established;
                if (!established)
                {
                    window.Restart();
                    continue;
                }
                if (epoch != _lastAdaptivePeerEpoch || !wasEstablished)
                {
                    ResetNetworkAdaptationAfterTransportRecovery(epoch);
                    window.Restart();
                    continue;
                }

                double seconds = Math.Max(0.001, window.Elapsed.TotalSeconds);
                window.Restart();
                long sentBytes = Interlocked.Exchange(ref _adaptiveBytesSent, 0);
                long sentFrames = Interlocked.Exchange(ref _adaptiveFramesSent, 0);
                long now = Environment.TickCount64;
                long lastFeedback = Interlocked.Read(ref _lastNetworkFeedbackTick);
                bool feedbackFresh = Volatile.Read(ref _networkFeedbackSeen) != 0 && lastFeedback > 0 &&
                    now - lastFeedback <= RealtimeNetworkController.FeedbackTimeoutMs;
                bool twccFresh = feedbackFresh && Volatile.Read(ref _latestTwccReceivedCount) + Volatile.Read(ref _latestTwccLostCount) > 0;
                bool visualHealthKnown = Interlocked.Read(ref _visualProbeResults) > 0;
                bool visualHealthGood = visualHealthKnown &&
                    !TelemetryHealthPolicy.IsRecent(now, Interlocked.Read(ref _lastVisualFailureTick), 30_000) &&
                    !TelemetryHealthPolicy.IsRecent(now, Interlocked.Read(ref _lastVisualTimeoutTick), 30_000);
                long renderedAcks = Interlocked.Read(ref _videoRenderedAcksReceived);
                long renderedAckTick = Interlocked.Read(ref _lastVideoRenderedAckTick);
                long renderedAckAge = renderedAckTick > 0 ? Math.Max(0L, now - renderedAckTick) : -1;
                long readyAgeUs = Interlocked.Exchange(ref _readyEncodedWindowMaxAgeUs, 0);
                Interlocked.Exchange(ref _controllerReadyEncodedAgeUs, readyAgeUs);
                double pacerMs = _peer.VideoPacerQueueDelayMs;
                var activity = _capture.CurrentActivity;

                // The capture reports no raw-frame replacement count or changed-area fraction, so
                // both go in as zero.
                var sample = new AdaptiveSessionSample(
                    NowMs: now,
                    WindowSeconds: seconds,
                    SentBytes: sentBytes,
                    SentFrames: sentFrames,
                    EncodedFps: _capture.LastEncodedFps,
                    WorkerCapacityFps: _capture.SmoothedWorkerCapacityFps,
                    MaximumFps: _capture.MaximumFps,
                    Activity: activity,
                    FeedbackAvailable: feedbackFresh,
                    RttMs: Volatile.Read(ref _latestNetworkRttMs),
                    LossFraction: Volatile.Read(ref _latestNetworkLossFraction),
                    PacerQueueMs: pacerMs,
                    AsyncRawReplacements: 0,
                    TwccFeedbackAvailable: twccFresh,
                    TwccLossFraction: Volatile.Read(ref _latestTwccLossFraction),
                    VisualHealthKnown: visualHealthKnown,
                    VisualHealthGood: visualHealthGood,
                    ChangedFraction: 0,
                    ConfirmedBitrateBps: Volatile.Read(ref _latestTwccConfirmedBitrateBps),
                    BytesInFlight: Interlocked.Read(ref _latestTwccBytesInFlight),
                    OneWayQueueDelayMs: Volatile.Read(ref _latestTwccOneWayQueueDelayMs),
                    PacerQueuedBytes: _peer.VideoPacerQueuedBytes,
                    SourceChangeFps: _capture.LastSourceChangeFps,
                    PrePacketizationDeadlineDrops: _peer.VideoDeadlineDrops,
                    ReadyEncodedFrameAgeMs: readyAgeUs / 1000.0,
                    ReadyEncodedReanchors: Interlocked.Read(ref _readyEncodedReanchors),
                    AdmissionSkips: Interlocked.Read(ref _videoAdmissionSkips),
                    EstimatedFrameBytes: EffectiveNormalFrameAdmissionEstimateBytes(),
                    RenderedAckFresh: VisualRefinementHealthPolicy.HasFreshDeliveryEvidence(false, renderedAcks, renderedAckAge));

                AdaptiveSessionDecision decision;
                lock (_controllerLock) decision = _sessionController.Observe(sample);
                lock (_adaptiveDecisionLock)
                {
                    _lastAdaptiveDecision = decision;
                    _lastAdaptiveDecisionTick = now;
                }
                int demandBps = (int)Math.Min(int.MaxValue, sentBytes * 8 / seconds);
                Volatile.Write(ref _latestSceneDemandBps, demandBps);
                Volatile.Write(ref _latestSceneAverageFrameBytes, sentFrames > 0 ? (int)(sentBytes / sentFrames) : 0);
                int network = Volatile.Read(ref _currentBitrate);
                Volatile.Write(ref _latestBandwidthEfficiencyPercent, network > 0 ? demandBps * 100.0 / network : 0.0);
                ApplyUnifiedMediaTargets(decision, "feedback");

                var visual = _visualRefinementHealth.Observe(
                    VisualRefinementHealthPolicy.HasFreshDeliveryEvidence(feedbackFresh, renderedAcks, renderedAckAge),
                    decision.ControlLossFraction, pacerMs, decision.QueueDelayMs,
                    decision.ModeratePressure, decision.SeverePressure, visualHealthKnown, visualHealthGood);
                if (visual.Ready)
                    TryRequestStartupVisualRefinement(now, feedbackFresh, decision.ControlLossFraction, pacerMs,
                        decision.QueueDelayMs, activity, visualHealthKnown, visualHealthGood);
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex) { Log("FeedbackWatchdog ERR: " + ex.Message); }
    }

    /// <summary>
    /// Until the viewer has decoded video, checks once a second that frames are going out: a stall
    /// first asks for a recovery frame, and a longer one (or a stream loop that has exited) ends
    /// the session so the viewer reconnects to a fresh one. After the viewer's video_ok the stream
    /// loop's own stall watchdog takes over, as a static screen then legitimately sends nothing.
    /// </summary>
    private async Task HostMediaProgressWatchdogLoop(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && !_viewerDecodedOk)
            {
                await Task.Delay(1000, ct).ConfigureAwait(false);
                if (_disposed != 0) return;
                long now = Environment.TickCount64;
                var action = _hostMediaProgressPolicy.Observe(new HostMediaProgressSample(
                    now,
                    Math.Max(0L, now - _sessionStartedTick),
                    _peer.IsEstablished,
                    Volatile.Read(ref _viewerVideoPaused),
                    Volatile.Read(ref _streamLoopExited) != 0,
                    Interlocked.Read(ref _totalFramesSent)));
                if (action == HostMediaProgressAction.None) continue;
                long stalledMs = _hostMediaProgressPolicy.StalledForMs(now);
                if (action == HostMediaProgressAction.RequestRecoveryFrame)
                {
                    Interlocked.Increment(ref _hostMediaRecoveryRequests);
                    _qualityTelemetry.Event("host_media_recovery", $"stalled_ms={stalledMs} frames_sent={Interlocked.Read(ref _totalFramesSent)}");
                    RecoverMediaStartup();
                    continue;
                }
                Interlocked.Increment(ref _hostMediaForcedReconnects);
                _qualityTelemetry.Event("host_media_forced_reconnect",
                    $"stalled_ms={stalledMs} stream_loop_exited={Volatile.Read(ref _streamLoopExited)}");
                Log($"Host media made no progress for {stalledMs}ms - ending the session for a fresh one");
                _peer.NotifyPeerDisconnected($"host media no progress {stalledMs}ms", _sessionEpoch);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex) { Log("HostMediaProgressWatchdog ERR: " + ex.Message); }
    }

    /// <summary>
    /// The viewer is gone: keys and buttons it left held are released so none stays pressed on
    /// this desktop, and the stream loop is woken to see the state.
    /// </summary>
    private void OnPeerDisconnected()
    {
        if (_disposed != 0) return;
        Log("HostSession: peer disconnected - releasing held input");
        _qualityTelemetry.Event("peer_disconnected", $"epoch={_sessionEpoch} frames_sent={Interlocked.Read(ref _totalFramesSent)}");
        _ = Task.Run(() =>
        {
            try { ReleaseTrackedInput(); }
            catch (Exception ex) { Log("Release input on disconnect ERR: " + ex.Message); }
        });
        try { _inputSignal.Set(); } catch (ObjectDisposedException) { }
    }
}
