using System;
using System.Diagnostics;
using System.Threading;
using FFmpeg.AutoGen;
using NortaRel.Core;
using NortaRel.Media.Video;

namespace NortaRel.Services;

/// <summary>
/// Encoding: the <see cref="HwEncoder"/> at the captured size behind the
/// <see cref="AsyncRawVideoPipeline"/>, fed through the staging ring (async) or mapped and encoded
/// in place (synchronous, and GDI); keyframe requests, session targets and the statistics the
/// HostSession reports.
/// </summary>
internal sealed partial class ScreenCaptureService
{
    /// <summary>Short probe boost so the keyframe carries a visual signature.</summary>
    private const int ProbeBoostMs = 500;
    /// <summary>Longer boost while the viewer verifies the picture.</summary>
    private const int VerificationBoostMs = 2000;
    private const double StatisticsWindowSeconds = 3.0;

    private readonly object _encoderLock = new();
    private HwEncoder? _encoder;
    private AsyncRawVideoPipeline? _pipeline;
    private int _lastSubmittedSlot = -1;
    private long _lastPts = -1;
    /// <summary>The last-frame texture holds a desktop change not yet submitted for encoding.</summary>
    private bool _unsentChange;
    private long _lastSubmitTimestamp;

    private int _targetFps = H264EncoderProfile.DefaultNominalFps;
    private int _effectiveEncoderBitrate = H264EncoderProfile.DefaultBitrateBps;
    private int _encoderRateControlBitrate = H264EncoderProfile.DefaultBitrateBps;
    private int _encoderRateControlFps = H264EncoderProfile.DefaultNominalFps;
    private int _encoderBudgetBps = H264EncoderProfile.DefaultBitrateBps;
    private int _bitrateFloorBps = H264EncoderProfile.MinimumBitrateBps;
    private volatile bool _lanPath;
    private volatile bool _tcpPath;
    private double _processCpuPercent = -1, _gpuPercent = -1, _systemCpuPercent = -1;

    private readonly object _keyframeLock = new();
    private bool _keyframeArmed;
    private bool _visualRefreshArmed;
    private bool _startupRefinementArmed;
    private volatile bool _recoveryKeyframePending;
    private long _visualRefreshProtectedUntilTick;

    private readonly ContentActivityClassifier _activity = new();
    private readonly QualityRefreshPolicy _qualityRefresh = new();
    private long _lastAutomaticRefreshTick;
    private long _automaticVisualRefreshes;
    private long _automaticVisualRefreshSuppressions;

    private long _lastFrameCaptureTimestampTicks;
    private VisualFrameSignature? _lastVisualSignature;
    private int _lastVisualSignatureWidth, _lastVisualSignatureHeight;

    private long _asyncEncodedFrames;
    /// <summary>First staging submission; the bootstrap policy observes the worker from there.</summary>
    private long _asyncStartedTick;
    private long _asyncFallbackTick;
    private int _stagingFallbackRaised;
    private long _stagingEarlySubmissions;
    private int _sessionVideoFallbackMask;

    private long _statisticsWindowStartTick = Environment.TickCount64;
    private long _statisticsUpdatedTick;
    private double _lastEncodedFps, _lastSourceChangeFps;
    private double _averageMapMs, _averageScaleMs, _averageCodecMs, _averageWorkerServiceMs;
    private double _measuredWorkerCapacityFps, _smoothedWorkerCapacityFps;
    private readonly double[] _recentCapacity = new double[5];
    private int _recentCapacityCount;

    public int MaximumFps => H264EncoderProfile.DefaultNominalFps;
    public int TargetFps => Volatile.Read(ref _targetFps);
    public int TargetDelayMs => 1000 / Math.Max(1, TargetFps);

    /// <summary>
    /// No wait when a keyframe is due (the last image is re-encoded at once); otherwise up to half
    /// a frame interval, at most 8 ms, so the StreamLoop keeps its cadence.
    /// </summary>
    public int CurrentAcquireTimeoutMs => HasPendingKeyframe ? 0 : Math.Min(8, TargetDelayMs / 2);

    public int EffectiveEncoderBitrate => Volatile.Read(ref _effectiveEncoderBitrate);
    public int EncoderRateControlBitrate => Volatile.Read(ref _encoderRateControlBitrate);
    public int EncoderRateControlFps => Volatile.Read(ref _encoderRateControlFps);
    public int EncoderThreadCount => _encoder?.ThreadCount ?? H264EncoderProfile.RecommendedThreadCount(Environment.ProcessorCount);
    public string EncoderPreset => H264EncoderProfile.Preset;
    public string EncoderScaler => _encoder?.ScalerName ?? "none";
    public bool IsRoiActive => H264EncoderProfile.DirtyRegionRoiEnabled && _encoder?.IsAvailable == true;

