/*
 * Sets up and tears down the session wiring of the remote-viewer window. The constructor records
 * the peer's receive counters as per-stream baselines and starts a background decode thread. It
 * then registers the peer message handlers and events, starts the ping, stall-watchdog and
 * telemetry timers, and applies the saved audio preferences. Window events (activate, deactivate,
 * minimize, restore, close) drive clipboard ownership, release of pressed input, video pause and
 * resume, and resets of stall recovery. The Closed handler records diagnostics and summaries
 * first, then unsubscribes and disposes, stopping the decode worker before its wake event and
 * decoder are freed.
 */
namespace NortaRel.Views
{
    using NortaRel.Core;
    using NortaRel.Media.Audio;
    using NortaRel.Media.Video;
    using NortaRel.Media;
    using NortaRel.Network.Signaling;
    using NortaRel.Services;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;

    public partial class ViewerWindow : Window
    {
        /// <summary>
        /// Latency samples whose P95 values are written into the session_summary event when the
        /// window closes.
        /// </summary>
        private readonly TelemetryDistribution _decodeLatency = new TelemetryDistribution();
        private readonly TelemetryDistribution _renderLatency = new TelemetryDistribution();
        private readonly TelemetryDistribution _decodeToRenderLatency = new TelemetryDistribution();
        private readonly TelemetryDistribution _uiQueueLatency = new TelemetryDistribution();
        /// <summary>
        /// Dispatcher lag samples, also reported as a P95 at close; the probe timer for them only
        /// runs when detailed telemetry is enabled.
        /// </summary>
        private readonly TelemetryDistribution _dispatcherLag = new TelemetryDistribution(256);
        /// <summary>
        /// Set when the field is initialised, so it predates the constructor body; used for
        /// duration_ms and for the session age passed to the dead-UDP check on close.
        /// </summary>
        private long _sessionStartedTick = Environment.TickCount64;
        private string _sessionVideoFallbackReason = "none";
        private readonly object _startupRecoveryCircuitLock = new object();
        private readonly object _networkTransitionLock = new object();
        /// <summary>
        /// Cleared whenever pressed remote input is released, together with the paste key-up
        /// suppression flag.
        /// </summary>
        private readonly HashSet<int> _localOnlyKeyUps = new HashSet<int>();
        private int _lastRemoteCursorShape = -1;
        private readonly object _windowDragHintLock = new object();
        private readonly object _visualProbeLock = new object();
        private readonly Dictionary<uint, VisualObservation> _visualObservations = new Dictionary<uint, VisualObservation>();
        private readonly Dictionary<uint, VisualProbeRequest> _visualProbeRequests = new Dictionary<uint, VisualProbeRequest>();
        private readonly Queue<uint> _visualObservationOrder = new Queue<uint>();
        private readonly object _decoderLock = new object();
        /// <summary>
        /// Auto-reset signal for the decode worker; on close it is set after the stop flag so a
        /// waiting worker wakes up, and it is disposed only after the join.
        /// </summary>
        private readonly AutoResetEvent _decodeWake = new AutoResetEvent(false);
        /// <summary>
        /// Compressed frames waiting for the decode worker; on close any left over are returned and
        /// counted in the log.
        /// </summary>
        private readonly Queue<PendingDecodeFrame> _pendingDecodeFrames = new Queue<PendingDecodeFrame>();
        private readonly object _pendingDecodeGate = new object();
        private readonly Stopwatch _fpsTimer = Stopwatch.StartNew();
        private int _remoteW = 1, _remoteH = 1;
        private int _streamW = 1, _streamH = 1;
        private int _streamContentW = 1, _streamContentH = 1;

        private string _lastBwStr = "0 Kbps"; 
        private string _lastViewerStatusText = string.Empty;
        /// <summary>
        /// Starts at construction time rather than zero, so a window that has not decoded yet
        /// measures its decode age from creation.
        /// </summary>
        private long _lastDecodedTick = Environment.TickCount64;
        // Cooldown between keyframe requests during stall to avoid
        // spamming a decoder that has no image yet.
        private readonly PliBackoffPolicy _stallPliBackoff = new PliBackoffPolicy(4000L, 10000L, 14000L);
        /// <summary>
        /// Guards _stallPliBackoff, which is reset under this lock when the window is restored from
        /// minimized.
        /// </summary>
        private readonly object _stallPliLock = new object();

