/*
 * Presents decoded video frames on the viewer window and turns local mouse input into remote mouse
 * commands. A producer leaves the newest frame in a single pending slot guarded by `_renderLock`,
 * and `RenderPendingFrame` takes and clears that slot. It then drops frames past their deadline,
 * presents the rest, updates counters and latency figures, and sends one-time and periodic
 * telemetry to the peer. The mouse handlers map window points into remote coordinates and keep the
 * last pointer position and a double-click anchor in shared fields. They hold mouse capture while
 * a button is down and release remote presses when capture or mapping fails. The nested types
 * carry per-transition and per-frame probe state.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Input;
using SIPSorceryMedia.Abstractions;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class ViewerWindow : Window
{
    /// <summary>
    /// Static, so every viewer window shares the same log path.
    /// </summary>
    static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    /// <summary>
    /// Apresenta o quadro pendente mais recente e registra as métricas de render.
    /// </summary>
    private void RenderPendingFrame()
    {
        // Taking the frame and clearing both the slot and the queued flag under one lock lets the
        // producer store a newer frame and schedule another render as soon as this one is taken.
        PendingRenderFrame pending;
        lock (_renderLock)
        {
            pending = _pendingRenderFrame;
            _pendingRenderFrame = default;
            _renderQueued = false;
        }

        // A frame that is neither CPU- nor GPU-backed is skipped before any metric is recorded.
        if (!pending.Frame.IsCpu && !pending.Frame.IsGpu)
            return;

        var renderStart = Stopwatch.GetTimestamp();
        // Time the frame waited between decode and this UI pass, for example 50,000 ticks at a
        // 10,000,000 Hz frequency gives 5.0 ms; with no decode timestamp (0) it counts as 0 ms.
        var uiQueueMs = pending.DecodedTicks > 0
            ? (renderStart - pending.DecodedTicks) * 1000.0 / Stopwatch.Frequency
            : 0.0;
        _uiQueueLatency.Add(uiQueueMs);
        // Smooths queue latency with weight 0.18 on the newest sample, the same weight used for
        // render time below.
        UpdateEma(ref _viewerUiQueueMsEma, uiQueueMs, 0.18);
        // Prazo de quadro: o primeiro quadro válido sempre é apresentado; depois, quadros vencidos são descartados.
        if (SafeVideoFeaturePolicy.FrameDeadlinesEnabled && !DecoderPresenterFallbackActive &&
            Interlocked.Read(ref _renderedFramesTotal) > 0)
        {
            var deadline = FrameDeadlinePolicy.BeforeRender(
                pending.DecodedTicks, renderStart, Stopwatch.Frequency);
            if (deadline.Expired)
            {
                // A late drop returns before the try block, so its finally never runs and the CPU
                // buffer must be released here.
                Interlocked.Increment(ref _renderCoalescedFrames);
                MarkVisualRenderDropped(pending.RtpTimestamp);
                _qualityTelemetry.Event("frame_deadline_drop",
                    $"stage=render age_ms={SessionQualityTelemetry.F(deadline.AgeMs, "F1")} " +
                    $"deadline_ms={deadline.DeadlineMs} rtp_ts={pending.RtpTimestamp}");
                pending.Frame.ReleaseCpuBuffer();
                return;
            }
        }

        // Render time starts after the deadline check, so it excludes queue wait. Every path from
        // here, including a failed present or an exception, reaches the finally that records
        // latency and releases the buffer.
        var presentTicks = Stopwatch.GetTimestamp();
        try
        {
            if (!TryPresentDecodedFrame(pending.Frame, pending.RtpTimestamp, out var targetStride,
                    out var renderedVisual, out var visualSignatureRenderMs, out var stale))
            {
                // A stale frame counts as coalesced like a deadline drop; any other refusal is
                // logged as a present failure.
                if (stale)
                {
                    Interlocked.Increment(ref _renderCoalescedFrames);
                    MarkVisualRenderDropped(pending.RtpTimestamp);
                }
                else
                {
                    MarkVisualRenderFailed(pending.RtpTimestamp, "present_failed");
                }
                return;
            }

            // A visual signature is recorded only when the present produced one.
            if (renderedVisual is not null)
            {
                var renderMs = Stopwatch.GetElapsedTime(presentTicks).TotalMilliseconds;
                RecordRenderedVisual(pending.RtpTimestamp, renderedVisual, renderMs, targetStride);
                PerfCounter.Record("visual_signature_render", visualSignatureRenderMs);
            }

            // The first successful present reveals the image and hides the loading panel; later
            // frames skip this.
            if (ScreenImage.Visibility == Visibility.Collapsed)
            {
                ScreenImage.Visibility = Visibility.Visible;
                LoadingPanel.Visibility = Visibility.Collapsed;
                Log($"#{_dataPktCount} ScreenImage VISIBLE");
            }

            // Exchange clears the flag while reading it, so the recovery panel is hidden and the
            // event sent once per recovery.
            if (Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 0) != 0)
            {
                CaptureRecoveryPanel.Visibility = Visibility.Collapsed;
                _qualityTelemetry.Event(
                    "capture_recovery_frame_presented",
                    $"rtp_ts={pending.RtpTimestamp}");
            }

            _frameCount++;
            var framesTotal = Interlocked.Increment(ref _renderedFramesTotal);
            var framesStream = Interlocked.Increment(ref _streamRenderedFrames);
            Interlocked.Exchange(ref _lastRenderedTick, Environment.TickCount64);
            Volatile.Write(ref _lastRenderedRtpTimestamp, pending.RtpTimestamp);
            _inputSender.ObserveRenderedFrame(pending.RtpTimestamp);
            MarkNetworkTransitionRender();

            // Janela de FPS avaliada a cada quadro apresentado.
            UpdateFpsWindowIfDue();

            // The first-frame telemetry, transport outcome and peer notice run only on the call
            // that moves the flag from 0 to 1.
            if (Interlocked.CompareExchange(ref _firstRenderLogged, 1, 0) == 0)
            {
                _qualityTelemetry.Event("first_frame_rendered",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} rendered_total={framesTotal} stream_rendered={framesStream} " +
                    $"width={pending.Frame.Width} height={pending.Frame.Height} " +
                    $"rtt_ms={SessionQualityTelemetry.F(_peer.RttMs, "F1")}");
                // Attempt time is clamped to 0..120000 ms, so 150000 becomes 120000.
                var attemptMs = (int)Math.Clamp(_peer.ConnectionTiming.AttemptElapsedMs, 0, 120000);
                MainWindow.RecordTransportMediaOutcome(_peer, attemptMs, 0, false);
                ReportVideoPipelineTelemetry("first_frame_rendered", "", attemptMs,
                    pending.Frame.Width, pending.Frame.Height, "presented",
                    pending.RtpTimestamp);
                ScheduleStablePipelineTelemetry(
                    attemptMs, pending.Frame.Width, pending.Frame.Height);
                _peer.MarkVideoPresented();
            }

            // Estabilidade pós-primeiro-frame: ao atingir 30s desde o primeiro frame do transporte,
            // registra uma única vez o resultado estável da rota.
            var firstFrameTick = Volatile.Read(ref _transportFirstFrameTick);
            // A first-frame tick of 0 means none yet, giving 0 ms; the stable outcome is recorded
            // once the gap reaches 30 000 ms, guarded by its own flag.
            var stableMs = firstFrameTick > 0
                ? Math.Max(0, Environment.TickCount64 - firstFrameTick) : 0L;
            if (stableMs >= 30_000
                && Interlocked.CompareExchange(ref _stableRouteQualityRecorded, 1, 0) == 0)
            {
                MainWindow.RecordTransportMediaOutcome(_peer, 0, stableMs, false);
            }

            // Renderer ACK: usado pelo controlador para comparar RTP enviado x RTP renderizado.
            var now = Environment.TickCount64;
            // Throttles the render ACK to at most one per `RenderAckIntervalMs`. The send task is
            // not awaited, so rendering does not wait on the network.
            if (now - _lastRenderAckTick >= RenderAckIntervalMs)
            {
                _lastRenderAckTick = now;
                _peer.SendJsonAsync(new { type = "video_rendered", rtp_ts = pending.RtpTimestamp });
            }
        }
        catch (Exception ex)
        {
            // The failure reason is "wpf_" plus the exception type name, for example
            // "wpf_InvalidOperationException".
            MarkVisualRenderFailed(pending.RtpTimestamp, "wpf_" + ex.GetType().Name);
            Log($"#{_dataPktCount} render ERR: {ex.Message}");
        }
        finally
        {
            // Total decode-to-render latency is queue wait plus render time.
            var renderMs = Stopwatch.GetElapsedTime(presentTicks).TotalMilliseconds;
            _renderLatency.Add(renderMs);
            UpdateEma(ref _viewerRenderMsEma, renderMs, 0.18);
            _decodeToRenderLatency.Add(uiQueueMs + renderMs);
            pending.Frame.ReleaseCpuBuffer();
            PerfCounter.Record("render", renderMs);
        }
    }

    /// <summary>
    /// Called to restart the preview with the original press point, then move it to the last known
    /// pointer.
    /// </summary>
    private void ResumeWindowDragPreview()
    {
        // Retoma o preview de arraste se o botão esquerdo segue pressionado sem arraste ativo.
        if (_leftButtonDown && _activeWindowDrag is null)
        {
            BeginWindowDragPreview(_leftDragStartX, _leftDragStartY);
            UpdateWindowDragPreview(_lastPointerX, _lastPointerY);
        }
    }

    /// <summary>
    /// Per-transition record of a network change: tick stamps for each phase, reconnect attempts,
    /// the connection before the change, and an outcome that starts as "observing".
    /// </summary>
    private sealed class NetworkTransitionState
    {
        public required long Id { get; init; }
        public required long DetectedTick { get; init; }
        public required string OldConnection { get; init; }
        public long DisconnectTick { get; set; }
        public long ReconnectStartTick { get; set; }
        public long ReconnectEndTick { get; set; }
        public long FirstDecodeTick { get; set; }
        public long FirstRenderTick { get; set; }
        public long Fps10Tick { get; set; }
        public long Fps20Tick { get; set; }
        public long Fps30Tick { get; set; }
        public long Fps50Tick { get; set; }
        public long FramesBefore { get; init; }
        public int Attempts { get; set; }
        public bool Emitted { get; set; }
        public string Outcome { get; set; } = "observing";
        // Set by the network-change probation: whether input was idled and resumed, whether a
        // keyframe was asked for, the relay escape, and the ticks of each phase it reached.
        public bool InputIdleSent { get; set; }
        public bool ResumeSent { get; set; }
        public bool KeyframeSent { get; set; }
        public bool RelayFallbackAttempted { get; set; }
        public List<string> ProbeResults { get; } = new();
        public long RelayEntryMs { get; set; }
        public long RouteValidatedMs { get; set; }
        public long ControlValidatedMs { get; set; }
        public long ReadyMs { get; set; }
        public long StaleMs { get; set; }
        public long TerminalMs { get; set; }
        public string TerminalReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reconnect backoff delays taken from session tuning.
    /// </summary>
    private static readonly int[] s_reconnectDelaysMs = SessionTuning.ReconnectDelaysMs;
    /// <summary>
    /// A single static lock, shared across all viewer windows.
    /// </summary>
    private static readonly object s_clipboardOwnerLock = new();

    /// <summary>
    /// Maps the press into remote coordinates and records the left-button drag and double-click
    /// state. It then sends the press and takes mouse capture so the matching release still arrives
    /// if the pointer leaves the image.
    /// </summary>
    private void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
        // Reconcile against the physical input state before creating a new press.
        ReconcileRemotePhysicalInput(e.MouseDevice);
        // Negative coordinates mean the point fell outside the image.
        var (sx, sy) = MapMouse(e);
        if (sx < 0 || sy < 0) return;   // fora da área da imagem — ignora silenciosamente
        _lastPointerX = sx;
        _lastPointerY = sy;

        // A null action means the button has no remote equivalent; the press is dropped after the
        // pointer position was already updated.
        var action = RemoteMouseButtonAction(e.ChangedButton, down: true);
        if (action is null) return;

        if (e.ChangedButton == MouseButton.Left)
        {
            _leftButtonDown = true;
            _leftDragStartX = sx;
            _leftDragStartY = sy;
            // Duplo clique em até 500 ms reutiliza a coordenada do primeiro clique,
            // para que o host reconheça o duplo clique no mesmo ponto.
            if (e.ClickCount >= 2 &&
                Environment.TickCount64 - _doubleClickAnchorTick <= 500)
            {
                sx = _doubleClickAnchorX;
                sy = _doubleClickAnchorY;
                _lastPointerX = sx;
                _lastPointerY = sy;
            }
            else
            {
                _doubleClickAnchorX = sx;
                _doubleClickAnchorY = sy;
                _doubleClickAnchorTick = Environment.TickCount64;
            }

            // The drag preview starts from the anchored point when the click was a double click.
            BeginWindowDragPreview(sx, sy);
        }

        MarkVisualInputExpected();
        _inputSender.SendMouseDown(action, sx, sy, _remoteW, _remoteH);
        // Without capture the release could be lost, so the left state, drag preview and remote
        // presses are undone right away.
        if (!ScreenImage.CaptureMouse())
        {
            _leftButtonDown = false;
            EndWindowDragPreview("mouse_capture_failed");
            ReleaseRemotePressedInput("mouse_capture_failed");
        }
    }

    private void OnMouseUp(object? sender, MouseButtonEventArgs e)
    {
        // Left-button drag state ends before the action check, so the preview stops even when no
        // remote action follows.
        if (e.ChangedButton == MouseButton.Left)
        {
            _leftButtonDown = false;
            EndWindowDragPreview("mouse_up");
        }
        var action = RemoteMouseButtonAction(e.ChangedButton, down: false);
        if (action is null) return;

        var (sx, sy) = MapMouse(e);
        // Release fora da área da imagem: ainda assim solta o botão no último ponto conhecido,
        // para não ficar travado no host.
        if (sx < 0 || sy < 0)
        {
            // Both coordinates at 0 are treated as no known position, and every remote press is
            // released instead of sending one release.
            if (_lastPointerX > 0 || _lastPointerY > 0)
            {
                _inputSender.SendMouseUp(action, _lastPointerX, _lastPointerY, _remoteW, _remoteH);
                // Capture stays while another remote button is still held.
                if (!AnyRemoteMouseButtonPressed(e.MouseDevice)) ScreenImage.ReleaseMouseCapture();
                return;
            }
            ReleaseRemotePressedInput("mouse_up_outside_image");
            return;
        }

        _lastPointerX = sx;
        _lastPointerY = sy;
        _inputSender.SendMouseUp(action, sx, sy, _remoteW, _remoteH);
        if (!AnyRemoteMouseButtonPressed(e.MouseDevice)) ScreenImage.ReleaseMouseCapture();
    }

    /// <summary>
    /// The wheel delta is sent as WPF reports it; scrolls outside the image are dropped.
    /// </summary>
    private void OnMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        var (sx, sy) = MapMouse(e);
        if (sx < 0 || sy < 0) return;
        MarkVisualInputExpected();
        _inputSender.SendScroll(sx, sy, e.Delta, _remoteW, _remoteH);
    }

    /// <summary>
    /// A window rectangle and drag mode received from the host, stamped with the tick it arrived.
    /// </summary>
    private sealed record WindowDragHintState(
        RemoteWindowDragMode Mode,
        RemoteWindowRect Rect,
        long ReceivedTick);

    /// <summary>
    /// The drag in progress: its mode, the window rectangle before the drag, and the pointer start
    /// point and tick.
    /// </summary>
    private sealed record ActiveWindowDragState(
        RemoteWindowDragMode Mode,
        RemoteWindowRect OriginalRect,
        int StartX,
        int StartY,
        long StartedTick);

    /// <summary>
    /// Pairs a decoded frame's signature with the one taken after rendering, with timing, strides
    /// and the drop or failure result.
    /// </summary>
    private sealed class VisualObservation
    {
        public required VisualFrameSignature Decoded { get; init; }
        public VisualFrameSignature? Rendered { get; set; }
        public double DecodeMs { get; init; }
        public double RenderMs { get; set; }
        public int SourceStride { get; init; }
        public int TargetStride { get; set; }
        public int Width { get; init; }
        public int Height { get; init; }
        public long DecodedTick { get; init; }
        public long RenderedTick { get; set; }
        public bool RenderDropped { get; set; }
        public bool RenderFailed { get; set; }
        public string RenderFailureReason { get; set; } = string.Empty;
    }

    private sealed partial record VisualProbeReport(
        uint RtpTimestamp,
        string Health,
        bool Rendered,
        bool RenderDropped,
        bool RenderFailed,
        string RenderFailureReason,
        VisualFrameComparison DecodeComparison,
        VisualFrameComparison RenderComparison,
        VisualFrameComparison CopyComparison,
        double DecodeMs,
        double RenderMs,
        int SourceStride,
        int TargetStride,
        int Width,
        int Height,
        int SourceWidth,
        int SourceHeight,
        bool DimensionMismatch,
        long DecodeToRenderMs,
        long WaitMs);
}