    public int EncodedWidth => _encoder is { IsAvailable: true } e ? e.EncodedWidth : Layout().CanvasWidth;
    public int EncodedHeight => _encoder is { IsAvailable: true } e ? e.EncodedHeight : Layout().CanvasHeight;
    public int EncodedContentWidth => _encoder is { IsAvailable: true } e ? e.ContentWidth : Layout().ContentWidth;
    public int EncodedContentHeight => _encoder is { IsAvailable: true } e ? e.ContentHeight : Layout().ContentHeight;
    public int EncodedContentOffsetX => _encoder is { IsAvailable: true } e ? e.ContentOffsetX : Layout().OffsetX;
    public int EncodedContentOffsetY => _encoder is { IsAvailable: true } e ? e.ContentOffsetY : Layout().OffsetY;

    /// <summary>The canvas the encoder will open for the current source, before it has.</summary>
    private FixedVideoCanvasLayout Layout()
    {
        var (w, h) = ScreenSize();
        try
        {
            return w > 0 && h > 0 ? FixedVideoCanvas.Calculate(w, h) : default;
        }
        catch (ArgumentOutOfRangeException)
        {
            return default;
        }
    }

    public long LastFrameCaptureTimestampTicks => Interlocked.Read(ref _lastFrameCaptureTimestampTicks);
    public VisualFrameSignature? LastVisualSignature => Volatile.Read(ref _lastVisualSignature);
    public int LastVisualSignatureWidth => Volatile.Read(ref _lastVisualSignatureWidth);
    public int LastVisualSignatureHeight => Volatile.Read(ref _lastVisualSignatureHeight);

    public ContentActivity CurrentActivity
    {
        get { lock (_activity) return _activity.Activity; }
    }

    public long AutomaticVisualRefreshes => Interlocked.Read(ref _automaticVisualRefreshes);
    public long AutomaticVisualRefreshSuppressions => Interlocked.Read(ref _automaticVisualRefreshSuppressions);

    // Rates measured over the last statistics window; a window older than the stale limit reads 0.
    public double LastEncodedFps => StaleCadenceMetricPolicy.Current(Volatile.Read(ref _lastEncodedFps), StatisticsAgeMs());
    public double LastSourceChangeFps => StaleCadenceMetricPolicy.Current(Volatile.Read(ref _lastSourceChangeFps), StatisticsAgeMs());
    public double MeasuredWorkerCapacityFps => Volatile.Read(ref _measuredWorkerCapacityFps);
    public double SmoothedWorkerCapacityFps => Volatile.Read(ref _smoothedWorkerCapacityFps);
    public double AverageMapMs => Volatile.Read(ref _averageMapMs);
    public double AverageScaleMs => Volatile.Read(ref _averageScaleMs);
    public double AverageCodecMs => Volatile.Read(ref _averageCodecMs);
    public double AverageWorkerServiceMs => Volatile.Read(ref _averageWorkerServiceMs);

    /// <summary>Lowest capacity of the last five windows.</summary>
    public double LowWorkerCapacityFps
    {
        get
        {
            lock (_recentCapacity)
            {
                if (_recentCapacityCount == 0) return 0;
                double low = double.MaxValue;
                for (int i = 0; i < Math.Min(_recentCapacityCount, _recentCapacity.Length); i++)
                    low = Math.Min(low, _recentCapacity[i]);
                return low;
            }
        }
    }

    /// <summary>
    /// Capacity the worker sustains with headroom: 98% of the lower of the smoothed and the
    /// lowest recent capacity.
    /// </summary>
    public double SafeWorkerCapacityFps
    {
        get
        {
            double smoothed = SmoothedWorkerCapacityFps;
            double low = LowWorkerCapacityFps;
            if (smoothed <= 0) return 0;
            return (low > 0 ? Math.Min(smoothed, low) : smoothed) * 0.98;
        }
    }

    private long StatisticsAgeMs()
    {
        long updated = Interlocked.Read(ref _statisticsUpdatedTick);
        return updated > 0 ? Environment.TickCount64 - updated : -1;
    }

    // Async pipeline state.
    public bool AsyncCaptureActive =>
        _pipeline != null && SafeVideoFeaturePolicy.AsyncCaptureEnabled && SafeVideoFeaturePolicy.StagingRingEnabled &&
        Interlocked.Read(ref _asyncFallbackTick) == 0 &&
        !SessionVideoFallbackProfile.Includes(SessionVideoFallbackMask, SessionVideoFallbackComponents.Capture);
    public long AsyncEncodedFrames => Interlocked.Read(ref _asyncEncodedFrames);
    public bool AsyncCaptureFallbackActive => Interlocked.Read(ref _asyncFallbackTick) != 0;
    public long AsyncCaptureFallbackAgeMs
    {
        get
        {
            long tick = Interlocked.Read(ref _asyncFallbackTick);
            return tick != 0 ? Math.Max(0, Environment.TickCount64 - tick) : -1;
        }
    }
    private AsyncRawVideoPipeline.AsyncRawVideoPipelineHealthSnapshot Health =>
        _pipeline?.GetHealthSnapshot() ?? new AsyncRawVideoPipeline.AsyncRawVideoPipelineHealthSnapshot(0, 0, 0, 0, 0, 0, 0, -1, -1, -1);
    public long AsyncWorkerFramesStarted => Health.WorkerFramesStarted;
    public long AsyncWorkerFramesCompleted => Health.WorkerFramesCompleted;
    public long AsyncEncodedFramesQueued => Health.EncodedFramesQueued;
    public int AsyncEncodedQueueDepth => Health.EncodedQueueDepth;
    public int AsyncPendingRawFrames => Health.PendingRawFrames;
    public int AsyncInFlightFrames => Health.InFlightFrames;
    public int AsyncStagingSlotsInUse => Health.StagingSlotsInUse;
    public long AsyncLastWorkSubmittedAgeMs => Health.LastWorkSubmittedAgeMs;
    public long AsyncLastWorkerProgressAgeMs => Health.LastWorkerProgressAgeMs;
    public long AsyncLastEncodedQueuedAgeMs => Health.LastEncodedQueuedAgeMs;