        // Lock for the runtime stall recovery circuit.
        private readonly object _stallCircuitLock = new object();

        // Stream epoch of the current video stream; starts at 1.
        private int _streamEpoch = 1;
        // Backoff policy for keyframe (PLI) requests while decode is stalled.
        private readonly PliBackoffPolicy _pliBackoff = new PliBackoffPolicy(500L, 4000L, 5000L);

        /// <summary>
        /// Guards _pendingRenderFrame; on close the frame is swapped out under the lock and its CPU
        /// buffer is released outside it.
        /// </summary>
        private readonly object _renderLock = new object();
        private readonly SkippableDelay _netChangeSkipDelay = new SkippableDelay();
        /// <summary>
        /// Cancelled at the start of the close sequence and disposed as its final step; the cancel
        /// is guarded in case disposal already happened.
        /// </summary>
        private readonly CancellationTokenSource _reconnectLifetimeCts = new CancellationTokenSource();
        /// <summary>
        /// Volatile because it is read from threads other than the UI thread; loaded from user
        /// preferences in the constructor.
        /// </summary>
        private volatile bool _audioEnabled = true;
        /// <summary>
        /// Fires 1200 ms after being started.
        /// </summary>
        private readonly DispatcherTimer _fullscreenBarHideTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(1200)
        };

