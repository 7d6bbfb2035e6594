using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NortaRel.Services;
using NortaRel.Core;
using NortaRel.Media.Video;
using NortaRel.Network.Signaling;
using BitmapSource  = System.Windows.Media.Imaging.BitmapSource;
using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace NortaRel.Views
{
    public partial class ViewerWindow : Window
    {
        private readonly PeerService _peer;
        private readonly NortaRel.Core.SessionQualityTelemetry _qualityTelemetry;
        private readonly NortaRel.Services.ViewerInputSender _inputSender;
        /// <summary>
        /// Callbacks of System.Threading.Timer run on the thread pool, not the dispatcher, so
        /// anything they touch on the window must be marshalled.
        /// </summary>
        private System.Threading.Timer? _dispatcherLagTimer;
        private long _renderCoalescedFrames;
        private long _receivedFramesInWindow;
        private double _viewerDecodeMsEma;
        private double _viewerRenderMsEma;
        private double _viewerUiQueueMsEma;
        private const int VisualObservationCapacity = 600;
        private long _visualProbeReceived;
        private long _visualProbeResults;
        private long _visualProbeWarnings;
        private long _visualProbeFailures;
        private long _visualRenderDrops;
        private long _lastVisualWarningTick;
        private long _lastVisualFailureTick;
        private long _lastVisualRenderDropTick;
        /// <summary>
        /// Int flags like this one are used as 0/1 guards so Interlocked.Exchange or
        /// CompareExchange can make a branch fire once.
        /// </summary>
        private int _startupSafeModeTriggered;
        private int _sessionVideoFallbackMask;
        private long _sessionFallbackHealthySinceTick;
        private long _fallbackRenderedBaseline;
        private long _fallbackDecodedBaseline;
        private long _fallbackErrorBaseline;
        private int _fallbackFastProbeUsed;
        private int _startupRecoveryStage;
        private long _startupRecoveryStartedTick;
        private long _firstDecodedAttemptMs;
        private int _startupTransportReconnectTriggered;
        private long _startupRecoveryCircuitStartedTick;
        private int _startupTransportReconnectsInWindow;
        private long _startupRemoteRecoveryLastTick;
        private int _lastPresentationMode;
        private int _pipelineStableTelemetryScheduled;
        private System.Threading.Timer? _pipelineTelemetryTimer;
        private long _pipelineTelemetrySequence;
        private long _lastPipelineTelemetrySampleTick;
        private long _lastRenderedTick;
        private uint _lastDecodedRtpTimestamp;
        private uint _lastRenderedRtpTimestamp;
        // Real wall-clock time the viewer spend in WindowState.Minimized, accumulated across
        // every Minimized→restored transition. PeerService reads a snapshot of this via a getter
        // wired at Connect time and embeds it in SessionReport. 0 = no minimize observed.
        // _minimizedStartedTick is sentinel: -1 = not currently minimized; ≥0 = tick at which the
        // current Minimized state began.
        private long _minimizedStartedTick;
        private long _minimizedTotalMs;
        private long _networkChangeCount;
        private long _reconnectCount;
        private NetworkTransitionState _networkTransition;
        private long _networkTransitionSequence;
        private readonly FileTransferService _fileTransfer;
        private readonly ViewerDropHandler _dropHandler;
        private ClipboardService? _clipboardSession;
        private bool _suppressPasteVKeyUp;
        private ChatService? _chat;
        private ChatWindow? _chatWindow;
        private FileTransferWindow? _fileManagerWindow;
        private IDisposable? _screenConfigReg;
        private IDisposable? _monitorListReg;
        private IDisposable? _frameDiagReg;
        private IDisposable? _visualProbeReg;
        private IDisposable? _sessionStateRequestReg;
        private IDisposable? _cursorShapeReg;
        private IDisposable? _captureRecoveryReg;
        private IDisposable? _windowDragHintReg;
        private IDisposable? _routeMigrationReg;
        private int _captureRecoveryAwaitingFrame;
        private WindowDragHintState _windowDragHint;
        private ActiveWindowDragState _activeWindowDrag;
        /// <summary>
        /// Volatile because input handling and other threads read it without a lock.
        /// </summary>
        private volatile bool _leftButtonDown;
        private int _leftDragStartX;
        private int _leftDragStartY;
        private int _lastPointerX;
        private int _doubleClickAnchorX;
        private int _doubleClickAnchorY;
        private long _doubleClickAnchorTick;
        private int _lastPointerY;
        private PingClient? _pingClient;
        private HwDecoder? _decoder;
        private WriteableBitmap? _wbmp;
        // GpuFramePresenter zero-copy NV12→D3D11 path. Fields null when the
        // feature flag is OFF (the legacy WriteableBitmap.WritePixels path runs unchanged) and
        // also defensively null when the flag is ON but D3D11 device creation failed, falling
        // back to the WriteableBitmap path per-frame.
        private GpuFramePresenter? _gpuPresenter;
        private int _gpuPresenterDisabled;
        private int _gpuPresenterFailures;
        private int _decoderPrewarmGeneration;
        private int _presenterPrewarmGeneration;
        /// <summary>
        /// Pixel size the current WriteableBitmap was created with. A decoded frame of a different
        /// size needs a new bitmap.
        /// </summary>
        private int _wbmpW, _wbmpH;
        private int _frameCount;
        private long _bytesInWindow;
        // Real (non-conceal) VCL NAL counter for the *current* compound frame.
        // Set by OnDecodedFrame from the OnNal callback's real-slice count. If the value at the next
        // IDR is >0 while no decode has succeeded since, the compound is stranded — restart decoder.
        private int _expectedVclNalCount;
        // ScreenImage é Stretch=Uniform num host fixo, então o retângulo
        // de pintura é menor que o host na direção não dominante (margens laterais ou verticais
        // de letterbox). O input pointer→remoto mapeia apenas esse retângulo, separado por eixo.
        private int _streamContentX;
        private int _streamContentY;
        private volatile bool _hasScreenConfiguration;
        private int _windowFitQueued;
        private int _lastFpsValue;
        // Single-slot pending render frame. Written by the UI dispatcher (OnDecodedFrame),
        // read+cleared by ApplyPendingRender also on the UI dispatcher. Both sides are in the same
        // thread context, so Interlocked would be overkill; the _renderQueued bool provides a
        // synchronization point — if true, ApplyPendingRender is already queued/running and will
        // consume the latest pending value. If false, OnDecodedFrame posts a new closure.
        private PendingRenderFrame _pendingRenderFrame;
        /// <summary>
        /// Plain bool with no Interlocked. It is safe only while both the writer and the reader
        /// stay on the UI dispatcher, as the comment above requires.
        /// </summary>
        private bool _renderQueued;
        // Single-slot guard. 1 while a Task.Run NetProbation round is in-flight; OnStreamControl
        // NetStabilizing drops any message that arrives when this is already 1.
        private int _netProbationRunning;
        // Monitor topology + display-mode-switch gate state.
        // _monitors: cached vm-global list (forwarded by ViewerInputSender wrapper).
        // _currentMonitorIndex: index of the streamed monitor in that list.
        // _monitorListRefreshTcs: resolves FilePayload.MonitorListRefresh handler; awaited by
        //   OnFullscreenClick to close the refresh race for fresh-list truth before sending msgs.
        private List<MonitorEntry> _monitors = new List<MonitorEntry>();
        private int _currentMonitorIndex = 0;
        private TaskCompletionSource<bool>? _monitorListRefreshTcs;
        private DispatcherTimer? _pingUiTimer;
        // thread.Timer-driven stream-stall watchdog, immune to
        // WM_TIMER coalescing. Callback body marshals action to UI via Dispatcher.Invoke;
        // STA-affinity preserved.
        private System.Threading.Timer? _stallWatchdogTimer;
        // Single-flight guard for ViewerTelemetry's WMI+DirectX sampling
        // (0 = free, 1 = sample in flight). Interlocked.Exchange ensures only one
        // Task.Run sample is ever running.
        private int _viewerTelemetrySampleBusy;
        // Updated on every window-state transition.
        private volatile bool _isMinimized;
        /// <summary>
        /// Plain bool, so it must only be read and written from one thread context.
        /// </summary>
        private bool _videoOkSent;
        // Received-frame count at the last successful decode.
        // Lets the watchdog distinguish "decoder paused while packets keep arriving" (a
        // decoder wedge) from "no packets arriving at all" (transport down).
        private long _streamReceivedAtLastDecode;
        // Sentinela: 0 = sem evidência armada corrente.
        private long _activeRtpStallEvidenceStartedTick;
        // Ticks monotônicos explícitos, sentinela 0 = nunca.
        private long _lastIdrFailureRestartTick;
        private long _lastVisualInputTick;
        private const int RenderAckIntervalMs = 100;
        /// <summary>
        /// Initialised to construction time rather than 0, so interval checks against it measure
        /// from window creation.
        /// </summary>
        private long _lastRenderAckTick = System.Environment.TickCount64;
        // Single-fire CAS guard for the stall watchdog branches.
        private int _stallReconnectRequested;
        // Transient escalation, reset on fresh frame, keyframe arrival, or reconnected.
        // Counts the latest fresh-fault stall episode only; it must never become permanent
        // enough to hide an independent later stall.
        private int _runtimeStallRecoveryStage;
        private int _stallRtcpKeyframeAttempts;
        // Last time we sent a control-channel RequestKeyframe, so we don't spam.
        private long _lastControlKeyframeRequestTick;
        // Stage timing/circuit state.
        private long _runtimeStallRecoveryStartedTick;
        private long _stallCircuitWindowStartedTick;
        private int _stallReconnectsInWindow;
        /// <summary>
        /// Static, so one value is shared by every ViewerWindow in the process rather than held per
        /// window.
        /// </summary>
        private static ViewerWindow? s_clipboardOwner;
        private long _dataPktCount;
        // Dispatcher-freeze diagnostic. Per-second window counters (reset on each log line):
        // _decodeFailuresTotal: TryDecodeNal returned 0 (decoder rejected push).
        // _concealedFramesTotal: decoded frames whose NV12 was produced from a stale base.
        // _renderedFramesTotal: bitmap dispatch (RenderFrameToBitmap successful invocations).
        private long _decodeFailuresTotal;
        private long _concealedFramesTotal;
        private long _renderedFramesTotal;
        // Cumulative counters across the *stream* (not per-second window).
        // Distinct from _decodeFailuresTotal etc which are reset each per-second log line. These feed
        // the 90s keep-alive summary log (gap-diagnosed 2026-06-12).
        private long _streamReceivedFrames;
        private long _streamDecodedFrames;
        private long _streamRenderedFrames;
        private long _streamDecodeFailures;
        private long _streamConcealedFrames;
        private long _streamRxMissingBaseline;
        private long _streamRxOutOfOrderBaseline;
        private long _streamRxMarkerBaseline;
        private long _streamRxAbandonedBaseline;
        private long _streamRxSecurityBaseline;
        private long _streamRxReorderBaseline;
        private long _healthMissingObserved;
        private long _healthSecurityObserved;
        private long _healthReorderObserved;
        private long _lastConnectionFaultTick;
        private long _healthAudioDecodeErrorsObserved;
        private long _healthAudioOverflowsObserved;
        private long _lastAudioFaultTick;
        private long _streamDecoderRejects;
        private long _streamAwaitingIdrSkips;
        // First-frame recovery: single fire guard so PeerService.ViewerFirstRenderTick
        // is set exactly once per stream session. Interlocked.Exchange sets 1 on the first OnDecodedFrame;
        // subsequent calls see 1.
        private int _firstRenderLogged;
        private int _decodeFailureStreak;
        private int _disconnectHandled;
        private volatile bool _micEnabled;
        private string? _lastDeadPathProtocol;
        private int _tcpStartupNoRtpRetryConsumed;
        private long _transportFirstFrameTick;
        private int _earlyUdpDropRecordedForTransport;
        private int _stableUdpHistoryRecorded;
        private int _stableRouteQualityRecorded;
        private int _viewerClosingByUser;
        private bool _isFullscreen;
        private WindowState _fullscreenPrevState;
        private Rect _fullscreenPrevBounds;
        private bool _fullscreenBarTimerWired;

        /// <summary>
        /// Upper bound on frames waiting for the decode worker. Queue overflows and the deepest
        /// queue seen are tracked in the two counters below.
        /// </summary>
        private const int MaximumPendingDecodeFrames = 12;
        private readonly Thread _decodeWorker;
        private int _decodeStopping;
        // Gate separado do worker para OnStreamNewSession: rejeita NALs antigos já na thread
        // de decode, durante o flush, antes de a nova sessão liberar o decode.
        private int _decodeQueueNeedsFlush;
        // Stream being restored after a queue overload. P-frames cannot decode until a legal
        // point arrives, so the worker refuses non-keyframes until PeerService requests a fresh IDR.
        private int _decodeQueueNeedsKeyframe;
        /// <summary>
        /// Cumulative counters, written with Interlocked elsewhere in this class or by plain
        /// increments. Read them with Interlocked.Read on 64-bit values shared across threads.
        /// </summary>
        private long _decodeQueueOverflows;
        private long _decodeQueueHighWatermark;

        internal event System.Action? Reconnected;

        /// <summary>
        /// Static, so it can be called from worker threads and static helpers without a window
        /// instance.
        /// </summary>
        private static void Log(string msg)
        {
            LogHelper.Write(_logFile, msg);
        }

        /// <summary>
        /// Rearms the decoder-progress watchdog baseline: the last-decode tick becomes now and the
        /// received-frame count at the last decode becomes the current received-frame count, so the
        /// watchdog does not act on a stale baseline.
        /// </summary>
        private void RearmDecodeProgress()
        {
            // The tick is written before the count. A reader between the two writes sees a fresh
            // tick with the old count, which only postpones watchdog action.
            Volatile.Write(ref _lastDecodedTick, Environment.TickCount64);
            Interlocked.Exchange(
                ref _streamReceivedAtLastDecode,
                Interlocked.Read(ref _streamReceivedFrames));
        }

        /// <summary>
        /// Single owner of the IDR-failure recovery policy. Sequence: cooldown gate → clear any
        /// frame not yet decoded and the flush/keyframe gates of the decode queue → restart the
        /// decoder in software under _decoderLock → reset the failure streak and the VCL NAL count
        /// → reset PLI backoff and request a keyframe from the host → diagnostic.
        /// Returns false only when the restart is cooldown-skipped (caller logs the skip); every
        /// other outcome is performed and reported.
        /// </summary>
        private bool TryRestartDecoderAfterIdrFailure(HwDecoder decoder, uint rtpTimestamp, int length)
        {
            long now = Environment.TickCount64;
            long last = Volatile.Read(ref _lastIdrFailureRestartTick);
            // Elapsed time since the last restart, or -1 when there has been none (tick sentinel
            // 0). Math.Max clamps to 0 if the stored tick is ahead of now. Example: last=10000 and
            // now=12500 give 2500; last=0 gives -1.
            long elapsedMs = last <= 0 ? -1 : Math.Max(0L, now - last);

            if (!DecoderIdrFailurePolicy.ShouldRestart(true, elapsedMs))
            {
                // A skipped restart leaves the stored tick alone, so the cooldown keeps counting
                // from the last restart that actually ran, not from this rejected attempt.
                return false;
            }

            // The tick is stamped before any work runs. Another IDR failure during the restart, or
            // just after it, then falls inside the cooldown instead of starting a second restart.
            Volatile.Write(ref _lastIdrFailureRestartTick, now);

            // Failure stage and code are read before the restart. The diagnostic then reports the
            // failure that caused this restart, not the state of the rebuilt decoder.
            string failureStage = decoder.LastFailureStage;
            int failureCode = decoder.LastFailureCode;

            // Queued frames belong to the failed decode context and are dropped. Both queue gates
            // are then lowered, because this method requests its own keyframe below. Leaving them
            // raised would keep the worker rejecting input after the restart.
            int cleared = ClearPendingDecodeFrames();
            Interlocked.Exchange(ref _decodeQueueNeedsFlush, 0);
            Interlocked.Exchange(ref _decodeQueueNeedsKeyframe, 0);

            bool restarted;
            // This restarts whatever decoder _decoder holds under the lock, not the passed-in
            // instance. If the field is null, restarted is false, but the counters are still
            // reset, a keyframe is still requested and telemetry is still sent.
            lock (_decoderLock)
            {
                restarted = _decoder?.RestartInSoftware("idr_decode_failure") ?? false;
            }

            // The streak restarts from zero so the failures of the old decoder instance do not
            // count against the new one.
            _decodeFailureStreak = 0;
            // A rebuilt decoder holds no SPS/PPS: count until the keyframe carries them.
            Volatile.Write(ref _expectedVclNalCount, 0);
            // PLI backoff is cleared so pacing earned before the restart does not carry into the
            // fresh decoder's keyframe requests.
            _pliBackoff.Reset();
            // The keyframe is requested only after the restart, so the IDR with its SPS/PPS
            // reaches the rebuilt decoder rather than the one being torn down.
            _peer.RequestKeyframe();

            // Example: "idr_decode_failure_decoder_restart success=1 cleared=3 bytes=4096
            // decoder_stage=<stage> decoder_code=<code>". The same text goes to the log, to the
            // quality event and, with spaces replaced, to the pipeline telemetry.
            string reason = $"idr_decode_failure_decoder_restart success={(restarted ? 1 : 0)} cleared={cleared} " +
                $"bytes={length} decoder_stage={failureStage} decoder_code={failureCode}";
            Log($"Decoder: {reason}");
            _qualityTelemetry.Event("idr_decode_failure",
                $"stream_epoch={Volatile.Read(ref _streamEpoch)} rtp_ts={rtpTimestamp} {reason}");
            // This must be the final live event before a possible StartupThirtySecondTimeout so
            // the Incidents dashboard keeps the recovery cause separate from the no-frame outcome.
            ReportVideoPipelineTelemetry(
                "watchdog_action",
                reason.Replace(' ', '_'),
                stage: "idr_decode_failure_restart",
                rtpTimestamp: rtpTimestamp);

            // True means the restart policy ran, even if RestartInSoftware itself failed. The
            // success flag in the reason string carries that outcome.
            return true;
        }

        /// <summary>
        /// Chains to the three-argument constructor with null as the last argument.
        /// </summary>
        internal ViewerWindow(PeerService peer, string remoteLabel)
            : this(peer, remoteLabel, null)
        {
        }
    }
}