    public bool StagingRingActive => AsyncCaptureActive && IsDxgiAvailable && _pipeline?.StagingRingAvailable == true;
    public bool StagingRingDisabled => _pipeline?.StagingRingDisabled ?? false;
    public long StagingFramesEncoded => _pipeline?.StagingFramesEncoded ?? 0;
    public long StagingReadbackFailures => _pipeline?.StagingReadbackFailures ?? 0;
    public long StagingEarlySubmissions => Interlocked.Read(ref _stagingEarlySubmissions);

    /// <summary>Fallback components this capture has entered (capture path, H.264 encoder).</summary>
    public SessionVideoFallbackComponents SessionVideoFallbackMask =>
        SessionVideoFallbackProfile.Normalize(Volatile.Read(ref _sessionVideoFallbackMask));
    public bool SessionSafeVideoModeActive =>
        SafeVideoFeaturePolicy.IsSafeMode || SessionVideoFallbackMask != SessionVideoFallbackComponents.None;

    private void CreatePipeline()
    {
        _pipeline = new AsyncRawVideoPipeline(_encoderLock, () => _encoder, _metrics, MapStaging, UnmapStaging);
        _pipeline.EncodedFrameReady += OnPipelineEncodedFrameReady;
    }

    private void OnPipelineEncodedFrameReady() => EncodedFrameReady?.Invoke();

    /// <summary>
    /// Loads FFmpeg and opens the encoder once at a small size, so the first session does not pay
    /// for the native library load.
    /// </summary>
    public static void PrewarmEncoderPath(Action<string> log)
    {
        var timer = Stopwatch.StartNew();
        using var encoder = new HwEncoder();
        bool ok = encoder.TryInit(640, 360, AVPixelFormat.AV_PIX_FMT_BGRA,
            H264EncoderProfile.RecommendedThreadCount(Environment.ProcessorCount), null, H264EncoderProfile.DefaultNominalFps);
        log($"Encoder path prewarmed: ok={(ok ? 1 : 0)} codec={encoder.ActiveCodec} elapsed={timer.ElapsedMilliseconds}ms");
    }

    /// <summary>Opens the encoder for the current source ahead of the first frame.</summary>
    public bool WarmupEncoder()
    {
        lock (_captureLock)
        {
            if (_disposed != 0 || _captureWidth <= 0 || _captureHeight <= 0)
                return false;
            return EnsureEncoderLocked(_captureWidth, _captureHeight) != null;
        }
    }

    /// <summary>
    /// The encoder opens at the source size (the canvas equals the source); a new size drains the
    /// pipeline and opens a new encoder, whose first frame is an IDR.
    /// </summary>
    private HwEncoder? EnsureEncoderLocked(int width, int height)
    {
        lock (_encoderLock)
        {
            if (_encoder is { IsAvailable: true } current &&
                current.SourceWidth == width && current.SourceHeight == height)
                return current;
        }
        _pipeline?.ResetAndWait();
        _lastSubmittedSlot = -1;
        lock (_encoderLock)
        {
            _encoder?.Dispose();
            _encoder = null;
            if (width <= 0 || height <= 0)
                return null;
            var encoder = new HwEncoder();
            int threads = H264EncoderProfile.RecommendedThreadCount(Environment.ProcessorCount);
            bool opened;
            try
            {
                opened = encoder.TryInit(width, height, AVPixelFormat.AV_PIX_FMT_BGRA, threads, null, TargetFps);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // The fixed canvas refuses sources past its safe encoder size.
                Log($"Encoder refused {width}x{height}: {ex.Message}");
                opened = false;
            }
            if (!opened)
            {
                encoder.Dispose();
                Log($"Encoder init failed for {width}x{height}");
                return null;
            }
            encoder.SetCompactTcpIdr(_tcpPath);
            encoder.SetRateControl(Volatile.Read(ref _encoderBudgetBps), TargetFps);
            _encoder = encoder;
            Interlocked.Increment(ref _screenConfigurationVersion);
            Log($"Encoder open {width}x{height} threads={encoder.ThreadCount} fps={TargetFps} tcp={(_tcpPath ? 1 : 0)}");
            return encoder;
        }
    }