        /// <summary>
        /// Order matters: receive baselines are taken before any handler is attached, the decode
        /// thread is started before prewarm is queued, and the events are subscribed before the
        /// first session-state sends.
        /// </summary>
        internal ViewerWindow(PeerService peer, string remoteLabel, FileTransferService fileTransfer)
        {
            InitializeComponent();
            WindowIconService.Apply(this);
            _peer = peer;
            // Baselines let per-stream figures exclude packets counted before this window existed;
            // on close, missingPackets is the current total minus this value, for example 130 −
            // 100 = 30.
            _streamRxMissingBaseline = peer.RxMissingEstimatedTotal;
            _streamRxOutOfOrderBaseline = peer.RxOutOfOrderTotal;
            _streamRxMarkerBaseline = peer.RxMarkerAnomaliesTotal;
            _streamRxAbandonedBaseline = peer.RxAbandonedFramesTotal;
            _streamRxSecurityBaseline = peer.RxSecurityRejectTotal;
            _streamRxReorderBaseline = peer.RxReorderDroppedTotal;
            _inputSender = new ViewerInputSender(peer);
            _qualityTelemetry = new SessionQualityTelemetry("viewer", peer.TelemetrySessionId);
            // Spaces in the label become underscores so the space-separated key=value telemetry
            // string keeps one token per field.
            _qualityTelemetry.Event("session_start", $"established={peer.IsEstablished} remote={remoteLabel.Replace(' ', '_')} stream_epoch=1 peer_epoch={peer.CurrentSessionEpoch}");
            ReportVideoPipelineTelemetry("session_start", "");
            // Thread-pool timer: first tick after 1 s, then every second, off the UI thread.
            _pipelineTelemetryTimer = new System.Threading.Timer(_ => ReportPeriodicPipelineTelemetry(), null, 1000, 1000);
            _fileTransfer = fileTransfer;
            _dropHandler = new ViewerDropHandler(peer, OnTransferStatus);
            // Background thread, so it does not keep the process alive; it is stopped on close
            // through _decodeStopping, _decodeWake and a bounded Join.
            _decodeWorker = new Thread(DecodeWorkerLoop)
            {
                IsBackground = true,
                Name = "NortaRel.VideoDecoder",
                Priority = ThreadPriority.AboveNormal
            };
            _decodeWorker.Start();
            QueueDecoderPrewarm("viewer_created");
            Title = Services.Strings.ViewerTitle + " - " + remoteLabel;
            TitleText.Text = string.Format(Services.Strings.ViewerConnectedTo, remoteLabel);
            // Toolbar layout and window fit to the remote aspect wait until Loaded, when the
            // visual tree exists.
            Loaded += (_, _) =>
            {
                ApplyToolbarResponsiveLayout();
                QueueWindowFitToRemoteAspect();
            };
            SizeChanged += (_, _) => ApplyToolbarResponsiveLayout();
            
            // Show a banner when the session is forced to fall back to TCP
            if (peer.PreferTcpTransport)
            {
                // Only when TCP transport is preferred: on load, marks capture recovery as
                // awaiting a frame and shows the TCP fallback banner.
                Loaded += (_, _) =>
                {
                    Interlocked.Exchange(ref _captureRecoveryAwaitingFrame, 1);
                    CaptureRecoveryText.Text = Services.Strings.CrTcpFallback;
                    CaptureRecoveryPanel.Visibility = Visibility.Visible;
                };
            }

            Activated += (_, _) => UpdateClipboardSessionState();
            // Losing focus clears the local left-button state, ends any drag preview and releases
            // held remote keys and buttons, so the remote side is not left with stuck input.
            Deactivated += (_, _) =>
            {
                _leftButtonDown = false;
                EndWindowDragPreview("window_deactivated");
                ReleaseRemotePressedInput("window_deactivated");
                UpdateClipboardSessionState();
            };
            _peer.VideoFrameReceived += OnVideoFrame;
            // Each registration handle is kept so the Closed handler can dispose it and detach the
            // handler from the peer.
            _screenConfigReg = _peer.RegisterMessageHandler("screen_config", OnScreenConfig);
            _monitorListReg = _peer.RegisterMessageHandler("monitor_list", OnMonitorList);
            _frameDiagReg = _peer.RegisterMessageHandler("video_diag_response", OnVideoDiagResponse);
            _cursorShapeReg = _peer.RegisterMessageHandler("cursor_shape", OnRemoteCursorShape);
            _captureRecoveryReg = _peer.RegisterMessageHandler("capture_recovery", OnCaptureRecovery);
            _windowDragHintReg = _peer.RegisterMessageHandler("window_drag_hint", OnWindowDragHint);
            _routeMigrationReg = _peer.RegisterMessageHandler("route_migration_request", OnRouteMigrationRequest);
            _visualProbeReg = _peer.RegisterMessageHandler("visual_probe_request", OnVisualProbeRequest);
            // Fire-and-forget reply; the task is discarded, so a failure inside it does not reach
            // this handler.
            _sessionStateRequestReg = _peer.RegisterMessageHandler("session_state_request", request =>
            {
                _qualityTelemetry.Event("session_state_request_received");
                _ = SendSessionStateAsync("host_request");
            });

            _peer.PeerDisconnected += OnPeerDisconnected;
            _peer.IceRestartCompleted += OnIceRestartCompleted;
            // Each pong stores the time it arrived and passes the measured round-trip time to the
            // peer.
            _pingClient = new PingClient(_peer, rtt =>
            {
                Interlocked.Exchange(ref _lastPongTick, Environment.TickCount64);
                _peer.UpdateControlRtt(rtt);
            });
            _pingClient.Start();
            NetworkChangeWatcher.NetworkChanged += OnNetworkChanged;
            // Runs on the UI dispatcher at Background priority every 500 ms, refreshing the FPS
            // window and the ping display.
            _pingUiTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(500) };
            _pingUiTimer.Tick += (_, _) =>
            {
                UpdateFpsWindowIfDue();
                RefreshPingDisplay();
            };
            _pingUiTimer.Start();

