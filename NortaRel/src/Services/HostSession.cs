/*
 * Runs the host side of one remote session: the constructor builds the screen capture service,
 * subscribes to capture, peer and network events, registers one handler per viewer message type,
 * starts timers and background tasks, and starts the video stream loop without waiting for the
 * viewer. Media targets live in four fields guarded by _mediaTargetLock and change only through
 * ApplyUnifiedMediaTargets, which pushes them to the encoder and pacer together. Background loops
 * share _cts for cancellation and check _disposed before acting. ApplyPathBitratePolicyAsync waits
 * for ICE to settle, ends the session on a relay path, and otherwise keeps the current targets.
 */
using SIPSorceryMedia.Abstractions;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Network.Signaling;
using NortaRel.Views;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;

namespace NortaRel.Services;

/// <summary>
/// Orquestrador do host: pega screen capture, recebe settings do peer, spinneta
/// inputs. Uma instância por incoming connection.
/// </summary>
internal sealed partial class HostSession : IDisposable
{
    private readonly PeerService _peer;
    /// <summary>
    /// Epoch of the peer connection when this session was created; ApplyPathBitratePolicyAsync
    /// passes it to NotifyPeerDisconnected so the disconnect is tied to this session's epoch.
    /// </summary>
    private readonly int _sessionEpoch;
    /// <summary>
    /// Snapshot of the peer's TxIncompleteFrames counter taken once in the constructor.
    /// </summary>
    private readonly long _txIncompleteBaseline;
    private readonly SessionQualityTelemetry _qualityTelemetry;
    private readonly ScreenCaptureService _capture;
    /// <summary>
    /// Wall-clock time spent inside the ScreenCaptureService constructor, measured with Stopwatch
    /// timestamps.
    /// </summary>
    private readonly long _captureInitializationMs;
    /// <summary>
    /// Set with Interlocked.Exchange when StartVideoPipelineEarly runs.
    /// </summary>
    private long _videoPipelineStartedTick;
    private int _startupCaptureRecoveryInFlight;
    private int _producerRecoveryInFlight;
    private long _lastProducerRecoveryTick;
    /// <summary>
    /// The hardware timer first fires after 1 s and then every 3 s. The pipeline telemetry timer
    /// first fires after 1 s and then every 1 s.
    /// </summary>
    private System.Threading.Timer? _hardwareUsageTimer, _pipelineTelemetryTimer;
    private long _pipelineTelemetrySequence;
    private int _remoteSessionVideoFallbackMask;
    private long _lastPipelineTelemetrySampleTick;
    /// <summary>
    /// 0/1 guard taken with CompareExchange in SampleHardwareLoad, so at most one sample runs at a
    /// time.
    /// </summary>
    private int _hardwareSampleBusy;
    private int _tcpConsecutivePDrops;
    private int _pipelineStableTelemetryScheduled;
    private long _timeAt10FpsMs, _timeAt20FpsMs, _timeAt30FpsMs, _timeAt40FpsMs, _timeAt50FpsMs, _timeAt60FpsMs;
    private long _totalFramesSent, _totalBytesSent;
    private ChatService? _chat;
    private ChatWindow? _chatWindow;
    private PingResponder? _pingResponder;
    private string? _viewerHostname;
    private long _encodedFrameReadyVersion;
    private long _nextInputStateVersion;
    private bool _leftPressed, _rightPressed, _middlePressed, _x1Pressed, _x2Pressed;
    private int _lastInputX, _lastInputY;
    private int _inputRateCount;
    private long _lastInputRateLog;
    private const int MaxInboundInputPerSecond = 500;
    private long _inputAcksSent;
    private long _inputApplyFailures;
    private long _inputHostCoalesced;
    private long _inputRenderBound;
    private long _inputRenderCompleted;
    private long _inputRenderExpired;
    private long _videoRenderedAcksReceived;
    private long _lastVideoRenderedAckTick;
    private long _inputEventsReceived;
    private long _inputRateDropped;
    private long _routineIdrAcksIgnored;
    private int _streamLoopExited;
    private long _hostMediaRecoveryRequests;
    private long _hostMediaForcedReconnects;
    /// <summary>
    /// One token shared by every background loop and task started from the constructor and
    /// StartVideoPipelineEarly.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Holds the registration returned for each message type registered in the constructor.
    /// </summary>
    private readonly List<IDisposable> _messageRegs = new();
    private readonly ManualResetEventSlim _inputSignal = new(false);
    private readonly object _pressedInputLock = new();
    private readonly object _inputReceiveGate = new();
    private readonly InputPointerOrderState _pointerOrder = new();
    private readonly Dictionary<string, (long Version, bool WasPressed)> _inputStateVersions = new();
    private readonly HashSet<byte> _pressedKeys = new();
    private long _lastReportCap, _lastReportSent, _lastReportEmpty, _lastReportSentBytes;
    private const int BITRATE_MIN = 64000;
    private long _inputRateWindowStart = Environment.TickCount64;
    private readonly TelemetryDistribution _inputHostQueueLatency = new(256);
    private readonly TelemetryDistribution _inputAgentLatency = new(256);
    private readonly object _inputRenderLock = new();
    private readonly List<InputRenderCandidate> _pendingInputRender = new();
    private readonly ConcurrentDictionary<uint, InputRenderCandidate[]> _inputRenderByRtp = new();
    private readonly ConcurrentDictionary<long, InputRenderCandidate> _inputRenderBySequence = new();
    private readonly TelemetryDistribution _inputApplyToRenderLatency = new(256);
    private readonly ConcurrentDictionary<long, byte> _recentInputSequences = new();
    private readonly ConcurrentDictionary<long, CachedInputAck> _recentInputAcks = new();
    private readonly HostMediaProgressPolicy _hostMediaProgressPolicy = new();
    /// <summary>
    /// The controller starts at 60 fps in free-bandwidth mode: at its 12 Mbps ceiling, without a
    /// startup probe ramp.
    /// </summary>
    private readonly RealtimeNetworkController _sessionController = new(initialMaximumFps: 60, freeBandwidthMode: true);
    private readonly VisualRefinementHealthPolicy _visualRefinementHealth = new();
    /// <summary>
    /// The starting targets are 12,000,000 bps and 60 fps. ApplyUnifiedMediaTargets compares new
    /// decisions against these fields.
    /// </summary>
    private int _currentBitrate = 12_000_000;
    private int _currentPacerBitrate = 12_000_000;
    private int _currentEncoderBudget = 12_000_000;
    private int _currentControllerFps = 60;
    /// <summary>
    /// Starts at BITRATE_MIN (64,000 bps) and is passed as the floor argument on every
    /// ApplySessionTargets call.
    /// </summary>
    private int _mediaBitrateFloorBps = BITRATE_MIN;
    /// <summary>
    /// Guards the four current-target fields above, so a reader never sees the network, pacer,
    /// encoder and fps values from different decisions.
    /// </summary>
    private readonly object _mediaTargetLock = new();
    /// <summary>
    /// Serializes calls into _sessionController, as the constructor does around ResetForPathChange.
    /// </summary>
    private readonly object _controllerLock = new();
    /// <summary>
    /// Stored as an int so Volatile can read and write it. ApplyPathBitratePolicyAsync writes Wifi
    /// on every confirmed path, TCP included.
    /// </summary>
    private int _classifiedPathKind = (int)SceneLinkPathKind.Wifi;
    private readonly object _adaptiveDecisionLock = new();
    private long _lastCursorShapePollTick;
    private long _lastWindowDragHintPollTick;
    private int _routeMigrationRunning;
    private const int WindowDragHintPollIntervalMs = 33;
    private int _lastPublishedCursorShape = -1;
    private string _lastWindowDragHintSignature = "none";
    private long _lastPublishedScreenConfigurationVersion = -1;
    private long _pendingScreenPresentationVersion;
    private long _pendingScreenPresentationStartedTick;
    private uint _pendingScreenPresentationRtpTimestamp;
    private long _screenPresentationsConfirmed;
    /// <summary>
    /// Static, so it works without an instance; every line goes through LogHelper to the shared
    /// _logFile.
    /// </summary>
    private static void Log(string msg)
    {
        LogHelper.Write(_logFile, msg);
    }
    /// <summary>
    /// Read only by SampleHardwareLoad, which forwards each snapshot to the capture service.
    /// </summary>
    private readonly HardwareUsageSampler _hardwareUsage = new();
    /// <summary>
    /// Reference point for the elapsed_ms value reported when the video pipeline starts.
    /// </summary>
    private readonly long _sessionStartedTick = Environment.TickCount64;
    private long _lastQualityBucketTick = Environment.TickCount64;
    /// <summary>
    /// Bounds for the per-frame admission estimate below. Its starting value, 24,000 bytes, lies
    /// between 8,000 and 512,000.
    /// </summary>
    private const int MinimumNormalFrameAdmissionEstimateBytes = 8_000;
    private const int MaximumNormalFrameAdmissionEstimateBytes = 512_000;
    private readonly AdaptiveKeyframeRecoveryPolicy _adaptiveKeyframeRecovery = new();
    private readonly object _adaptiveKeyframeRecoveryLock = new();
    private int _normalFrameAdmissionEstimateBytes = 24_000;
    private long _normalFrameAdmissionEstimateUpdatedMs;
    private long _lastVideoAdmissionBlockedMs;
    private readonly BackpressureKeyframeRecoveryPolicy _backpressureKeyframeRecovery = new();
    private DateTime _lastTwccDebugLog = DateTime.MinValue;
    private long _twccFeedbackCount;
    /// <summary>
    /// Initialised to -1. In ApplyUnifiedMediaTargets the RTT inflation is clamped with Math.Max(0,
    /// rtt - baseline): a latest RTT of -1 against a 20 ms baseline reports 0, not -21.
    /// </summary>
    private double _latestNetworkRttMs = -1, _minimumObservedNetworkRttMs = -1;
    private double _latestRawMediaRttMs = -1;
    private double _smoothedRecoveryRttMs = -1;
    private double _latestNetworkLossFraction, _latestNetworkJitterMs;
    private double _latestTwccDelayVariationMs;
    private double _latestTwccOneWayQueueDelayMs;
    private double _latestTwccConfirmedBitrateBps;
    private long _latestTwccBytesInFlight;
    private long _latestTwccAcknowledgedBytes;
    private double _latestTwccLossFraction;
    private int _latestTwccReceivedCount, _latestTwccLostCount;
    private long _lastNetworkFeedbackTick;
    private int _networkFeedbackSeen;
    private long _visualProbesSent;
    private long _visualProbeResults;
    private long _visualProbeWarnings;
    private long _visualProbeFailures;
    private long _visualProbeTimeouts;
    /// <summary>
    /// Pending visual probes keyed by a uint, held in a concurrent map because probe sends and
    /// results may run on different threads.
    /// </summary>
    private readonly ConcurrentDictionary<uint, long> _pendingVisualProbes = new();
    private long _lastVisualWarningTick, _lastVisualFailureTick, _lastVisualTimeoutTick;
    private int _consecutiveVisualGoodResults;
    private long _lastTxIncompleteObserved, _lastTxIncompleteTick;
    private long _lastPacerDroppedFullObserved, _lastPacerDroppedStaleObserved, _lastSevereNetworkFaultTick;
    private long _lastAudioCaptureErrorsObserved, _lastAudioDecodeErrorsObserved, _lastAudioOverflowsObserved, _lastAudioFaultTick;
    private long _qualityFloorSinceTick;
    private long _adaptiveBytesSent, _adaptiveFramesSent;
    private int _latestSceneDemandBps;
    private double _latestBandwidthEfficiencyPercent;
    private int _latestSceneAverageFrameBytes;
    private long _videoAdmissionSkips;
    private long _readyEncodedFramesDrained;
    private long _readyEncodedUrgentDrains;
    private long _readyEncodedDrainBlocked;
    private long _readyEncodedReanchors;
    private long _lastReadyEncodedAgeUs;
    private long _readyEncodedWindowMaxAgeUs;
    private long _controllerReadyEncodedAgeUs;
    private long _maximumReadyEncodedAgeUs;
    private long _routineKeyframesSent;
    private long _recoveryKeyframesTracked;
    private long _pliCoalescedByTransportRecovery;
    private int _adaptiveRetryPreparationRequested;
    private AdaptiveSessionDecision _lastAdaptiveDecision;
    private long _lastAdaptiveDecisionTick;
    private int _lastAdaptivePeerEpoch;
    private bool _lastTransportEstablished;
    /// <summary>
    /// Volatile because the video_ok handler sets it on a message thread while other threads read
    /// it. Once set, it is never cleared in this code.
    /// </summary>
    private volatile bool _viewerDecodedOk;
    private long _viewerDecodedOkTick;
    private int _startupRefinementRequested;
    /// <summary>
    /// Read by RequestSessionStateAsync: once it is true, the session state request retries stop.
    /// </summary>
    private bool _viewerSupportsVisualProbes;
    /// <summary>
    /// When this is false, the video_ok handler resets the adaptive keyframe recovery policy.
    /// </summary>
    private bool _viewerSupportsIdrDecodeAck;
    private bool _viewerSupportsRtx;
    private bool _viewerVideoPaused;
    /// <summary>
    /// Nonzero means teardown has begun. SampleHardwareLoad and RequestSessionStateAsync check it
    /// before doing work.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// Order matters here. The capture service and telemetry come first, then a forced initial
    /// media target, then timers and background work, then peer events and message handlers, and
    /// only then StartVideoPipelineEarly, so the handlers are in place when frames start flowing.
    /// Chat, ping, the input agent and audio start last; each is wrapped so its failure does not
    /// stop the session.
    /// </summary>
    public HostSession(PeerService peer, string ourPeerId)
    {
        _peer = peer;
        // Times only the ScreenCaptureService constructor, so the measured cost excludes
        // everything else in this constructor.
        var captureInitializationTimer = Stopwatch.GetTimestamp();
        _capture = new ScreenCaptureService();
        _captureInitializationMs = (long)Stopwatch.GetElapsedTime(captureInitializationTimer).TotalMilliseconds;
        _sessionEpoch = peer.CurrentSessionEpoch;
        _lastAdaptivePeerEpoch = peer.CurrentSessionEpoch;
        _lastTransportEstablished = peer.IsEstablished;
        _txIncompleteBaseline = peer.TxIncompleteFrames;
        _qualityTelemetry = new SessionQualityTelemetry("host", peer.TelemetrySessionId);
        _capture.SetTelemetrySessionId(peer.TelemetrySessionId);
        // Capture events are hooked before any frame can be produced by the stream loop started
        // further down.
        _capture.EncodedFrameReady += OnEncodedFrameReady;
        _capture.AsyncCaptureFallbackActivated += OnAsyncCaptureFallbackActivated;
        _capture.StagingRingFallbackActivated += OnStagingRingFallbackActivated;
        _capture.CaptureRecoveryStateChanged += OnCaptureRecoveryStateChanged;
        _qualityTelemetry.Event("session_start",
            $"epoch={_sessionEpoch} established={peer.IsEstablished} initial_bitrate_kbps={_currentBitrate / 1000}");
        // An empty detail and 0 are passed for the session_start pipeline sample.
        ReportVideoPipelineTelemetry("session_start", string.Empty, 0);
        AdaptiveSessionDecision startupDecision;
        // Resets the controller under _controllerLock with the path-change flag false and the
        // capture service's maximum fps, producing the first decision.
        lock (_controllerLock) startupDecision = _sessionController.ResetForPathChange(false, _capture.MaximumFps, Environment.TickCount64);
        _peer.SetPacingProfile(false, strictCeiling: true);
        // force is true so the first decision reaches the encoder and pacer even when it equals
        // the 12 Mbps and 60 fps already in the fields.
        ApplyUnifiedMediaTargets(startupDecision, "session-start", force: true);
        _hardwareUsageTimer = new System.Threading.Timer(
            _ => SampleHardwareLoad(),
            null, dueTime: 1000, period: 3000);
        _pipelineTelemetryTimer = new System.Threading.Timer(
            _ => ReportPeriodicPipelineTelemetry(),
            null, dueTime: 1000, period: 1000);
        // Fire-and-forget; the task ends on cancellation, on a relay rejection, or after
        // classifying the path.
        _ = Task.Run(() => ApplyPathBitratePolicyAsync(_cts.Token));
        // Warms the encoder off the constructor thread and records whether it succeeded and how
        // long it took.
        _ = Task.Run(() =>
        {
            var warmupTimer = Environment.TickCount64;
            bool ready = _capture.WarmupEncoder();
            long elapsed = Math.Max(0L, Environment.TickCount64 - warmupTimer);
            _qualityTelemetry.Event("encoder_prewarmed",
                $"ready={(ready ? 1 : 0)} elapsed_ms={elapsed}");
            ReportVideoPipelineTelemetry("encoder_prewarmed", $"ready_{(ready ? 1 : 0)}_elapsed_{elapsed}ms", 0);
        });

        // These peer events are hooked only after the initial targets are applied.
        _peer.KeyframeRequested += OnKeyframeRequested;
        _peer.RtcpReportReceived += OnRtcpReport;
        _peer.TwccFeedbackProcessed += OnTwccFeedback;
        _peer.PeerDisconnected += OnPeerDisconnected;
        _peer.IceRestartCompleted += OnIceRestartCompleted;
        // NetworkChangeWatcher.NetworkChanged is a static event, so this subscription outlives the
        // instance unless it is removed.
        NetworkChangeWatcher.NetworkChanged += OnNetworkChanged;

        _messageRegs.Add(_peer.RegisterMessageHandler("input", HandleRemoteInput));
        _messageRegs.Add(_peer.RegisterMessageHandler("bye", HandleBye));
        _messageRegs.Add(_peer.RegisterMessageHandler("get_monitors", _ => SendMonitorList()));
        _messageRegs.Add(_peer.RegisterMessageHandler("get_screen_config", _ => SendScreenConfig()));
        _messageRegs.Add(_peer.RegisterMessageHandler("switch_monitor", HandleSwitchMonitor));
        _messageRegs.Add(_peer.RegisterMessageHandler("audio_toggle", HandleAudioToggle));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_pause", HandleVideoPause));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_safe_mode", HandleVideoSafeMode));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_fallback_restore", HandleVideoFallbackRestore));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_startup_recovery", HandleVideoStartupRecovery));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_producer_recovery", HandleVideoProducerRecovery));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_keyframe_request", HandleVideoKeyframeRequest));
        _messageRegs.Add(_peer.RegisterMessageHandler("client_info", HandleClientInfo));
        // The viewer's first confirmation that it decoded video. Later video_ok messages change
        // nothing.
        _messageRegs.Add(_peer.RegisterMessageHandler("video_ok", _ =>
        {
            if (!_viewerDecodedOk)
            {
                _viewerDecodedOk = true;
                // CompareExchange stores the tick only while the field is still 0, so the first
                // confirmation time is kept.
                Interlocked.CompareExchange(ref _viewerDecodedOkTick, Environment.TickCount64, 0);
                Log("video_ok recebido do viewer - startup burst encerrado");
                _qualityTelemetry.Event("video_ok_received");
                // A viewer without IDR decode acks gives no further keyframe confirmation, so
                // video_ok is taken as enough to reset recovery. The reset runs under its lock.
                if (!Volatile.Read(ref _viewerSupportsIdrDecodeAck))
                {
                    lock (_adaptiveKeyframeRecoveryLock) _adaptiveKeyframeRecovery.Reset();
                }
            }
        }));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_rendered", HandleVideoRendered));
        _messageRegs.Add(_peer.RegisterMessageHandler("input_rendered_ack", HandleInputRenderedAck));
        _messageRegs.Add(_peer.RegisterMessageHandler("viewer_capacity", HandleViewerCapacity));
        _messageRegs.Add(_peer.RegisterMessageHandler("idr_decoded", HandleIdrDecoded));
        _messageRegs.Add(_peer.RegisterMessageHandler("video_diag_request", HandleVideoDiagRequest));
        _messageRegs.Add(_peer.RegisterMessageHandler("visual_probe_result", HandleVisualProbeResult));
        _messageRegs.Add(_peer.RegisterMessageHandler("clipboard_paste", HandleClipboardPaste));
        _messageRegs.Add(_peer.RegisterMessageHandler("route_migration_request", HandleRouteMigrationRequest));

        // Sends the screen configuration and monitor list, then starts the stream loop and the
        // watchdog loops.
        StartVideoPipelineEarly();
        // Runs beside the video path, so a slow viewer reply never delays the first frame.
        _ = Task.Run(() => RequestSessionStateAsync(_cts.Token));

        // Chat — inicializa no Application dispatcher. Quando uma mensagem
        // chega, abre ChatWindow pro host.
        try
        {
            // Application.Current is null when no WPF application is running; chat is then skipped
            // without error.
            var appDispatcher = Application.Current?.Dispatcher;
            if (appDispatcher != null)
            {
                _chat = ChatService.CreateForDispatcher(_peer, appDispatcher);
                // Incoming chat is marshalled to the UI dispatcher, because the window must be
                // created on that thread.
                _chat.OnMessageReceived += _ => appDispatcher.BeginInvoke(new System.Action(OpenChatWindowIfNeeded));
                Log("ChatService initialized for host");
            }
        }
        catch (Exception ex) { Log($"ChatService init ERR: {ex.Message}"); }

        // PingResponder — host responde a "ping" do viewer.
        try
        {
            // A failure here is only logged. The session continues, but ping requests get no
            // reply.
            _pingResponder = new PingResponder(_peer);
            Log("PingResponder initialized for host");
        }
        catch (Exception ex) { Log($"PingResponder init ERR: {ex.Message}"); }

        // Warm-up InputAgent em background pra evitar primeiro input atrasado.
        _ = Task.Run(() =>
        {
            try
            {
                var ok = InputService.EnsureConnected();
                if (ok) Log("InputAgent diag: pipe OK — input remoto disponivel");
                else Log("InputAgent diag: pipe FAIL — helper service nao responde (verifique 'sc query NortaRelHelper' e antivirus do cliente)");
            }
            catch (Exception ex) { Log($"InputAgent diag ERR: {ex.GetType().Name}: {ex.Message}"); }
        });

        // SessionOptimizer + audio: trabalho de background que NÃO bloqueia o envio do primeiro
        // frame. O caminho de vídeo já está em streaming agora (StartVideoPipelineEarly já rodou).
        // Liga captura+playback de áudio em paralelo.
        _ = Task.Run(() =>
        {
            try { SessionOptimizer.Optimize(); }
            catch (Exception ex) { Log($"SessionOptimizer ERR: {ex.Message}"); }
            try { _peer.EnableAudioCapture(PeerService.AudioSourceMode.SystemPlusMic); }
            catch (Exception ex) { Log($"EnableAudioCapture falhou (continuando sem audio): {ex.Message}"); }
            try { _peer.EnableAudioPlayback(); }
            catch (Exception ex) { Log($"EnableAudioPlayback falhou (continuando): {ex.Message}"); }
        });
    }

    /// <summary>
    /// Captura a geometria primária e entra no loop de captura/encode imediatamente após a readiness.
    /// Não espera viewer info, TWCC, timers de background nem SDP.
    /// </summary>
    private void StartVideoPipelineEarly()
    {
        Interlocked.Exchange(ref _videoPipelineStartedTick, Environment.TickCount64);
        var (w, h) = _capture.ScreenSize();
        Log($"HostSession screen size: {w}x{h}");
        // Notifica o viewer dos monitores disponíveis.
        SendScreenConfig();
        SendMonitorList();
        _qualityTelemetry.Event("video_pipeline_started_early",
            $"source={w}x{h} elapsed_ms={Math.Max(0L, Environment.TickCount64 - _sessionStartedTick)}");
        // LongRunning gives StreamLoop its own thread instead of holding a thread-pool worker for
        // the whole session.
        _ = Task.Factory.StartNew(() => StreamLoop(_cts.Token), _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        // The three watchdogs run on the thread pool and stop when _cts is cancelled.
        _ = Task.Run(() => FeedbackWatchdogLoop(_cts.Token));
        _ = Task.Run(() => ConnectionWatchdogLoop(_cts.Token));
        _ = Task.Run(() => HostMediaProgressWatchdogLoop(_cts.Token));
    }

    /// <summary>
    /// Solicita o estado da sessão ao viewer sem bloquear o caminho inicial da imagem.
    /// </summary>
    private async Task RequestSessionStateAsync(CancellationToken ct)
    {
        var delaysMs = new[] { 0, 400, 900, 1800 };
        try
        {
            for (int attempt = 0; attempt < delaysMs.Length; attempt++)
            {
                if (delaysMs[attempt] > 0)
                    await Task.Delay(delaysMs[attempt], ct).ConfigureAwait(false);
                // Checked after each wait, so a reply that arrives during a delay cancels the next
                // send.
                if (ct.IsCancellationRequested || _disposed != 0 || Volatile.Read(ref _viewerSupportsVisualProbes))
                    return;
                _qualityTelemetry.Event("session_state_request_sent", $"attempt={attempt + 1}");
                await _peer.SendJsonAsync(new { type = "session_state_request" }).ConfigureAwait(false);
            }
            // Telemetry records when the viewer never answered within the four attempts.
            if (!Volatile.Read(ref _viewerSupportsVisualProbes))
                _qualityTelemetry.Event("session_state_request_retry_exhausted");
        }
        catch (OperationCanceledException) { /* host desconectou antes do hello tardio */ }
        catch (ObjectDisposedException) { /* PeerService liberado no teardown */ }
        catch (InvalidOperationException ex) { Log("RequestSessionStateAsync invalid state: " + ex.Message); }
    }

    /// Aplica uma decisão única do controlador e envia para pacer e encoder.
    /// Sem mudança de alvo (e sem force) nada é reconfigurado.
    private void ApplyUnifiedMediaTargets(AdaptiveSessionDecision decision, string source, bool force = false)
    {
        int newNetwork = decision.NetworkBitrateBps;
        int newPacer = decision.PacerBitrateBps > 0 ? decision.PacerBitrateBps : decision.NetworkBitrateBps;
        int newEncoder = decision.EncoderBudgetBps;
        int newFps = _capture.MaximumFps;
        int oldNetwork, oldPacer, oldEncoder, oldFps;
        lock (_mediaTargetLock)
        {
            oldNetwork = _currentBitrate; oldPacer = _currentPacerBitrate;
            oldEncoder = _currentEncoderBudget; oldFps = _currentControllerFps;
            bool changed = force || newNetwork != oldNetwork || newPacer != oldPacer
                || newEncoder != oldEncoder || newFps != oldFps;
            // Returning inside the lock leaves all four fields and the encoder and pacer
            // untouched.
            if (!changed) return;
            _currentBitrate = newNetwork;
            _currentPacerBitrate = newPacer;
            _currentEncoderBudget = newEncoder;
            _currentControllerFps = newFps;
            // Closing the previous segment before changing the denominator keeps
            // Session FPS equal to frames actually submitted over wall-clock time.
            AccumulateQualityBucket(oldFps, Environment.TickCount64);
            // Encoder and pacer are updated inside the lock, so two decisions applied at once
            // cannot interleave their settings. The pacer takes kbps, hence the division by 1000.
            _capture.ApplySessionTargets(_currentEncoderBudget, newFps, Volatile.Read(ref _mediaBitrateFloorBps));
            _peer.SetPacingRate(_currentPacerBitrate / 1000);
        }
        // The log and the telemetry line are built after the lock is released, with old values
        // from the snapshot and new values from the fields.
        Log($"AdaptiveSession[{source}] reason={decision.Reason} " +
            $"network={oldNetwork / 1000}->{_currentBitrate / 1000}k pacer={oldPacer / 1000}->{_currentPacerBitrate / 1000}k " +
            $"encoder={oldEncoder / 1000}->{_currentEncoderBudget / 1000}k fps={oldFps}->{_currentControllerFps}(fixed)");
        _qualityTelemetry.Event("adaptive_session_target",
            $"source={source} reason={decision.Reason} controller=free_bandwidth_queue state={decision.ControlState} " +
            $"network_kbps={_currentBitrate / 1000} pacer_target_kbps={_currentPacerBitrate / 1000} " +
            $"encoder_budget_kbps={_currentEncoderBudget / 1000} encoder_headroom={SessionQualityTelemetry.F(decision.EncoderHeadroom, "F3")} target_fps={_currentControllerFps} " +
            $"util_pct={SessionQualityTelemetry.F(decision.Utilization * 100.0, "F0")} " +
            $"qdelay_ms={SessionQualityTelemetry.F(decision.QueueDelayMs, "F1")} " +
            $"worker_capacity_fps={SessionQualityTelemetry.F(decision.SmoothedWorkerCapacityFps, "F1")} " +
            $"rtt_ms={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkRttMs), "F1")} " +
            $"rtt_base_ms={SessionQualityTelemetry.F(decision.BaselineRttMs, "F1")} " +
            $"rtt_inflation_ms={SessionQualityTelemetry.F(Math.Max(0.0, Volatile.Read(ref _latestNetworkRttMs) - decision.BaselineRttMs), "F1")} " +
            $"loss_pct={SessionQualityTelemetry.F(Volatile.Read(ref _latestNetworkLossFraction) * 100.0, "F2")} " +
            $"pacer_ms={SessionQualityTelemetry.F(_peer.VideoPacerQueueDelayMs, "F1")} pacer_queued_bytes={_peer.VideoPacerQueuedBytes} " +
            $"confirmed_kbps={SessionQualityTelemetry.F(decision.ConfirmedBitrateBps / 1000.0, "F0")} " +
            $"inflight_bytes={decision.BytesInFlight} cwnd_bytes={decision.CongestionWindowBytes} total_window_fill_bytes={decision.TotalWindowFillBytes} " +
            $"inflight_ratio={SessionQualityTelemetry.F(decision.InFlightRatio, "F2")} window_fill_ratio={SessionQualityTelemetry.F(decision.WindowFillRatio, "F2")}");
    }

    /// Amostra CPU/GPU sob demanda. O timer nunca acumula execuções: se uma leitura lenta ainda
    /// estiver ativa, o tick seguinte é descartado em vez de consumir threads do ThreadPool.
    private void SampleHardwareLoad()
    {
        // Skips when disposing, or when another sample already holds the busy flag (0 to 1).
        if (Volatile.Read(ref _disposed) != 0
            || Interlocked.CompareExchange(ref _hardwareSampleBusy, 1, 0) != 0)
            return;
        try
        {
            var snapshot = _hardwareUsage.Sample();
            _capture.UpdateHardwareLoad(snapshot.ProcessCpuPercent, snapshot.GpuPercent, snapshot.SystemCpuPercent);
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex) { Log("Hardware load sample ERR: " + ex.Message); }
        finally { Volatile.Write(ref _hardwareSampleBusy, 0); }
    }

    // Um host tem apenas direct P2P ou recusa a sessao. Caminho por servidor nao e fallback de midia.
    private int _pathPolicyRunId;
    /// <summary>
    /// Each call takes a new run id. A run that finishes polling after a newer run has started
    /// exits without touching the path settings.
    /// </summary>
    private async Task ApplyPathBitratePolicyAsync(CancellationToken ct)
    {
        int runId = Interlocked.Increment(ref _pathPolicyRunId);
        try
        {
            string? iceType = null, iceProtocol = null;
            // Polls ICE up to 20 times, 250 ms apart (about 5 s), until both the candidate type
            // and the protocol are known.
            for (int attempt = 0; attempt < 20 && !ct.IsCancellationRequested; attempt++)
            {
                iceType = _peer.GetActiveIceCandidateType();
                iceProtocol = _peer.GetActiveIceProtocol();
                if (!string.IsNullOrEmpty(iceType) && !string.IsNullOrEmpty(iceProtocol))
                    break;
                await Task.Delay(250, ct).ConfigureAwait(false);
            }

            // Only the latest, uncancelled run may apply the policy. If both values are still
            // empty after polling, the path is handled as non-relay.
            if (ct.IsCancellationRequested || runId != Volatile.Read(ref _pathPolicyRunId))
                return;

            // A relay candidate ends the session through the peer with this session's epoch. No
            // pacing or capture settings are changed first.
            if (string.Equals(iceType, "relay", StringComparison.OrdinalIgnoreCase))
            {
                Log("SECURITY: ICE relay path rejected - NortaRel is direct P2P only");
                _qualityTelemetry.Event("relay_path_rejected", "policy=p2p_only");
                _peer.NotifyPeerDisconnected("relay path rejected by P2P-only policy", _sessionEpoch);
                return;
            }

            // TCP is detected only to tell the capture service. The pacing profile and bitrate
            // targets are the same for UDP and TCP.
            bool tcpPath = TcpPathAdaptationPolicy.IsTcpProtocol(iceProtocol);
            Volatile.Write(ref _classifiedPathKind, (int)SceneLinkPathKind.Wifi);
            // Um teto de caminho não pode invadir a meta de uma sessão já ancorada.
            _capture.SetLanPath(false);
            _capture.SetTcpPath(tcpPath);
            _peer.SetPacingProfile(false, strictCeiling: true);

            Log($"Direct P2P path confirmed: ICE '{iceType ?? "?"}' over {iceProtocol ?? "?"} - unified media policy preserved");
            _qualityTelemetry.Event("path_confirmed",
                $"ice_type={iceType ?? "unknown"} protocol={iceProtocol ?? "unknown"} path=direct_p2p action=keep_current_targets " +
                $"pacing_factor={SessionQualityTelemetry.F(_peer.VideoPacerFactor, "F2")}");
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        catch (Exception ex) { Log("ApplyPathBitratePolicy ERR: " + ex.Message); }
    }
}