    /// <summary>
    /// Applies the session controller's targets: encoder budget, frame rate and bitrate floor.
    /// </summary>
    public void ApplySessionTargets(int encoderBudgetBps, int targetFps, int bitrateFloorBps)
    {
        int fps = Math.Clamp(targetFps, 1, MaximumFps);
        lock (_encoderLock)
        {
            Volatile.Write(ref _encoderBudgetBps, encoderBudgetBps);
            Volatile.Write(ref _bitrateFloorBps, bitrateFloorBps);
            Volatile.Write(ref _targetFps, fps);
            Volatile.Write(ref _effectiveEncoderBitrate,
                H264EncoderProfile.EffectiveBitrateBps(encoderBudgetBps, _lanPath, bitrateFloorBps));
            Volatile.Write(ref _encoderRateControlBitrate,
                H264EncoderProfile.EncoderRateControlBitrateBps(encoderBudgetBps, fps, bitrateFloorBps));
            Volatile.Write(ref _encoderRateControlFps, fps);
            _encoder?.SetRateControl(encoderBudgetBps, fps);
        }
    }

    public void SetLanPath(bool lanPath)
    {
        _lanPath = lanPath;
        Volatile.Write(ref _effectiveEncoderBitrate,
            H264EncoderProfile.EffectiveBitrateBps(Volatile.Read(ref _encoderBudgetBps), lanPath, Volatile.Read(ref _bitrateFloorBps)));
    }

    /// <summary>On a TCP path visual-refresh IDRs use the compact VBV budget.</summary>
    public void SetTcpPath(bool tcpPath)
    {
        _tcpPath = tcpPath;
        lock (_encoderLock) _encoder?.SetCompactTcpIdr(tcpPath);
    }

    public void UpdateHardwareLoad(double processCpuPercent, double gpuPercent, double systemCpuPercent)
    {
        Volatile.Write(ref _processCpuPercent, processCpuPercent);
        Volatile.Write(ref _gpuPercent, gpuPercent);
        Volatile.Write(ref _systemCpuPercent, systemCpuPercent);
    }

    /// <summary>
    /// Asks for a keyframe on the next encoded frame.
    /// rotateProbe: a visual-refresh IDR (quality anchor, a new visual-probe reference);
    /// forceProbe: visual probes boosted so the frame carries a signature, and with rotateProbe the
    /// startup-refinement budget; forceVerification: a longer probe boost while the viewer checks
    /// the picture; keyframeOnly: a plain continuity IDR, dropping a pending visual refresh;
    /// urgent: the StreamLoop is woken at once; forceNoSkip: applied even inside the
    /// visual-refresh protection window, where a plain request is folded into the protected IDR.
    /// </summary>
    public void RequestKeyframe(
        bool rotateProbe = false,
        bool forceProbe = false,
        bool forceVerification = false,
        bool keyframeOnly = false,
        bool urgent = false,
        bool forceNoSkip = false)
    {
        if (_disposed != 0)
            return;
        if (!rotateProbe && !forceNoSkip && IsVisualRefreshProtectionActive)
        {
            Log("RequestKeyframe folded into the protected visual-refresh IDR");
            return;
        }
        lock (_keyframeLock)
        {
            _keyframeArmed = true;
            if (keyframeOnly)
            {
                _visualRefreshArmed = false;
                _startupRefinementArmed = false;
            }
            else if (rotateProbe)
            {
                _visualRefreshArmed = true;
                _startupRefinementArmed |= forceProbe;
            }
        }
        if (forceVerification)
            _pipeline?.BoostVisualProbes(VerificationBoostMs);
        else if (forceProbe || rotateProbe)
            _pipeline?.BoostVisualProbes(ProbeBoostMs);
        if (urgent)
            EncodedFrameReady?.Invoke();
    }

    private void ArmKeyframeLocked(bool visualRefresh, bool startupRefinement)
    {
        lock (_keyframeLock)
        {
            _keyframeArmed = true;
            _visualRefreshArmed |= visualRefresh;
            _startupRefinementArmed |= startupRefinement;
        }
    }

    public bool HasPendingKeyframe
    {
        get
        {
            lock (_keyframeLock)
            {
                if (_keyframeArmed) return true;
            }
            return _pipeline?.HasPendingKeyframe == true || _encoder?.HasPendingKeyframe == true;
        }
    }

    /// <summary>True for the protection window right after a visual-refresh IDR was scheduled.</summary>
    public bool IsVisualRefreshProtectionActive =>
        Environment.TickCount64 < Interlocked.Read(ref _visualRefreshProtectedUntilTick);

    public bool RecoveryKeyframePending => _recoveryKeyframePending;