            // Stall watchdog ticks every 500 ms on the thread pool, starting after 500 ms.
            _stallWatchdogTimer = new System.Threading.Timer(_ => CheckVideoStallWatchdog(), null, 500, 500);
            if (RuntimeDiagnostics.DetailedTelemetryEnabled)
            {
                _dispatcherLagTimer = new System.Threading.Timer(_ => ProbeDispatcherLag(), null, 1000, 1000);
            }
            _chat = new ChatService(_peer);
            _chat.OnMessageReceived += _ => OpenChatWindowIfNeeded();
            // Sends the initial session state after a 200 ms delay on the thread pool; any
            // exception is logged rather than left unobserved.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(200).ConfigureAwait(false);
                    await SendSessionStateAsync("initial_delay").ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("client_info send ERR: " + ex.Message);
                }
            });

            // Audio playback and volume are applied only when audio is enabled; the slider still
            // shows the saved volume either way.
            var viewerPrefs = UserPrefs.Current;
            _audioEnabled = viewerPrefs.AudioEnabled;
            if (_audioEnabled)
            {
                _peer.EnableAudioPlayback();
                _peer.AudioPlaybackVolume = viewerPrefs.AudioVolume;
            }
            UpdateAudioButtonVisual(_audioEnabled);
            VolumeSlider.Value = viewerPrefs.AudioVolume;
            _ = SendSessionStateAsync("preferences_ready");
            // Asks the remote side for its monitor list; the reply is handled by the monitor_list
            // registration above.
            _ = _peer.SendJsonAsync(new { type = "get_monitors" });

            if (_fileTransfer != null) _fileTransfer.OnStatus += OnTransferStatus;

            // Minimizing pauses remote video and starts timing. Restoring resumes video, requests
            // a keyframe, re-arms decode progress and clears the stall backoff and recovery
            // stages. Errors are logged so the handler never throws.
            StateChanged += (_, _) =>
            {
                try
                {
                    UpdateClipboardSessionState();
                    if (WindowState == WindowState.Minimized)
                    {
                        _isMinimized = true;
                        _minimizedStartedTick = Environment.TickCount64;
                        // Releases held input so keys or buttons pressed before minimizing are not
                        // left down on the remote side.
                        ReleaseRemotePressedInput("window_minimized");
                        
                        Log("WindowState: minimized - pausing video pipeline");
                        _ = _peer.SendJsonAsync(new { type = "video_pause", paused = true });
                    }
                    else if (_isMinimized)
                    {
                        _isMinimized = false;
                        // Exchange to 0 claims the start tick, so the Closed handler does not
                        // count the same interval again; for example minimized at 10 000 and
                        // restored at 13 500 adds 3 500 ms.
                        long minimizedStarted = Interlocked.Exchange(ref _minimizedStartedTick, 0);
                        if (minimizedStarted > 0)
                            Interlocked.Add(ref _minimizedTotalMs, Math.Max(0, Environment.TickCount64 - minimizedStarted));
                        Log($"WindowState: {WindowState} - resuming, requesting keyframe");
                        _ = _peer.SendJsonAsync(new { type = "video_pause", paused = false });
                        // After a pause the decoder needs a keyframe to resume, so one is
                        // requested together with the unpause message.
                        _peer.RequestKeyframe();
                        RearmDecodeProgress();
                        lock (_stallPliLock)
                        {
                            _stallPliBackoff.Reset();
                        }
                        // Stall reconnect and recovery state are zeroed, so recovery after resume
                        // starts from its first stage.
                        Interlocked.Exchange(ref _stallReconnectRequested, 0);
                        Interlocked.Exchange(ref _runtimeStallRecoveryStage, 0);
                        Interlocked.Exchange(ref _runtimeStallRecoveryStartedTick, 0);
                    }
                }
                catch (Exception ex) { Log("StateChanged ERR: " + ex.Message); }
            };
            Closing += (_, _) =>
            {
                // Marks the close as user-initiated before Closed runs.
                Interlocked.Exchange(ref _viewerClosingByUser, 1);
            };
            Closed += (_, _) =>
            {
                // Detect the "video stalled (manual close)" pattern BEFORE
                // teardown so the bad outcome is recorded for the next
                // connection attempt.
                var closeVideoSnap = _peer.GetVideoTransportDiagnosticSnapshot();
                long closeRendered = Interlocked.Read(ref _streamRenderedFrames);
                long lastRenderedClose = Interlocked.Read(ref _lastRenderedTick);
                long nowCloseMs = Environment.TickCount64;
                // -1 means no frame was ever rendered in this stream; otherwise it is the age in
                // ms, clamped at zero.
                long renderAgeClose = lastRenderedClose > 0 ? Math.Max(0, nowCloseMs - lastRenderedClose) : -1;
                string closeProtocol = _peer.GetActiveIceProtocol();
                var livenessSnap = _peer.GetTransportLivenessSnapshot();
                bool manualCloseDeadUdpVideo = TransportEscalationPolicy.IsManualCloseOfDeadUdpVideo(
                    protocol: closeProtocol,
                    minimized: _isMinimized,
                    sessionAgeMs: Math.Max(0, nowCloseMs - _sessionStartedTick),
                    receivedRtpPackets: closeVideoSnap.RxRtpPackets,
                    renderedFrames: closeRendered,
                    lastRenderedAgeMs: renderAgeClose,
                    lastReconstructedAgeMs: closeVideoSnap.RxLastFrameAgeMs,
                    missingPackets: Math.Max(0, _peer.RxMissingEstimatedTotal - _streamRxMissingBaseline),
                    inboundRtpAgeMs: livenessSnap.InboundRtpAgeMs);
                // When the policy judges this a manual close of dead UDP video, the outcome is
                // registered against the remote profile and logged as a transport escalation.
                if (manualCloseDeadUdpVideo)
                {
                    MainWindow.RegisterVideoDeadTeardown(_peer.RemoteProfileKey,
                        "video stalled (manual close)", closeProtocol, _peer.TransportHistoryContext);
                    _qualityTelemetry.Event(
                        "transport_escalation",
                        $"manual_close_dead_udp rendered={closeRendered} " +
                        $"frame_age_ms={closeVideoSnap.RxLastFrameAgeMs} " +
                        $"rx_packets={closeVideoSnap.RxRtpPackets}");
                }
                EmitNetworkTransitionSummary("window_closed");
                _qualityTelemetry.Event("session_end",
                    $"stream_epoch={Volatile.Read(ref _streamEpoch)} received_frames={Volatile.Read(ref _dataPktCount)} " +
                    $"rendered_frames={Interlocked.Read(ref _renderedFramesTotal)} stream_received={Interlocked.Read(ref _streamReceivedFrames)} " +
                    $"stream_rendered={Interlocked.Read(ref _streamRenderedFrames)} decode_failures={Interlocked.Read(ref _decodeFailuresTotal)} " +
                    $"concealed={Interlocked.Read(ref _concealedFramesTotal)} stream_failures={Interlocked.Read(ref _streamDecodeFailures)} " +
                    $"stream_concealed={Interlocked.Read(ref _streamConcealedFrames)}");
                // If the window is closed while still minimized, the open interval is added; for
                // example 3 500 ms already stored plus 2 000 ms still open gives 5 500.
                long minimizedAtClose = Interlocked.Read(ref _minimizedStartedTick);
                long minimizedTotal = Interlocked.Read(ref _minimizedTotalMs) +
                                      (minimizedAtClose > 0 ? Math.Max(0, Environment.TickCount64 - minimizedAtClose) : 0);
                var inputTelemetry = _inputSender.GetTelemetrySnapshot();
                // A null telemetry snapshot becomes default, so every audio counter reads zero.
                AudioPlaybackTelemetrySnapshot audioTelemetry = _peer.AudioPlaybackTelemetry ?? default;
                _qualityTelemetry.Event("session_summary",
                    $"duration_ms={Math.Max(0, Environment.TickCount64 - _sessionStartedTick)} minimized_ms={minimizedTotal} " +
                    $"network_changes={Interlocked.Read(ref _networkChangeCount)} reconnects={Interlocked.Read(ref _reconnectCount)} " +
                    $"received={Interlocked.Read(ref _streamReceivedFrames)} rendered={Interlocked.Read(ref _streamRenderedFrames)} " +
                    $"corrupted={Interlocked.Read(ref _streamConcealedFrames)} decode_failures={Interlocked.Read(ref _streamDecodeFailures)} " +
                    $"decode_p95_ms={SessionQualityTelemetry.F(_decodeLatency.Snapshot().P95)} render_p95_ms={SessionQualityTelemetry.F(_renderLatency.Snapshot().P95)} " +
                    $"decode_to_render_p95_ms={SessionQualityTelemetry.F(_decodeToRenderLatency.Snapshot().P95)} dispatcher_p95_ms={SessionQualityTelemetry.F(_dispatcherLag.Snapshot().P95)} " +
                    $"input_high_p95_ms={SessionQualityTelemetry.F(inputTelemetry.HighLatency.P95)} input_move_p95_ms={SessionQualityTelemetry.F(inputTelemetry.MoveLatency.P95)} " +
                    $"input_to_render_p95_ms={SessionQualityTelemetry.F(inputTelemetry.InputToRenderLatency.P95)} input_render_received={inputTelemetry.RenderReceived} " +
                    $"input_render_timeouts={inputTelemetry.RenderTimeouts} input_ack_timeouts={inputTelemetry.AckTimeouts} " +
                    $"audio_low_buffer_events={audioTelemetry.PotentialUnderruns} audio_underruns={audioTelemetry.ConfirmedUnderruns} " +
                    $"audio_underrun_bytes={audioTelemetry.ConfirmedUnderrunBytes} audio_rebuffers={audioTelemetry.Rebuffers} " +
                    $"audio_rebuffer_recoveries={audioTelemetry.RebufferRecoveries} audio_overflows={audioTelemetry.BufferOverflows} " +
                    $"audio_latency_trims={audioTelemetry.LatencyTrims} audio_latency_trimmed_bytes={audioTelemetry.LatencyTrimmedBytes}");
                // Cancelled first so reconnect work tied to this window stops before the resources
                // it uses are disposed.
                try { _reconnectLifetimeCts.Cancel(); } catch (ObjectDisposedException) { }
                _clipboardSession?.SetSessionActive(false);
                _clipboardSession = null;
                ReleaseClipboardOwnership();
                // Sends bye only on an established session, then blocks for RenderAckIntervalMs so
                // the asynchronous send has time to go out before teardown continues.
                try { if (_peer.IsEstablished) { _ = _peer.SendJsonAsync(new { type = "bye" }); Thread.Sleep(RenderAckIntervalMs); } } catch (InvalidOperationException) { } catch (ThreadInterruptedException) { }
                try { _pipelineTelemetryTimer?.Dispose(); } catch (ObjectDisposedException) { }
                _pipelineTelemetryTimer = null;
                // The final pipeline report is made after its periodic timer is disposed.
                ReportVideoPipelineTelemetry("session_end", "viewer_closed");
                // Frame delivery is detached before the decoder is stopped, so no new frames are
                // queued during shutdown.
                _peer.VideoFrameReceived -= OnVideoFrame;
                // The stop flag is set before the wake event is signalled so the woken worker sees
                // it; the join waits at most 1 s.
                Interlocked.Exchange(ref _decodeStopping, 1);
                try { _decodeWake.Set(); } catch (ObjectDisposedException) { }
                try { _decodeWorker.Join(1000); } catch (ThreadStateException) { }
                _screenConfigReg?.Dispose(); _screenConfigReg = null;
                _monitorListReg?.Dispose(); _monitorListReg = null;
                _frameDiagReg?.Dispose(); _frameDiagReg = null;
                _visualProbeReg?.Dispose(); _visualProbeReg = null;
                _sessionStateRequestReg?.Dispose(); _sessionStateRequestReg = null;
                _cursorShapeReg?.Dispose(); _cursorShapeReg = null;
                _captureRecoveryReg?.Dispose(); _captureRecoveryReg = null;
                _windowDragHintReg?.Dispose(); _windowDragHintReg = null;
                _routeMigrationReg?.Dispose(); _routeMigrationReg = null;
                // Ends the drag preview and clears visual probe state only after their message
                // handlers are detached.
                EndWindowDragPreview("viewer_closed");
                ResetVisualProbeState();
                _pingClient?.Dispose(); _pingClient = null;
                _pingUiTimer?.Stop(); _pingUiTimer = null;
                try { _stallWatchdogTimer?.Dispose(); } catch (ObjectDisposedException) { }
                _stallWatchdogTimer = null;
                try { _dispatcherLagTimer?.Dispose(); } catch (ObjectDisposedException) { }
                _dispatcherLagTimer = null;
                // Peer and network-change events are unsubscribed before the chat, file-manager
                // and audio resources are torn down.
                _peer.PeerDisconnected -= OnPeerDisconnected;
                _peer.IceRestartCompleted -= OnIceRestartCompleted;
                NetworkChangeWatcher.NetworkChanged -= OnNetworkChanged;
                
// Each child resource is closed in its own try, so a failure in one does not skip the others.
try { _chatWindow?.ForceClose(); _chatWindow = null; } catch (InvalidOperationException) { }
                try { _chat?.Dispose(); _chat = null; } catch (InvalidOperationException) { }
                try { _fileManagerWindow?.Close(); _fileManagerWindow = null; } catch (InvalidOperationException) { }
                try { _peer.DisableAudioPlayback(); } catch (InvalidOperationException) { }
                if (_fileTransfer != null) _fileTransfer.OnStatus -= OnTransferStatus;
                // The pending frame is taken and replaced with default under the render lock; its
                // CPU buffer is released after the lock is dropped.
                DecodedVideoFrame disposedCpuFrame;
                lock (_renderLock)
                {
                    disposedCpuFrame = _pendingRenderFrame.Frame;
                    _pendingRenderFrame = default;
                }
                disposedCpuFrame.ReleaseCpuBuffer();
                // Returns queued compressed frames; the flush and keyframe flags are then cleared
                // so no stale request remains.
                int returnedFrames = ClearPendingDecodeFrames();
                if (returnedFrames > 0) Log($"Viewer close: returned pending compressed frames={returnedFrames}");
                Interlocked.Exchange(ref _decodeQueueNeedsFlush, 0);
                Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 0);
                // Disposed only after the worker was signalled and joined, because disposing first
                // would make the Set above throw.
                try { _decodeWake.Dispose(); } catch (ObjectDisposedException) { }
                Interlocked.Increment(ref _decoderPrewarmGeneration);
                Interlocked.Increment(ref _presenterPrewarmGeneration);
                // The decoder is disposed under _decoderLock so disposal cannot overlap another
                // section holding that lock.
                lock (_decoderLock)
                {
                    try { _decoder?.Dispose(); } catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
                    _decoder = null;
                }
                try { _gpuPresenter?.Dispose(); } catch (InvalidOperationException) { }
                _gpuPresenter = null;
                try { _inputSender.Dispose(); } catch (ObjectDisposedException) { }
                // Disposed last, after every step that might still reference the token source.
                _reconnectLifetimeCts.Dispose();
            };
        }

        /// <summary>
        /// Stores the session, then runs ownership resolution at once so the session starts in the
        /// correct active state.
        /// </summary>
        internal void AttachClipboardSession(ClipboardService service)
        {
            _clipboardSession = service;
            UpdateClipboardSessionState();
        }

        /// <summary>
        /// Resolves which viewer owns the clipboard through the shared static owner slot. An
        /// active, visible, non-minimized window takes ownership, and the previous owner's session
        /// is turned off. A window that is hidden or minimized gives up ownership. The session is
        /// active only if this window owns the slot and is a candidate. For example, when window A
        /// is focused while B owns the slot, A becomes owner and B is deactivated.
        /// </summary>
        private void UpdateClipboardSessionState()
        {
            ClipboardService? session = _clipboardSession;
            if (session == null) return;
            // A candidate is visible and not minimized; focus is also needed to take ownership,
            // but not to keep it.
            bool candidate = IsVisible && WindowState != WindowState.Minimized;
            bool active;
            ViewerWindow? loser = null;
            lock (s_clipboardOwnerLock)
            {
                if (IsActive && candidate)
                {
                    if (!ReferenceEquals(s_clipboardOwner, this))
                    {
                        loser = s_clipboardOwner;
                    }
                    s_clipboardOwner = this;
                }
                else if (!candidate && ReferenceEquals(s_clipboardOwner, this))
                {
                    s_clipboardOwner = null;
                }
                active = ReferenceEquals(s_clipboardOwner, this);
            }
            // The loser is deactivated outside the lock, so its clipboard call does not run while
            // the shared lock is held.
            if (loser != null)
            {
                loser._clipboardSession?.SetSessionActive(false);
            }
            session.SetSessionActive(active && candidate);
        }

        /// <summary>
        /// Clears the static owner only if it is this window, so closing a non-owner never removes
        /// another window's ownership.
        /// </summary>
        private void ReleaseClipboardOwnership()
        {
            lock (s_clipboardOwnerLock)
            {
                if (ReferenceEquals(s_clipboardOwner, this))
                {
                    s_clipboardOwner = null;
                }
            }
        }

        /// <summary>
        /// Clears local key bookkeeping, tells the input sender to release everything still pressed
        /// remotely, and drops mouse capture if the screen image holds it.
        /// </summary>
        private void ReleaseRemotePressedInput(string reason)
        {
            _suppressPasteVKeyUp = false;
            _localOnlyKeyUps.Clear();
            _inputSender.ReleasePressedInput(reason);
            if (Mouse.Captured == ScreenImage)
            {
                ScreenImage.ReleaseMouseCapture();
            }
        }

        // ---- File Drop (with unified ViewerDropHandler) ----

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as copies; anything else shows no drop effect.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy
                : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// async void event handler; SafeRun wraps the drop so exceptions are handled inside the
        /// wrapper instead of escaping the handler.
        /// </summary>
        private async void OnFileDrop(object sender, DragEventArgs e)
        {
            await SafeRun.SafeAsync(() =>
                _dropHandler.OnDropAsync(e));
        }

        /// <summary>
        /// May be called from non-UI threads, so the text update is posted to the dispatcher;
        /// exceptions from a shutting-down dispatcher or window are swallowed.
        /// </summary>
        private void OnTransferStatus(string msg)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { TransferText.Text = msg; } catch (InvalidOperationException) { }
                }));
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Reuses the single file-manager window. A minimized or visible window is brought to the
        /// front. A missing one is created with handlers that keep the Files button in sync and
        /// clear the field when it closes. An existing hidden window is shown again.
        /// </summary>
        private void OnOpenFileManager(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_fileManagerWindow != null && _fileManagerWindow.WindowState == WindowState.Minimized)
                {
                    _fileManagerWindow.ShowInForeground();
                    return;
                }
                
                if (_fileManagerWindow != null && _fileManagerWindow.IsVisible)
                {
                    _fileManagerWindow.ShowInForeground();
                    return;
                }

                if (_fileManagerWindow == null)
                {
                    _fileManagerWindow = new FileTransferWindow(_peer, TitleText.Text);
                    _fileManagerWindow.IsVisibleChanged += (_, _) =>
                    {
                        try { UpdateFilesButtonVisual(_fileManagerWindow?.IsVisible ?? false); } catch (InvalidOperationException) { }
                    };
                    _fileManagerWindow.Closed += (_, _) =>
                    {
                        // Clearing the field on close means the next click builds a new window
                        // instead of touching a closed one.
                        _fileManagerWindow = null;
                        try { UpdateFilesButtonVisual(false); } catch (InvalidOperationException) { }
                    };
                }
                _fileManagerWindow.ShowInForeground();
            }
            catch (Exception ex)
            {
                // Any failure while opening is shown in the transfer status text instead of being
                // thrown.
                TransferText.Text = string.Format(Services.Strings.FtErrorOpenFiles, ex.Message);
            }
        }

    }
}
