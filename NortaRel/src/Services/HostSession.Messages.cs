using System.Text;
using System.Text.Json;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Views;

namespace NortaRel.Services;

internal sealed partial class HostSession : IDisposable
{
    private void HandleClientInfo(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // A capability counts only when its value is JSON true; a string "true" or the number
            // 1 does not.
            bool supportsProbes = root.TryGetProperty("visual_probe_v1", out var p)
                                  && p.ValueKind == JsonValueKind.True;
            bool supportsAck = root.TryGetProperty("idr_decode_ack_v1", out var a)
                               && a.ValueKind == JsonValueKind.True;
            bool capacityProtocol = root.TryGetProperty("viewer_capacity_v1", out var c)
                                    && c.ValueKind == JsonValueKind.True;
            bool directTcpProtocol = root.TryGetProperty("direct_tcp_v1", out var v4)
                                     && v4.ValueKind == JsonValueKind.True;
            bool captureRecoveryProtocol = root.TryGetProperty("capture_recovery_v1", out var capRec)
                                           && capRec.ValueKind == JsonValueKind.True;
            bool bindingProtocol = root.TryGetProperty("direct_tcp_v2", out var v2)
                                   && v2.ValueKind == JsonValueKind.Object;
            bool videoStreamProtocol = root.TryGetProperty("video_stream_v1", out var streamDescriptor)
                                       && streamDescriptor.ValueKind == JsonValueKind.Object;
            string streamMismatch = "none";
            // The out value is only assigned when a descriptor was sent, so the initial value
            // "none" is kept when there is none.
            bool streamValid = !videoStreamProtocol ||
                               VideoDescriptorMatchesContract(streamDescriptor, out streamMismatch);
            // RTX is enabled only when local policy allows it and the viewer also declares it.
            bool rtx = SafeVideoFeaturePolicy.RtxEnabled
                       && root.TryGetProperty("rtx_v1", out var rtxAck)
                       && rtxAck.ValueKind == JsonValueKind.True;
            Volatile.Write(ref _viewerSupportsVisualProbes, supportsProbes);
            Volatile.Write(ref _viewerSupportsIdrDecodeAck, supportsAck);
            Volatile.Write(ref _viewerSupportsRtx, rtx);
            _peer.SetRemoteRtxCapability(rtx);
            ReportVideoPipelineTelemetry("capabilities_negotiated");
            // A contract mismatch is reported to the viewer, but the rest of the message is still
            // processed.
            if (videoStreamProtocol && !streamValid)
            {
                _qualityTelemetry.Event(
                    "viewer_capability_mismatch",
                    $"field={streamMismatch} expected_contract=1");
                _peer.SendJsonAsync(new
                {
                    type = "protocol_error",
                    code = "video_contract_mismatch",
                    field = streamMismatch,
                    expective = BuildInfo.Version
                });
            }

            var appVersion = root.TryGetProperty("app_version", out var av) && av.ValueKind == JsonValueKind.String
                ? av.GetString() ?? "unknown"
                : "unknown";
            // Spaces are replaced in free-text values so every key=value pair in the event stays a
            // single token.
            _qualityTelemetry.Event(
                "viewer_capabilities",
                $"app_version={appVersion.Replace(' ', '_')} visual_probe_v1={(supportsProbes ? 1 : 0)} " +
                $"idr_decode_ack_v1={(supportsAck ? 1 : 0)} viewer_capacity_v1={(capacityProtocol ? 1 : 0)} " +
                $"direct_tcp_v1={(directTcpProtocol ? 1 : 0)} direct_tcp_v2={(bindingProtocol ? 1 : 0)} " +
                $"capture_recovery_v1={(captureRecoveryProtocol ? 1 : 0)} " +
                $"video_stream_v1={(videoStreamProtocol ? 1 : 0)} video_stream_valid={(streamValid ? 1 : 0)} " +
                $"rtx_v1={(rtx ? 1 : 0)}");

            if (root.TryGetProperty("hostname", out var h) && h.ValueKind == JsonValueKind.String)
            {
                string name = h.GetString()!;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    _viewerHostname = name;
                    Log($"Viewer hostname: {name}");

                    // The chat window is updated on the UI dispatcher, and only if one already
                    // exists; a window opened later takes its header from the stored hostname.
                    var disp = System.Windows.Application.Current?.Dispatcher;
                    if (disp != null && _chatWindow != null)
                    {
                        try
                        {
                            disp.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    _chatWindow?.SetHeaderText(
                                        string.Format(Strings.ViewerConnectedTo, name));
                                }
                                catch (InvalidOperationException)
                                {
                                }
                            }));
                        }
                        catch (TaskCanceledException)
                        {
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
            }
        }
        catch (KeyNotFoundException ex) { Log($"HandleClientInfo missing prop: {ex.Message}"); }
        catch (JsonException ex) { Log($"HandleClientInfo json ERR: {ex.Message}"); }
    }

    private void OpenChatWindowIfNeeded()
    {
        if (_disposed != 0 || _chat == null)
        {
            return;
        }

        try
        {
            if (_chatWindow == null)
            {
                string header = !string.IsNullOrWhiteSpace(_viewerHostname)
                    ? string.Format(Strings.ViewerConnectedTo, _viewerHostname)
                    : Strings.ChatLive;

                _chatWindow = new Views.ChatWindow(_chat, header);

                try
                {
                    var wa = System.Windows.SystemParameters.WorkArea;
                    // Places the window 20 px in from the work area's bottom-right corner, e.g.
                    // right edge 1920 and width 360 give Left 1540.
                    _chatWindow.Left = wa.Right - _chatWindow.Width - 20;
                    _chatWindow.Top = wa.Bottom - _chatWindow.Height - 20;
                }
                catch (InvalidOperationException)
                {
                }
            }

            // An existing window is reused; it is shown only when hidden and is always activated.
            if (!_chatWindow.IsVisible)
            {
                _chatWindow.Show();
            }

            try
            {
                _chatWindow.Activate();
            }
            catch (InvalidOperationException)
            {
            }
        }
        catch (InvalidOperationException ex)
        {
            Log($"OpenChat host ERR: {ex.Message}");
        }
    }

    private void HandleBye(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        Log("Received bye from viewer");
        // The session epoch is passed along so the disconnect is tied to this session.
        _peer.NotifyPeerDisconnected("bye from viewer", _sessionEpoch);
    }

    private void HandleVideoSafeMode(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        string reason = "viewer_startup_watchdog";
        try
        {
            if (root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
            {
                string v = r.GetString();
                if (!string.IsNullOrWhiteSpace(v))
                {
                    reason = v;
                }
            }
        }
        catch (InvalidOperationException)
        {
        }

        int? wire = null;
        try
        {
            if (root.TryGetProperty("mask", out var c) && c.TryGetInt32(out int value))
            {
                wire = value;
            }
        }
        catch (InvalidOperationException) { }

        SessionVideoFallbackComponents components = SessionVideoFallbackProfile.FromWire(wire);
        long sessionAgeMs = Math.Max(0L, Environment.TickCount64 - _sessionStartedTick);
        // During the first 8000 ms of a session a runtime stall report only gets a keyframe; e.g.
        // a stall report at 5000 ms changes no fallback state.
        bool earlyRuntimeStallNoise = sessionAgeMs < 8000L &&
                                     (reason.Contains("runtime_video_stall", StringComparison.OrdinalIgnoreCase) ||
                                      reason.Contains("repeated_runtime_video_stall", StringComparison.OrdinalIgnoreCase));
        if (earlyRuntimeStallNoise)
        {
            _qualityTelemetry.Event(
                "video_safe_mode_ignored",
                $"reason={reason.Replace(' ', '_')} session_age_ms={sessionAgeMs} " +
                $"frames_sent={Interlocked.Read(ref _totalFramesSent)} grace_ms=8000");
            Log($"SESSION VIDEO FALLBACK ignored (grace) reason={reason} " +
                $"age={sessionAgeMs}ms frames={Interlocked.Read(ref _totalFramesSent)}");
            // A keyframe request is the only action taken for an ignored report.
            _capture.RequestKeyframe(rotateProbe: false, forceProbe: false, forceVerification: false);
            _inputSignal.Set();
            return;
        }

        // The mask only accumulates bits here; bits are cleared only by a restore message.
        Interlocked.Or(ref _remoteSessionVideoFallbackMask, (int)components);
        _peer.EnterSessionVideoFallback(components, reason);
        _capture.EnterSessionVideoFallback(components, reason);
        _capture.RequestKeyframe(rotateProbe: false, forceProbe: false, forceVerification: false);
        _inputSignal.Set();

        string profile = SessionVideoFallbackProfile.Describe(components);
        _qualityTelemetry.Event(
            "video_safe_mode_received",
            $"reason={reason.Replace(' ', '_')} profile={profile} mask={(int)components} " +
            $"session_safe=1 persistent={(SafeVideoFeaturePolicy.IsSafeMode ? 1 : 0)} " +
            $"policy={SafeVideoFeaturePolicy.Summary.Replace(' ', '_')}");
        Log($"SESSION VIDEO FALLBACK received profile={profile} reason={reason}");
        ReportVideoPipelineTelemetry("safe_mode", reason);
    }

    private void HandleVideoFallbackRestore(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        string reason = "viewer_healthy_restore";
        try
        {
            if (root.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String)
            {
                string value = r.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    reason = value;
                }
            }
        }
        catch (InvalidOperationException)
        {
        }

        // With no usable mask field, the restore covers the ProductionSafe profile.
        SessionVideoFallbackComponents completed = SessionVideoFallbackComponents.ProductionSafe;
        try
        {
            if (root.TryGetProperty("mask", out var c) && c.TryGetInt32(out int value))
            {
                completed = SessionVideoFallbackProfile.Normalize(value);
            }
        }
        catch (InvalidOperationException)
        {
        }

        // A restore that normalizes to no components changes nothing and emits no telemetry.
        if (completed == SessionVideoFallbackComponents.None)
        {
            return;
        }

        // Clears just the restored bits, e.g. a mask of 7 with completed 2 leaves 5.
        Interlocked.And(ref _remoteSessionVideoFallbackMask, ~(int)completed);
        _peer.LeaveSessionVideoFallback(completed, reason);
        _capture.LeaveSessionVideoFallback(completed, reason);
        _capture.RequestKeyframe(rotateProbe: false, forceProbe: false, forceVerification: false);
        _inputSignal.Set();

        string profile = SessionVideoFallbackProfile.Describe(completed);
        _qualityTelemetry.Event(
            "video_fallback_restore_received",
            $"reason={reason.Replace(' ', '_')} profile={profile} mask={(int)completed} " +
            $"remaining={Volatile.Read(ref _remoteSessionVideoFallbackMask)}");
        Log($"SESSION VIDEO FALLBACK restore received profile={profile} reason={reason}");
        ReportVideoPipelineTelemetry("fallback_restore");
    }

    private void HandleVideoKeyframeRequest(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            string reason = root.TryGetProperty("reason", out var r)
                ? (r.GetString() ?? "viewer_control_channel")
                : "viewer_control_channel";
            // stalled_ms is -1 when it is absent or not a 64-bit integer.
            long stalledMs = root.TryGetProperty("stalled_ms", out var s) && s.TryGetInt64(out long value)
                ? value
                : -1L;
            Log($"Keyframe pedido pelo canal de controle: reason={reason} stalled_ms={stalledMs}");
            _qualityTelemetry.Event("keyframe_request_via_control", $"reason={reason.Replace(' ', '_')} stalled_ms={stalledMs}");
            ReportVideoPipelineTelemetry("idr_state", "control_channel_" + reason, stage: "keyframe_request_via_control");
            OnKeyframeRequested();
        }
        catch (InvalidOperationException ex)
        {
            Log($"HandleVideoKeyframeRequest ERR: {ex.Message}");
        }
        catch (Exception ex)
        {
            Log($"HandleVideoKeyframeRequest ERR: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private void HandleVideoProducerRecovery(JsonElement root)
    {
        long now = Environment.TickCount64;
        // The compare-exchange must stay last in this chain: the earlier conditions short-circuit
        // it, so the in-flight flag is only taken when nothing else will return, and the task's
        // finally block is its only release.
        if (_disposed != 0 || _peer.CurrentSessionEpoch != _sessionEpoch ||
            Volatile.Read(ref _viewerVideoPaused) ||
            now - Interlocked.Read(ref _lastProducerRecoveryTick) < 3000 ||
            Interlocked.CompareExchange(ref _producerRecoveryInFlight, 1, 0) != 0)
        {
            return;
        }

        // The tick is stamped before the task runs, so requests within 3000 ms are dropped even
        // when this attempt fails.
        Interlocked.Exchange(ref _lastProducerRecoveryTick, now);
        _ = Task.Run(() =>
        {
            try
            {
                // State is checked again inside the task, because the session may have ended,
                // changed epoch or paused between queuing and running.
                if (_disposed != 0 || !_peer.IsEstablished || _peer.CurrentSessionEpoch != _sessionEpoch ||
                    Volatile.Read(ref _viewerVideoPaused))
                {
                    return;
                }

                long txAge = _peer.GetVideoTransportDiagnosticSnapshot().TxLastFrameAgeMs;
                bool reinitialize = VideoProducerRecoveryPolicy.ShouldReinitialize(
                    txAge,
                    Volatile.Read(ref _viewerVideoPaused));
                if (reinitialize)
                {
                    _capture.TryRecoverCaptureStall("viewer_runtime_video_silent");
                }
                // Always send a final clean IDR. A recovery keyframe may itself be lost.
                if (reinitialize)
                {
                    _capture.RequestKeyframe(rotateProbe: true, forceProbe: false, forceVerification: false);
                }
                else
                {
                    OnKeyframeRequested();
                }

                _inputSignal.Set();
                _peer.ReportConnectionRecovery(
                    "video_recovery_result",
                    $"action=producer_recovery tx_frame_age_ms={txAge} reinitialized={(reinitialize ? 1 : 0)}");
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException ex)
            {
                Log($"Video producer recovery ERR: {ex.Message}");
                _peer.ReportConnectionRecovery("video_recovery_result", "result=recovery_failed");
            }
            finally
            {
                Interlocked.Exchange(ref _producerRecoveryInFlight, 0);
            }
        });
    }

    private void HandleVideoStartupRecovery(JsonElement root)
    {
        if (_disposed != 0 || _viewerDecodedOk)
        {
            return;
        }

        string reason = root.TryGetProperty("reason", out var r)
            ? (r.GetString() ?? "viewer_startup_recovery")
            : "viewer_startup_recovery";
        // Only one startup recovery runs at a time; extra requests are dropped, and the flag is
        // cleared in the task's finally block.
        if (Interlocked.CompareExchange(ref _startupCaptureRecoveryInFlight, 1, 0) != 0)
        {
            return;
        }

        _qualityTelemetry.Event("viewer_startup_recovery_received", $"reason={reason.Replace(' ', '_')} established={(_peer.IsEstablished ? 1 : 0)}");
        Log($"Viewer startup video recovery requested: {reason}");
        _inputSignal.Set();
        _ = Task.Run(() =>
        {
            try
            {
                // Rechecked because the viewer may have decoded a frame, or the session may have
                // closed, before the task ran.
                if (_disposed != 0 || !_peer.IsEstablished || _viewerDecodedOk)
                {
                    return;
                }

                long startedAt = Interlocked.Read(ref _videoPipelineStartedTick);
                // Uptime is 0 until the pipeline start tick has been set.
                long uptimeMs = startedAt > 0L ? Math.Max(0L, Environment.TickCount64 - startedAt) : 0L;
                VideoTransportDiagnosticSnapshot diagnostics = _peer.GetVideoTransportDiagnosticSnapshot();
                if (StartupCaptureRecoveryPolicy.ShouldReinitialize(
                        _viewerDecodedOk,
                        _capture.IsDxgiAvailable,
                        uptimeMs,
                        Interlocked.Read(ref _totalFramesSent),
                        diagnostics.TxLastFrameAgeMs))
                {
                    _capture.TryReinitGdi("viewer_startup_no_rtp");
                    _capture.RequestKeyframe(rotateProbe: true, forceProbe: true, forceVerification: false);
                }
                else
                {
                    // RTP is already live. Do not discard a healthy DXGI session.
                    OnKeyframeRequested();
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException ex)
            {
                Log($"Viewer startup video recovery ERR: {ex.Message}");
            }
            finally
            {
                Interlocked.Exchange(ref _startupCaptureRecoveryInFlight, 0);
            }
        });
    }

    private void HandleVideoPause(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // A missing "paused" field means resume; a non-boolean value throws and is logged.
            bool paused = root.TryGetProperty("paused", out var p) && p.GetBoolean();
            Volatile.Write(ref _viewerVideoPaused, paused);
            Log($"video_pause received: paused={paused}");
            _qualityTelemetry.Event(paused ? "video_paused" : "video_resumed");
            _inputSignal.Set();
        }
        catch (InvalidOperationException ex)
        {
            Log($"HandleVideoPause state ERR: {ex.Message}");
        }
        catch (JsonException ex)
        {
            Log($"HandleVideoPause json: {ex.Message}");
        }
    }

    private void HandleAudioToggle(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // A missing "enabled" field disables audio capture.
            bool enabled = root.TryGetProperty("enabled", out var v) && v.GetBoolean();
            Log($"audio_toggle received: enabled={enabled}");

            if (enabled)
            {
                _peer.EnableAudioCapture(PeerService.AudioSourceMode.SystemPlusMic);
            }
            else
            {
                _peer.DisableAudioCapture();
            }
        }
        catch (KeyNotFoundException ex) { Log($"HandleAudioToggle missing prop: {ex.Message}"); }
        catch (JsonException ex) { Log($"HandleAudioToggle json: {ex.Message}"); }
        catch (InvalidOperationException ex) { Log($"HandleAudioToggle audio state ERR: {ex.Message}"); }
        catch (System.ComponentModel.Win32Exception ex) { Log($"HandleAudioToggle audio device Win32 ERR: {ex.Message}"); }
    }

    private void HandleSwitchMonitor(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        try
        {
            // A missing index throws KeyNotFoundException, a non-number throws
            // InvalidOperationException, and a value outside the Int32 range throws
            // FormatException; all are logged.
            int newIdx = root.GetProperty("index").GetInt32();
            Log($"HandleSwitchMonitor: idx={newIdx}");
            _capture.SwitchMonitor(newIdx);
            // SwitchMonitor re-elects a valid monitor; advertise the effective, not the
            // requested, index so the viewer button mirrors reality.
            SendMonitorList();
        }
        catch (KeyNotFoundException ex) { Log($"HandleSwitchMonitor missing prop: {ex.Message}"); }
        catch (JsonException ex) { Log($"HandleSwitchMonitor json: {ex.Message}"); }
        catch (InvalidOperationException ex) { Log($"HandleSwitchMonitor wrong type: {ex.Message}"); }
        catch (FormatException ex) { Log($"HandleSwitchMonitor parse: {ex.Message}"); }
    }

    private void SendScreenConfigIfChanged()
    {
        // Nothing is sent when the capture's configuration version matches the last one published.
        if (_capture.ScreenConfigurationVersion == Interlocked.Read(ref _lastPublishedScreenConfigurationVersion))
        {
            return;
        }

        SendScreenConfig();
    }

    private void SendScreenConfig()
    {
        (int sourceWidth, int sourceHeight) = _capture.ScreenSize();
        int encodedWidth = _capture.EncodedWidth;
        int encodedHeight = _capture.EncodedHeight;
        int encodedContentWidth = _capture.EncodedContentWidth;
        int encodedContentHeight = _capture.EncodedContentHeight;
        int encodedContentOffsetX = _capture.EncodedContentOffsetX;
        int encodedContentOffsetY = _capture.EncodedContentOffsetY;
        _qualityTelemetry.Event(
            "screen_config_sent",
            $"source={sourceWidth}x{sourceHeight} stream={encodedWidth}x{encodedHeight} " +
            $"content={encodedContentWidth}x{encodedContentHeight}+" +
            $"{encodedContentOffsetX}+{encodedContentOffsetY}");
        // width/height carry the same stream size as stream_width/stream_height; the content
        // rectangle is the part of the stream holding picture, e.g. content 1920x1080 at +0+0
        // inside a 1920x1088 stream. The viewer reads these snake_case names, as in the
        // protocol's other messages.
        _peer.SendJsonAsync(new
        {
            type = "screen_config",
            width = encodedWidth,
            height = encodedHeight,
            source_width = sourceWidth,
            source_height = sourceHeight,
            stream_width = encodedWidth,
            stream_height = encodedHeight,
            content_x = encodedContentOffsetX,
            content_y = encodedContentOffsetY,
            content_width = encodedContentWidth,
            content_height = encodedContentHeight,
            legacyViewers = true,
            configurationVersion = _capture.ScreenConfigurationVersion
        });
        Interlocked.Exchange(ref _lastPublishedScreenConfigurationVersion, _capture.ScreenConfigurationVersion);
    }

    private void SendMonitorList()
    {
        var monitors = _capture.GetMonitors();
        int idx = _capture.SelectedIndex;

        // Guard: se o índice selecionado estiver fora da lista, anunciamos
        // o monitor primário (ou o primeiro) ao viewer.
        if (monitors.Count > 0 && (idx < 0 || idx >= monitors.Count))
        {
            int primIdx = monitors.FindIndex(m => m.IsPrimary);
            // Falls back to the primary monitor, or index 0 when none is primary; an empty list
            // sends the index unchanged.
            idx = primIdx >= 0 ? primIdx : 0;
        }

        Log($"SendMonitorList: count={monitors.Count} current={idx}");
        _peer.SendJsonAsync(new
        {
            type = "monitor_list",
            currentIndex = idx,
            monitors = monitors.Select(m => new
            {
                index = m.Index,
                name = m.Name,
                width = m.Width,
                height = m.Height,
                primary = m.IsPrimary
            }).ToArray()
        });
    }

    private bool AllowInboundInput(string action)
    {
        if (action != "move")
        {
            return true;
        }

        long nowMs = Environment.TickCount64;
        lock (_pressedInputLock)
        {
            // A fixed one-second window: the counter restarts at the first move that comes 1000 ms
            // or more after the window began.
            if (nowMs - _inputRateWindowStart >= 1000)
            {
                _inputRateWindowStart = nowMs;
                _inputRateCount = 0;
            }

            // Once the count passes the limit, every further move in the same window is dropped.
            if (++_inputRateCount <= MaxInboundInputPerSecond)
            {
                return true;
            }
        }

        // The drop message is logged at most about once per second.
        if (nowMs - Interlocked.Read(ref _lastInputRateLog) >= 1000)
        {
            Interlocked.Exchange(ref _lastInputRateLog, nowMs);
            Log($"HandleRemoteInput DROP: limite de {MaxInboundInputPerSecond}/s excedido");
        }

        return false;
    }

    private long TrackRemoteInput(string action, byte vk, int x, int y)
    {
        long version;
        lock (_pressedInputLock)
        {
            if (InputPointerOrderState.IsPointerAction(action))
            {
                _lastInputX = x;
                _lastInputY = y;
            }

            // Every action, including moves, advances the version under the same lock, so versions
            // strictly increase across all inputs.
            version = ++_nextInputStateVersion;
            if (IsStatefulRemoteInput(action))
            {
                bool previouslyPressed = action switch
                {
                    "left_down" or "left_up" => _leftPressed,
                    "right_down" or "right_up" => _rightPressed,
                    "middle_down" or "middle_up" => _middlePressed,
                    "x1_down" or "x1_up" => _x1Pressed,
                    "x2_down" or "x2_up" => _x2Pressed,
                    _ => _pressedKeys.Contains(vk)
                };
                // The slot is keyed by button or key, not by action, so a down and its matching up
                // share one version slot and the later one supersedes the earlier.
                _inputStateVersions[InputStateKey(action, vk)] = (version, previouslyPressed);
            }

            // Presses are marked held before they are applied, so a release-all that runs while a
            // press is in flight still releases it; releases are only cleared after a confirmed
            // apply.
            switch (action)
            {
                case "left_down":
                    _leftPressed = true;
                    break;
                case "right_down":
                    _rightPressed = true;
                    break;
                case "middle_down":
                    _middlePressed = true;
                    break;
                case "x1_down":
                    _x1Pressed = true;
                    break;
                case "x2_down":
                    _x2Pressed = true;
                    break;
                case "key_down":
                    _pressedKeys.Add(vk);
                    break;
            }
        }

        return version;
    }

    private static string InputStateKey(string action, byte vk)
    {
        // Keys get one slot per virtual-key code, e.g. vk 65 gives "key_65"; buttons drop the
        // suffix, so "x1_down" and "x1_up" both give "x1".
        return action.StartsWith("key_", StringComparison.Ordinal)
            ? $"key_{vk}"
            : action[..action.LastIndexOf('_')];
    }

    private static bool IsStatefulRemoteInput(string action)
    {
        return action is "left_down" or
            "left_up" or
            "right_down" or
            "right_up" or
            "middle_down" or
            "middle_up" or
            "x1_down" or
            "x1_up" or
            "x2_down" or
            "x2_up" or
            "key_down" or
            "key_up";
    }

    private void ReconcileTrackedInputAfterApply(
        string action,
        byte vk,
        long version,
        InputService.InputApplyTelemetry result)
    {
        bool ambiguous = string.Equals(
            result.Reply,
            "delivery_unknown",
            StringComparison.Ordinal);
        lock (_pressedInputLock)
        {
            // A different stored version means a newer press or release of the same button or key
            // was tracked after this one, so this stale result must not overwrite the newer state.
            if (!_inputStateVersions.TryGetValue(InputStateKey(action, vk), out var snapshot) ||
                snapshot.Version != version)
            {
                return;
            }

            // Only a confirmed release clears the held state; presses were already recorded when
            // tracked.
            if (result.Applied)
            {
                switch (action)
                {
                    case "left_up": _leftPressed = false; break;
                    case "right_up": _rightPressed = false; break;
                    case "middle_up": _middlePressed = false; break;
                    case "x1_up": _x1Pressed = false; break;
                    case "x2_up": _x2Pressed = false; break;
                    case "key_up": _pressedKeys.Remove(vk); break;
                }
                return;
            }

            // A release that was not applied leaves the input held. A press is
            // rolled back to its prior state only on confirmed non-delivery; an
            // ambiguous press stays tracked so release-all still clears it.
            switch (action)
            {
                case "left_up": _leftPressed = true; break;
                case "right_up": _rightPressed = true; break;
                case "middle_up": _middlePressed = true; break;
                case "x1_up": _x1Pressed = true; break;
                case "x2_up": _x2Pressed = true; break;
                case "key_up": _pressedKeys.Add(vk); break;
                case "left_down":
                    if (!ambiguous) _leftPressed = snapshot.WasPressed;
                    break;
                case "right_down":
                    if (!ambiguous) _rightPressed = snapshot.WasPressed;
                    break;
                case "middle_down":
                    if (!ambiguous) _middlePressed = snapshot.WasPressed;
                    break;
                case "x1_down":
                    if (!ambiguous) _x1Pressed = snapshot.WasPressed;
                    break;
                case "x2_down":
                    if (!ambiguous) _x2Pressed = snapshot.WasPressed;
                    break;
                case "key_down":
                    if (!ambiguous)
                    {
                        // A key that was already held before this press stays tracked; only a
                        // press that introduced the key is rolled back.
                        if (!snapshot.WasPressed) _pressedKeys.Remove(vk);
                    }
                    break;
            }
        }
    }

    private void ReleaseTrackedInput()
    {
        // Takes the receive gate so a release-all cannot interleave with an inbound input being
        // handled; the gate is always taken before the pressed-input lock.
        lock (_inputReceiveGate)
        {
            ReleaseTrackedInputCore();
        }
    }

    private void ReleaseTrackedInputCore()
    {
        byte[] keys;
        bool leftPressed;
        bool rightPressed;
        bool middlePressed;
        bool x1Pressed;
        bool x2Pressed;
        int x;
        int y;

        // Snapshot and clear under the lock, then inject the releases outside it so the slow
        // injection does not block tracking.
        lock (_pressedInputLock)
        {
            keys = _pressedKeys.ToArray();
            _pressedKeys.Clear();
            leftPressed = _leftPressed;
            rightPressed = _rightPressed;
            middlePressed = _middlePressed;
            x1Pressed = _x1Pressed;
            x2Pressed = _x2Pressed;
            _leftPressed = false;
            _rightPressed = false;
            _middlePressed = false;
            _x1Pressed = false;
            _x2Pressed = false;
            x = _lastInputX;
            y = _lastInputY;
        }

        // Buttons are released at the last pointer position received from the viewer.
        InputService.ReleasePressedInput(
            keys,
            leftPressed,
            rightPressed,
            middlePressed,
            x1Pressed,
            x2Pressed,
            x,
            y);
    }

    private void HandleClipboardPaste(JsonElement root)
    {
        if (_disposed != 0)
        {
            return;
        }

        string text;
        try
        {
            if (!root.TryGetProperty("text", out var el) || el.ValueKind != JsonValueKind.String)
            {
                return;
            }

            text = el.GetString() ?? string.Empty;

            // Empty text is ignored, and the limit is on UTF-8 bytes, not characters: 1048576
            // bytes is 1 MiB.
            if (text.Length == 0 || !PayloadLimits.FitsUtf8(
                    text,
                    PayloadLimits.MaxClipboardUtf8Bytes))
            {
                return;
            }
        }
        catch (Exception ex)
        {
            Log($"Clipboard paste parse ERR: {ex.Message}");
            return;
        }

        // The clipboard write and key injection run off the caller's thread; failures are logged
        // and reported, never rethrown.
        _ = Task.Run(() =>
        {
            try
            {
                // Write from the active desktop rather than from this session-0
                // host service. A short wait protects local use against brief
                // contention with a user copy operation.
                bool wrote = InputService.SetClipboardTextViaAgent(text, 1000);
                // The direct clipboard write is only tried when the agent path did not report
                // success.
                if (!wrote && Win32Clipboard.SetText(text, out _))
                {
                    wrote = true;
                }

                if (!wrote)
                {
                    Log("Clipboard paste FAILED: could not update interactive clipboard");
                    _qualityTelemetry.Event("clipboard_paste_failed", $"chars={text.Length}");
                    return;
                }

                bool reusedPhysicalCtrl;
                lock (_pressedInputLock)
                {
                    // Any of the Ctrl key codes already held for the viewer counts as a held Ctrl.
                    reusedPhysicalCtrl = _pressedKeys.Contains(17) ||
                                         _pressedKeys.Contains(162) ||
                                         _pressedKeys.Contains(163);
                }

                // If the viewer already holds Ctrl, reuse it.
                // Otherwise inject a bounded, unversioned Ctrl+V pair.
                if (!reusedPhysicalCtrl)
                {
                    // Ctrl down, V down, V up, Ctrl up; these injected keys bypass
                    // TrackRemoteInput, so each press here must be paired with its release in this
                    // block.
                    InputService.KeyDown(17);
                }

                InputService.KeyDown(86);
                InputService.KeyUp(86);

                if (!reusedPhysicalCtrl)
                {
                    InputService.KeyUp(17);
                }

                Log($"Clipboard paste applied and Ctrl+V injected ({text.Length} chars; reused_ctrl={(reusedPhysicalCtrl ? 1 : 0)})");
                _qualityTelemetry.Event("clipboard_paste_ok", $"chars={text.Length}");
            }
            catch (Exception ex)
            {
                Log($"Clipboard paste ERR: {ex.GetType().Name}: {ex.Message}");
                _qualityTelemetry.Event("clipboard_paste_failed", $"error={ex.GetType().Name}");
            }
        });
    }

    private void HandleRemoteInput(JsonElement root)
    {
        lock (_inputReceiveGate)
        {
            HandleRemoteInputCore(root);
        }
    }
}