    /// <summary>
    /// Arms a direct recovery keyframe for the transport: encoded frames still queued are purged
    /// (a P frame after a lost reference is useless) and the next frame is an IDR. False when the
    /// pipeline could not be drained or no capture is open.
    /// </summary>
    public bool PrepareTransportRecoveryKeyframe(string reason)
    {
        lock (_captureLock)
        {
            if (_disposed != 0 || _captureWidth <= 0)
                return false;
            if (_recoveryKeyframePending)
                return true;
            if (_pipeline != null && !_pipeline.ResetAndWait())
            {
                Log($"PrepareTransportRecoveryKeyframe({reason}): pipeline nao drenou");
                return false;
            }
            _lastSubmittedSlot = -1;
            lock (_keyframeLock)
            {
                _keyframeArmed = true;
                _visualRefreshArmed = false;
                _startupRefinementArmed = false;
            }
            _recoveryKeyframePending = true;
        }
        Log($"Transport recovery keyframe armed: {reason}");
        return true;
    }

    /// <summary>Closes the recovery keyframe, sent or not, so a new one can be prepared.</summary>
    public void FinishTransportRecoveryKeyframe(bool sent)
    {
        if (!_recoveryKeyframePending)
            return;
        _recoveryKeyframePending = false;
        Log($"Transport recovery keyframe finished: sent={(sent ? 1 : 0)}");
    }

    public bool TryPeekReadyEncodedFrame(ref ReadyEncodedFrameInfo info)
    {
        var pipeline = _pipeline;
        if (pipeline == null || !pipeline.TryPeek(out var ready))
            return false;
        info = new ReadyEncodedFrameInfo(ready.Length, ready.IsKeyframe, ready.CaptureTimestampTicks);
        return true;
    }

    public void EnterSessionVideoFallback(SessionVideoFallbackComponents components, string reason)
    {
        components = SessionVideoFallbackProfile.Normalize((int)components) &
            (SessionVideoFallbackComponents.Capture | SessionVideoFallbackComponents.EncoderH264);
        if (components == SessionVideoFallbackComponents.None)
            return;
        Interlocked.Or(ref _sessionVideoFallbackMask, (int)components);
        lock (_captureLock)
        {
            // The async worker may still map a staging slot: drain it before the synchronous path.
            _pipeline?.ResetAndWait();
            _lastSubmittedSlot = -1;
            if (SessionVideoFallbackProfile.Includes(components, SessionVideoFallbackComponents.EncoderH264))
            {
                lock (_encoderLock)
                {
                    _encoder?.Dispose();
                    _encoder = null;
                }
            }
            ArmKeyframeLocked(visualRefresh: false, startupRefinement: false);
        }
        Log($"SESSION VIDEO FALLBACK capture: {SessionVideoFallbackProfile.Describe(components)} reason={reason}");
    }

    public void LeaveSessionVideoFallback(SessionVideoFallbackComponents components, string reason)
    {
        components = SessionVideoFallbackProfile.Normalize((int)components) &
            (SessionVideoFallbackComponents.Capture | SessionVideoFallbackComponents.EncoderH264);
        if (components == SessionVideoFallbackComponents.None)
            return;
        Interlocked.And(ref _sessionVideoFallbackMask, ~(int)components);
        Log($"SESSION VIDEO FALLBACK capture left: {SessionVideoFallbackProfile.Describe(components)} reason={reason}");
    }

    /// <summary>
    /// Takes the oldest frame the async pipeline has encoded (see
    /// <see cref="TryPeekReadyEncodedFrame"/>); its capture time and visual signature become the
    /// Last* values the sender reads.
    /// </summary>
    public PooledEncodedVideoFrame? TryDequeueReadyEncodedFrame()
    {
        var pipeline = _pipeline;
        if (pipeline == null || !pipeline.TryDequeue(out var encoded))
            return null;
        Interlocked.Increment(ref _asyncEncodedFrames);
        RecordEncodedFrame(encoded);
        ObserveHealthyCaptureForRecovery();
        return encoded.Frame;
    }

    /// <summary>
    /// One capture step of the StreamLoop: the desktop is captured (DXGI, or GDI) and submitted.
    /// The async path hands its output over later through <see cref="TryDequeueReadyEncodedFrame"/>
    /// (EncodedFrameReady wakes the loop); the synchronous and GDI paths return the frame at once.
    /// DXGI changes are encoded at most at <see cref="TargetFps"/>; keyframeRequest makes an
    /// unchanged desktop be encoded as well, so a keyframe still pending in the pipeline or
    /// encoder is produced on a static screen.
    /// </summary>
    public PooledEncodedVideoFrame? CaptureFrame(bool keyframeRequest)
    {
        lock (_captureLock)
        {
            if (_disposed != 0)
                return null;
            UpdateStatisticsLocked();
            EvaluateAsyncFallbackLocked();
            var frame = CaptureAndSubmitLocked(keyframeRequest);
            if (frame != null)
                ObserveHealthyCaptureForRecovery();
            return frame;
        }
    }

    private void RecordEncodedFrame(AsyncRawVideoPipeline.EncodedFrame encoded)
    {
        Interlocked.Exchange(ref _lastFrameCaptureTimestampTicks, encoded.CaptureTimestampTicks);
        Volatile.Write(ref _lastVisualSignature, encoded.VisualSignature);
        if (encoded.VisualSignature != null)
        {
            Volatile.Write(ref _lastVisualSignatureWidth, encoded.Width);
            Volatile.Write(ref _lastVisualSignatureHeight, encoded.Height);
        }
    }

    private PooledEncodedVideoFrame? CaptureAndSubmitLocked(bool keyframeRequest)
    {
        if (_accessLostHeld)
            TryRestoreAfterAccessLostLocked();

        if (!_dxgiAvailable || _duplication == null)
        {
            // GDI has no change signal: it is read once per target interval.
            if (!(keyframeRequest || KeyframeArmed) &&
                Stopwatch.GetTimestamp() - _lastSubmitTimestamp < Stopwatch.Frequency / Math.Max(1, TargetFps))
                return null;
            if (EnsureEncoderLocked(_captureWidth, _captureHeight) == null)
                return null;
            ApplyPendingKeyframeLocked(_captureWidth, _captureHeight);
            var gdiFrame = CaptureGdiLocked();
            if (gdiFrame != null)
                _lastSubmitTimestamp = Stopwatch.GetTimestamp();
            return gdiFrame;
        }

        var outcome = AcquireDxgiLocked(out long acquireTicks, out long captureTimestamp);
        if (outcome == AcquireOutcome.Failed)
            return null;
        if (outcome == AcquireOutcome.NewImage)
        {
            _unsentChange = true;
        }
        else
        {
            ObserveActivityNoChange();
            // The held image is re-encoded now, so it is stamped now.
            captureTimestamp = Stopwatch.GetTimestamp();
        }
        if (!_hasLastFrame)
            return null;

        if (!(keyframeRequest || KeyframeArmed))
        {
            // An unchanged desktop is encoded only when a keyframe is due.
            if (!_unsentChange)
            {
                _metrics.RecordUnchangedFrameSkipped();
                return null;
            }
            // Changes faster than the target rate wait in the last-frame texture; the newest one
            // is encoded once the interval has passed.
            if (Stopwatch.GetTimestamp() - _lastSubmitTimestamp < Stopwatch.Frequency / Math.Max(1, TargetFps))
            {
                if (outcome == AcquireOutcome.NewImage)
                    _metrics.RecordFpsGateDrop();
                return null;
            }
        }

        if (EnsureEncoderLocked(_captureWidth, _captureHeight) == null)
            return null;
        ApplyPendingKeyframeLocked(_captureWidth, _captureHeight);
        PooledEncodedVideoFrame? frame = null;
        bool submitted = AsyncCaptureActive && _pipeline!.StagingRingAvailable
            ? SubmitStagingLocked(acquireTicks, captureTimestamp)
            : (frame = EncodeStagingSynchronouslyLocked(acquireTicks, captureTimestamp)) != null;
        if (submitted)
        {
            _unsentChange = false;
            _lastSubmitTimestamp = Stopwatch.GetTimestamp();
        }
        return frame;
    }

    private bool KeyframeArmed
    {
        get { lock (_keyframeLock) return _keyframeArmed; }
    }

    /// <summary>
    /// Moves an armed keyframe request into the pipeline, which hands it to the frame about to be
    /// submitted; a visual refresh arms its encoder budget and the protection window first.
    /// </summary>
    private void ApplyPendingKeyframeLocked(int width, int height)
    {
        bool visual, startup;
        lock (_keyframeLock)
        {
            if (!_keyframeArmed)
                return;
            visual = _visualRefreshArmed;
            startup = _startupRefinementArmed;
            _keyframeArmed = false;
            _visualRefreshArmed = false;
            _startupRefinementArmed = false;
        }
        if (visual)
        {
            lock (_encoderLock) _encoder?.PrepareVisualRefreshBudget(startup);
            long now = Environment.TickCount64;
            Interlocked.Exchange(ref _visualRefreshProtectedUntilTick,
                now + H264EncoderProfile.VisualRefreshProtectionDurationMs(EffectiveEncoderBitrate));
            lock (_activity) _qualityRefresh.NotifyVisualRefreshScheduled(now);
        }
        _pipeline?.AccumulateMetadata(new BufferedFrameMetadata(
            ReadOnlyMemory<(int X, int Y, int Width, int Height)>.Empty, 0, width, height,
            UseRoi: false, ForceKeyframe: true, VisualRefreshKeyframe: visual));
    }

    /// <summary>
    /// Async path: the last frame is copied into a free staging slot and queued; the worker maps
    /// it once the GPU copy has finished.
    /// </summary>
    private bool SubmitStagingLocked(long acquireTicks, long captureTimestamp)
    {
        var pipeline = _pipeline!;
        if (!pipeline.TryAcquireStagingSlot(_lastSubmittedSlot, out int slot))
            return false;
        long copyStart = Stopwatch.GetTimestamp();
        lock (_contextLock)
        {
            _context!.CopyResource(_staging[slot]!, _lastFrame!);
            // Flush starts the copy now; the worker's map only waits for the rest of it.
            _context.Flush();
        }
        long copyTicks = Stopwatch.GetTimestamp() - copyStart;
        long pts = NextPts(captureTimestamp);
        if (!pipeline.EnqueueStaging(slot, _captureWidth, _captureHeight, pts, captureTimestamp, acquireTicks, copyTicks))
            return false;
        Interlocked.Increment(ref _stagingEarlySubmissions);
        Interlocked.CompareExchange(ref _asyncStartedTick, Environment.TickCount64, 0);
        _lastSubmittedSlot = slot;
        return true;
    }

    /// <summary>
    /// Synchronous path: copy into staging slot 0, map it (waiting for the copy) and encode in
    /// place.
    /// </summary>
    private PooledEncodedVideoFrame? EncodeStagingSynchronouslyLocked(long acquireTicks, long captureTimestamp)
    {
        long copyStart = Stopwatch.GetTimestamp();
        long copyTicks, mapTicks;
        Vortice.Direct3D11.MappedSubresource mapped;
        lock (_contextLock)
        {
            _context!.CopyResource(_staging[0]!, _lastFrame!);
            long mapStart = Stopwatch.GetTimestamp();
            copyTicks = mapStart - copyStart;
            var result = _context.Map(_staging[0]!, 0, Vortice.Direct3D11.MapMode.Read, Vortice.Direct3D11.MapFlags.None, out mapped);
            mapTicks = Stopwatch.GetTimestamp() - mapStart;
            if (result.Failure)
            {
                Log($"Synchronous staging map ERR 0x{result.Code:X8}");
                return null;
            }
        }
        try
        {
            return EncodeMappedLocked(mapped.DataPointer, (int)mapped.RowPitch, _captureWidth, _captureHeight,
                captureTimestamp, acquireTicks, copyTicks, mapTicks);
        }
        finally
        {
            lock (_contextLock)
                _context?.Unmap(_staging[0]!, 0);
        }
    }

    /// <summary>
    /// Millisecond pts (the encoder's time base) from the capture time, kept strictly increasing
    /// for two frames within one millisecond.
    /// </summary>
    private long NextPts(long captureTimestamp)
    {
        long pts = Math.Max(captureTimestamp * 1000 / Stopwatch.Frequency, _lastPts + 1);
        _lastPts = pts;
        return pts;
    }

    /// <summary>Encodes a mapped BGRA image at once through the pipeline's direct path.</summary>
    private PooledEncodedVideoFrame? EncodeMappedLocked(IntPtr data, int rowPitch, int width, int height,
        long captureTimestamp, long acquireTicks, long copyTicks, long mapTicks)
    {
        var pipeline = _pipeline;
        if (pipeline == null || EnsureEncoderLocked(width, height) == null)
            return null;
        long pts = NextPts(captureTimestamp);
        if (!pipeline.TryEncodeMappedDirect(data, rowPitch, width, height, pts, captureTimestamp,
                acquireTicks, copyTicks, mapTicks, out var encoded))
            return null;
        RecordEncodedFrame(encoded);
        return encoded.Frame;
    }

    /// <summary>
    /// Disables the async worker when it has produced nothing (see
    /// <see cref="AsyncCaptureBootstrapPolicy"/>) and reports when the pipeline turned its staging
    /// ring off after repeated readback failures; both continue on the synchronous path.
    /// </summary>
    private void EvaluateAsyncFallbackLocked()
    {
        var pipeline = _pipeline;
        if (pipeline == null)
            return;
        if (pipeline.StagingRingDisabled && Interlocked.Exchange(ref _stagingFallbackRaised, 1) == 0)
        {
            // Slot 0 serves the synchronous path: the worker must be done with the ring.
            pipeline.ResetAndWait();
            _lastSubmittedSlot = -1;
            ArmKeyframeLocked(visualRefresh: false, startupRefinement: false);
            Log("Staging ring disabled by readback failures; continuing synchronously");
            StagingRingFallbackActivated?.Invoke($"staging_readback_failures_{pipeline.StagingReadbackFailures}");
        }
        long asyncStarted = Interlocked.Read(ref _asyncStartedTick);
        if (!AsyncCaptureActive || !_dxgiAvailable || asyncStarted == 0)
            return;
        var health = pipeline.GetHealthSnapshot();
        var decision = AsyncCaptureBootstrapPolicy.Evaluate(new AsyncCaptureBootstrapSample(
            Environment.TickCount64 - asyncStarted,
            AsyncEncodedFrames,
            health.WorkerFramesStarted,
            health.WorkerFramesCompleted,
            health.EncodedFramesQueued,
            health.EncodedQueueDepth,
            health.HasPendingWork,
            health.LastWorkerProgressAgeMs));
        if (!decision.DisableAsyncCapture)
            return;
        pipeline.ResetAndWait();
        _lastSubmittedSlot = -1;
        Interlocked.Exchange(ref _asyncFallbackTick, Environment.TickCount64);
        ArmKeyframeLocked(visualRefresh: false, startupRefinement: false);
        Log($"Async capture disabled: {decision.Reason}");
        AsyncCaptureFallbackActivated?.Invoke(decision.Reason);
    }

    private void ObserveActivity(double changedFraction, int regionCount, int moveCount)
        => ObserveActivity(noChange: false, changedFraction, regionCount, moveCount);

    private void ObserveActivityNoChange() => ObserveActivity(noChange: true, 0, 0, 0);

    /// <summary>
    /// Feeds one capture to the activity classifier (a capture with no change when
    /// <paramref name="noChange"/>) and applies the quality refresh it calls for.
    /// </summary>
    private void ObserveActivity(bool noChange, double changedFraction, int regionCount, int moveCount)
    {
        ContentActivity previous;
        ContentActivityDecision decision;
        QualityRefreshDecision refresh;
        long now = Environment.TickCount64;
        lock (_activity)
        {
            previous = _activity.Activity;
            decision = noChange ? _activity.ObserveNoChange() : _activity.Observe(changedFraction, regionCount, moveCount);
            refresh = ObserveQualityRefreshLocked(previous, decision, now);
        }
        ApplyQualityRefresh(refresh, now);
    }

    private QualityRefreshDecision ObserveQualityRefreshLocked(ContentActivity previous, ContentActivityDecision decision, long now)
    {
        bool cooldownReady = Interlocked.Read(ref _lastAutomaticRefreshTick) == 0 ||
            now - Interlocked.Read(ref _lastAutomaticRefreshTick) >= QualityRefreshPolicy.AutomaticKeyframeCooldownMs;
        var refresh = _qualityRefresh.Observe(previous, decision, false, HasPendingKeyframe, cooldownReady, now);
        if (!refresh.ForceKeyframe && refresh.Reason == "automatic-keyframe-cooldown")
            Interlocked.Increment(ref _automaticVisualRefreshSuppressions);
        return refresh;
    }

    /// <summary>
    /// After scroll or full motion settles, one automatic visual-refresh IDR restores the
    /// detail the motion frames lost.
    /// </summary>
    private void ApplyQualityRefresh(QualityRefreshDecision refresh, long now)
    {
        if (!refresh.ForceKeyframe || !H264EncoderProfile.AutomaticStaticRefinementEnabled)
            return;
        Interlocked.Exchange(ref _lastAutomaticRefreshTick, now);
        Interlocked.Increment(ref _automaticVisualRefreshes);
        lock (_activity) _qualityRefresh.NotifyVisualRefreshScheduled(now);
        ArmKeyframeLocked(visualRefresh: true, startupRefinement: false);
    }

    /// <summary>
    /// Every statistics window the pipeline counters are drained into the rates and capacities
    /// the HostSession reports; the worker capacity is smoothed as the session controller does.
    /// </summary>
    private void UpdateStatisticsLocked()
    {
        long now = Environment.TickCount64;
        long windowStart = Interlocked.Read(ref _statisticsWindowStartTick);
        double seconds = (now - windowStart) / 1000.0;
        if (seconds < StatisticsWindowSeconds)
            return;
        Interlocked.Exchange(ref _statisticsWindowStartTick, now);
        var snapshot = _metrics.TakeAndReset(_captureWidth, _captureHeight, seconds);
        Volatile.Write(ref _lastEncodedFps, snapshot.EncodedFps);
        Volatile.Write(ref _lastSourceChangeFps, snapshot.SourceChangeFps);
        if (snapshot.PipelineFrames > 0)
        {
            Volatile.Write(ref _averageMapMs, snapshot.AverageMapMs);
            Volatile.Write(ref _averageScaleMs, snapshot.AverageConvertMs);
            Volatile.Write(ref _averageCodecMs, snapshot.AverageCodecMs);
            Volatile.Write(ref _averageWorkerServiceMs, snapshot.AverageWorkerServiceMs);
            double capacity = snapshot.WorkerCapacityFps;
            if (capacity > 0)
            {
                Volatile.Write(ref _measuredWorkerCapacityFps, capacity);
                double smoothed = Volatile.Read(ref _smoothedWorkerCapacityFps);
                Volatile.Write(ref _smoothedWorkerCapacityFps, smoothed <= 0 ? capacity : smoothed * 0.78 + capacity * 0.22);
                lock (_recentCapacity)
                {
                    _recentCapacity[_recentCapacityCount % _recentCapacity.Length] = capacity;
                    _recentCapacityCount++;
                }
            }
        }
        Interlocked.Exchange(ref _statisticsUpdatedTick, now);
        Log($"Capture window {seconds:F1}s: encoded_fps={snapshot.EncodedFps:F1} source_fps={snapshot.SourceChangeFps:F1} " +
            $"acquire_timeouts={snapshot.AcquireTimeouts} unchanged={snapshot.UnchangedFramesSkipped} " +
            $"map={snapshot.AverageMapMs:F2}ms x264={snapshot.AverageCodecMs:F2}ms capacity={snapshot.WorkerCapacityFps:F1}fps " +
            $"activity={CurrentActivity} dxgi={(IsDxgiAvailable ? 1 : 0)} async={(AsyncCaptureActive ? 1 : 0)} " +
            $"cpu={Volatile.Read(ref _processCpuPercent):F1}% sys_cpu={Volatile.Read(ref _systemCpuPercent):F1}% " +
            $"gpu={Volatile.Read(ref _gpuPercent):F1}% session={_telemetrySessionId}");
    }
}
