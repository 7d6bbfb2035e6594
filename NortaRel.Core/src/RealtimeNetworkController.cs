/*
 * Adapts a realtime media sender's network estimate, pacer rate, encoder budget and congestion
 * window from periodic telemetry. Each Observe call takes one sample and derives loss, queue
 * delay, window fill, RTT and motion-demand signals from it. A state machine over Startup, Steady,
 * Drain and Recovery then raises or cuts the network estimate, and UpdateTransportTargets turns
 * that estimate into pacer, encoder and window targets under deadbands and rate limits.
 * BuildDecision reports the outcome. All state is held in instance fields with no locking, and the
 * reset methods clear every counter. Free-bandwidth mode skips adaptation and pins all rates at 12
 * Mbps.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace NortaRel.Core;

/// <summary>
/// Holds all controller state as mutable fields. Callers feed samples in time order through Observe
/// and use ResetForPathChange or ResetForTransportRecovery when the path is replaced.
/// </summary>
public sealed class RealtimeNetworkController
{
    
    /// <summary>
    /// ClampNetwork bounds every network estimate to 2–12 Mbps. Startup always begins at the 2 Mbps
    /// floor, so all growth comes from the probe and increase paths.
    /// </summary>
    public const int MinimumNetworkBitrateBps = 2_000_000;
    public const int MaximumNetworkBitrateBps = 12_000_000;
    public const int InitialNetworkBitrateBps = 2_000_000;
    public const int MinimumLanNetworkBitrateBps = 2_000_000;
    public const int MaximumLanNetworkBitrateBps = 12_000_000;
    public const int InitialWanNetworkBitrateBps = 2_000_000;
    public const int InitialLanNetworkBitrateBps = 2_000_000;
    public const int InitialWanTargetFps = 60;
    public const int InitialLanTargetFps = 60;
    /// <summary>
    /// Lower bound for the encoder budget. Because it equals the network floor, an estimate of 2
    /// Mbps still yields a 2 Mbps budget, not 90% of it.
    /// </summary>
    public const int MinimumEncoderBudgetBps = 2_000_000;
    /// <summary>
    /// Fraction of the network estimate handed to the encoder. It is also the ceiling that
    /// UpdateTransportTargets clamps the adaptive headroom to.
    /// </summary>
    public const double WanEncoderHeadroom = 0.90;
    public const double LanEncoderHeadroom = 0.90;
    /// <summary>
    /// Floor for the adaptive encoder headroom. However bad queue, fill and loss get, the encoder
    /// keeps at least 62% of the estimate.
    /// </summary>
    public const double MinimumAdaptiveEncoderHeadroom = 0.62;
    /// <summary>
    /// Lowest pacer multiplier. Under the worst signals the pacer still runs at 35% of the network
    /// estimate, and never below the 2 Mbps target floor.
    /// </summary>
    public const double MinimumPushbackFactor = 0.35;
    /// <summary>
    /// Packet-sized unit used to round congestion-window sizes down and to size window growth
    /// steps.
    /// </summary>
    public const int MediaMssBytes = 1_200;
    /// <summary>
    /// Floor for CalculateAdaptiveWindowBytes. At the 2 Mbps start with the default 80 ms RTT, the
    /// computed window is about 30,000 bytes, so this floor of 240,000 bytes is what actually
    /// applies.
    /// </summary>
    public const long MinimumP2pCongestionWindowBytes = 240_000;
    public const long LanMinimumCongestionWindowBytes = 240_000;
    public const int FeedbackTimeoutMs = 3_000;
    /// <summary>
    /// Startup is forced into Steady once this much time has passed since entering the state, even
    /// if no probe has fired.
    /// </summary>
    public const int StartupMaximumMs = 12_000;
    /// <summary>
    /// BuildDecision reports how much of this interval remains since the last state change,
    /// counting down to zero.
    /// </summary>
    public const int RecoveryMinimumMs = 6_000;
    /// <summary>
    /// Minimum gap between two upward adjustments in Startup. The Drain and Recovery floor probes
    /// use the same 1 s spacing through FloorProbeIntervalMs.
    /// </summary>
    public const int MinimumAdjustmentIntervalMs = 1_000;
    /// <summary>
    /// Steady raises its estimate from confirmed feedback no more often than this. The
    /// application-limited downshift and the blind probe without a fresh rendered ack use the same
    /// spacing.
    /// </summary>
    public const int SteadyIncreaseIntervalMs = 5_000;
    /// <summary>
    /// For this long after entering Startup, window- and queue-based pressure is ignored and
    /// transport targets are frozen while startupHold holds. Loss thresholds still apply.
    /// </summary>
    public const int StartupBurstGuardMs = 8_000;

    /// <summary>
    /// Window after entering Startup during which the aggressive NADA-style ramp may fire.
    /// </summary>
    public const int AggressiveStartupRampWindowMs = 12_000;
    /// <summary>
    /// Number of RTT samples needed before the baseline and smoothed RTT are used to derive
    /// queueing delay.
    /// </summary>
    public const int MinimumRttBaselineSamples = 3;
    /// <summary>
    /// Largest RTT-derived queueing delay the aggressive startup ramp tolerates. With smoothed RTT
    /// 48 ms and baseline 40 ms, the delay of 8 ms passes.
    /// </summary>
    public const double NadaQueueEpsilonMs = 10.0;
    /// <summary>
    /// Numerator of the ramp gamma in CalculateNadaRampGamma. It is also the displayed queue delay
    /// at which moderate pressure starts.
    /// </summary>
    public const double NadaSelfQueueBoundMs = 50.0;
    public const double NadaTargetFeedbackIntervalMs = 100.0;
    /// <summary>
    /// Denominator term for gamma. It is also the fallback feedback interval that caps controller
    /// queue delay when no RTT is known, and a breakpoint in the queue pushback and headroom
    /// curves.
    /// </summary>
    public const double NadaFilterDelayBoundMs = 120.0;
    public const double NadaMaximumRampGamma = 0.5;
    /// <summary>
    /// Gates for the aggressive startup ramp: confirmed rate at least 80% of the estimate, pacer
    /// queue up to 45 ms, and window fill up to 55%. The 0.55 fill ratio also marks the limit for
    /// cleanSample and for the twccNoLimitation fill test.
    /// </summary>
    public const double AggressiveStartupMinimumConfirmedRatio = 0.80;
    public const double AggressiveStartupMaximumPacerQueueMs = 45.0;
    public const double AggressiveStartupMaximumWindowFillRatio = 0.55;

    /// <summary>
    /// Capacity of the RTT ring buffer that UpdateRttBaseline takes its percentile from.
    /// </summary>
    private const int RttBaselineWindowSize = 16;

    /// <summary>
    /// Rate limits for applying pacer and encoder targets. Cuts under plain pressure wait at least
    /// 1.5 s, and most raises wait 4 s. An estimate change, severe pressure or an overfull window
    /// bypasses the cut limit.
    /// </summary>
    public const int MediaTargetDownIntervalMs = 1_500;
    public const int MediaTargetUpIntervalMs = 4_000;
    /// <summary>
    /// Pacer and encoder targets only move when the new value differs from the current one by at
    /// least these amounts. This keeps small fluctuations from reconfiguring the encoder.
    /// </summary>
    public const int PacerTargetDeadbandBps = 100_000;
    public const int EncoderTargetDeadbandBps = 80_000;
    public const int MotionFpsProbeSamplesRequired = 2;
    public const int MotionFpsProbeHoldMs = 1_000;
    
    public const double MotionProbeMaximumReadyAgeMs = 70.0;
    public const double MotionProbeMaximumPacerQueueMs = 45.0;
    public const long MotionProbeMaximumPacerBytes = 72_000;
    /// <summary>
    /// _trustedFeedbackSamples saturates at this count. Until four feedback samples have arrived,
    /// feedbackFresh stays false and most pressure and probe gates cannot fire.
    /// </summary>
    public const int TrustedFeedbackSamplesRequired = 4;
    /// <summary>
    /// The floor probe needs this many floor-probe-candidate points and at least 1 s since the last
    /// adjustment.
    /// </summary>
    public const int FloorProbeSamplesRequired = 2;
    public const int FloorProbeIntervalMs = 1_000;
    /// <summary>
    /// Normal cooldown after a backoff before another cut is allowed. EmergencyReductionIntervalMs
    /// shortens it to 1.5 s when loss or window overflow is extreme.
    /// </summary>
    public const int ReductionCooldownMs = 6_000;
    public const int EmergencyReductionIntervalMs = 1_500;
    /// <summary>
    /// Consecutive severe-pressure samples needed before reductionPressure fires from the severe
    /// path alone.
    /// </summary>
    public const int SeverePressureSamplesRequired = 3;
    
    public const int StarvedMotionProbeIntervalMs = 1_000;
    /// <summary>
    /// Parameters for ProbeStarvedMotion and its gates. The step is 35% of the estimate but at
    /// least 750 kbps. The gates require confirmed rate at least 72% of the estimate, loss up to
    /// 0.5%, and fill up to 40% of the window.
    /// </summary>
    public const int StarvedMotionMinimumStepBps = 750_000;
    public const double StarvedMotionStepFraction = 0.35;
    public const double StarvedMotionConfirmedRatio = 0.72;
    public const double StarvedMotionMaximumLoss = 0.005;
    public const double StarvedMotionMaximumWindowFillRatio = 0.40;

    /// <summary>
    /// Network estimate set by the state machine. Pacer rate and encoder budget are derived from it
    /// in UpdateTransportTargets and only change there, on reset, or in free-bandwidth mode.
    /// </summary>
    private int _networkBitrateBps;
    private int _pacerBitrateBps;
    private int _encoderBudgetBps;
    private int _targetFps;
    private RealtimeNetworkState _state;
    /// <summary>
    /// Time the current state was entered. Startup timeouts, the burst guard and the recovery
    /// countdown are measured from it. It stays 0 until the first reset.
    /// </summary>
    private long _stateSinceMs;
    /// <summary>
    /// Time of the last raise or cut of the estimate. The spacing checks in every state compare
    /// against it.
    /// </summary>
    private long _lastAdjustmentMs;
    private long _lastNowMs;
    /// <summary>
    /// Asymmetric moving average of the receiver-confirmed bitrate. It stays 0 until the first
    /// positive sample arrives.
    /// </summary>
    private double _smoothedConfirmedBitrateBps;
    private double _smoothedWorkerCapacityFps;
    private double _encoderHeadroom;
    /// <summary>
    /// Multiplier applied to the network estimate to get the pacer rate. It drops quickly under
    /// pressure and recovers slowly.
    /// </summary>
    private double _pushbackFactor = 1.0;
    /// <summary>
    /// Current congestion window in bytes. It is set to 0 in free-bandwidth mode, and the reporting
    /// code then treats the reference window as 0.
    /// </summary>
    private long _congestionWindowBytes;
    /// <summary>
    /// Consecutive-sample counters. Each resets to 0 when its condition fails, and ChangeState
    /// clears the clean, pressure and severe counts on any real state change.
    /// </summary>
    private int _cleanSamples;
    private int _pressureSamples;
    private int _severeSamples;
    private int _recoverySamples;
    private int _trustedFeedbackSamples;
    /// <summary>
    /// Write cursor and fill count of the RTT ring buffer. Resetting both to 0 is enough to discard
    /// old samples, because only indices below the count are read.
    /// </summary>
    private int _recentRttSampleCount;
    private int _recentRttSampleIndex;
    private double _baselineRttMs;
    private double _smoothedRttMs;
    private double _lastRampGamma;
    private int _floorProbeSamples;
    /// <summary>
    /// Time pacer and encoder targets were last applied. The probe methods set it to 0 so the rate
    /// limits in UpdateTransportTargets see the whole elapsed time as open.
    /// </summary>
    private long _lastMediaTargetApplyMs;
    /// <summary>
    /// Time of the last cut. The reset methods also set it, so no cut is allowed for 6 s after a
    /// reset unless the emergency conditions hold.
    /// </summary>
    private long _lastBackoffMs;
    /// <summary>
    /// Previous values of cumulative sample counters, kept so Observe can work on per-sample
    /// deltas.
    /// </summary>
    private long _lastAdmissionSkips;
    private long _lastReadyEncodedReanchors;
    private long _lastReadyFramePressureMs;
    private readonly bool _freeBandwidthMode;
    private readonly double[] _recentRttSamples = new double[RttBaselineWindowSize];

    /// <summary>
    /// Detector that judges whether the sender is application-limited. Its bitrate is refreshed
    /// each time the estimate changes and before each observation.
    /// </summary>
    private readonly ApplicationLimitedRegionDetector _alrDetector =
        new ApplicationLimitedRegionDetector();
    private string _lastReason = "initial";

    /// <summary>
    /// A normal start is 2 Mbps network, 2 Mbps encoder (90% is raised to the 2 Mbps minimum) and a
    /// 240,000-byte window in Startup. Free-bandwidth mode starts at 12 Mbps in Steady with
    /// headroom 1.0. The time fields stay at 0 until a reset, so the first samples measure elapsed
    /// time from 0.
    /// </summary>
    public RealtimeNetworkController(bool isLan = false, int initialMaximumFps = 60, bool freeBandwidthMode = false)
    {
        _freeBandwidthMode = freeBandwidthMode;
        _networkBitrateBps = _freeBandwidthMode ? MaximumNetworkBitrateBps : InitialNetworkBitrateBps;
        _pacerBitrateBps = _networkBitrateBps;
        _encoderHeadroom = _freeBandwidthMode ? 1.0 : WanEncoderHeadroom;
        _encoderBudgetBps = _freeBandwidthMode
            ? MaximumNetworkBitrateBps
            : CalculateEncoderBudget(_networkBitrateBps, false);
        // With 2 Mbps and 80 ms, the reference window is about 30,188 bytes. That rounds down to
        // 30,000, and the 240,000-byte floor then applies.
        _congestionWindowBytes = CalculateAdaptiveWindowBytes(
            Math.Max(64_000, _networkBitrateBps),
            80,
            0,
            false);
        _targetFps = InitialTargetFps(false, initialMaximumFps);
        _state = _freeBandwidthMode ? RealtimeNetworkState.Steady : RealtimeNetworkState.Startup;
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
    }

    public int NetworkBitrateBps => _networkBitrateBps;
    public int PacerBitrateBps => _pacerBitrateBps;
    public int EncoderBudgetBps => _encoderBudgetBps;
    public double EncoderHeadroom => _encoderHeadroom;
    public double PushbackFactor => _pushbackFactor;
    public long CongestionWindowBytes => _congestionWindowBytes;
    public int TargetFps => _targetFps;
    public RealtimeNetworkState State => _state;
    public double SmoothedConfirmedBitrateBps => _smoothedConfirmedBitrateBps;
    public double SmoothedWorkerCapacityFps => _smoothedWorkerCapacityFps;
    public double BaselineRttMs => _baselineRttMs;
    public double SmoothedRttMs => _smoothedRttMs;
    public double LastRampGamma => _lastRampGamma;
    public string LastReason => _lastReason;

    /// <summary>
    /// Restarts the controller at the initial 2 Mbps (12 Mbps in free-bandwidth mode) and reports
    /// both bitrate and fps as changed so the caller reapplies them.
    /// </summary>
    public AdaptiveSessionDecision ResetForPathChange(bool isLan, int maximumFps, long nowMs)
    {
        return ResetState(false, maximumFps, nowMs, _freeBandwidthMode ? MaximumNetworkBitrateBps : InitialNetworkBitrateBps,
            _freeBandwidthMode ? "free-bandwidth-path-reset" : "p2p-path-reset");
    }

    /// <summary>
    /// Restarts after a transport outage at 85% of the previous rate rather than at the floor, so a
    /// recovered link does not have to ramp up from 2 Mbps again.
    /// </summary>
    public AdaptiveSessionDecision ResetForTransportRecovery(
        bool isLan,
        int maximumFps,
        long nowMs,
        int previousBitrateBps)
    {
        return ResetState(isLan, maximumFps, nowMs,
            _freeBandwidthMode ? MaximumNetworkBitrateBps : RecommendedTransportRecoveryBitrate(isLan, previousBitrateBps),
            _freeBandwidthMode ? "free-bandwidth-transport-recovery" : "transport-recovery");
    }

    /// <summary>
    /// Scales the previous rate by 0.85 and clamps it to 2–12 Mbps. For example, 10,000,000 gives
    /// 8,500,000, 1,000,000 gives 850,000 which rises to 2,000,000, and a negative input counts as
    /// 0 and also gives 2,000,000.
    /// </summary>
    public static int RecommendedTransportRecoveryBitrate(bool isLan, int previousBitrateBps)
    {
        var proportional = (int)Math.Round(Math.Max(0, previousBitrateBps) * 0.85);
        return Math.Clamp(
            Math.Max(MinimumNetworkBitrateBps, proportional),
            MinimumNetworkBitrateBps,
            MaximumNetworkBitrateBps);
    }

    /// <summary>
    /// Re-seeds every rate, window, counter, RTT statistic and the ALR detector, then returns a
    /// decision with both change flags set and zeroed telemetry.
    /// </summary>
    private AdaptiveSessionDecision ResetState(
        bool isLan,
        int maximumFps,
        long nowMs,
        int initialBitrateBps,
        string reason)
    {
        // In free-bandwidth mode the start value is only capped at 12 Mbps. Otherwise it is
        // clamped to the 2–12 Mbps range.
        _networkBitrateBps = _freeBandwidthMode ? Math.Clamp(initialBitrateBps, 0, MaximumNetworkBitrateBps) : ClampNetwork(initialBitrateBps);
        _pacerBitrateBps = _networkBitrateBps;
        _encoderHeadroom = _freeBandwidthMode ? 1.0 : WanEncoderHeadroom;
        _encoderBudgetBps = _freeBandwidthMode ? _networkBitrateBps : CalculateEncoderBudget(_networkBitrateBps, false);
        _pushbackFactor = 1.0;
        _congestionWindowBytes = CalculateAdaptiveWindowBytes(
            Math.Max(64_000, _networkBitrateBps),
            80,
            0,
            false);
        _targetFps = InitialTargetFps(false, maximumFps);
        _state = _freeBandwidthMode ? RealtimeNetworkState.Steady : RealtimeNetworkState.Startup;
        // Setting all timestamps to nowMs restarts the Startup window, the adjustment spacing and
        // the 6 s backoff cooldown from this moment.
        _stateSinceMs = nowMs;
        _lastAdjustmentMs = nowMs;
        _lastNowMs = nowMs;
        _lastMediaTargetApplyMs = nowMs;
        _lastBackoffMs = nowMs;
        _smoothedConfirmedBitrateBps = 0;
        _smoothedWorkerCapacityFps = 0;
        _cleanSamples = 0;
        _pressureSamples = 0;
        _severeSamples = 0;
        _recoverySamples = 0;
        _trustedFeedbackSamples = 0;
        _recentRttSampleCount = 0;
        _recentRttSampleIndex = 0;
        _baselineRttMs = 0;
        _smoothedRttMs = 0;
        _lastRampGamma = 0;
        _floorProbeSamples = 0;
        _alrDetector.Reset();
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdmissionSkips = 0;
        _lastReadyEncodedReanchors = 0;
        _lastReadyFramePressureMs = 0;
        _lastReason = reason;
        // Positional arguments: both change flags are true, utilization, queue, output and fps are
        // 0, the flags are false, and only the current window is reported.
        return BuildDecision(
            true,
            true,
            reason,
            0,
            0,
            0,
            _targetFps,
            false,
            false,
            false,
            0,
            0,
            0,
            _congestionWindowBytes,
            0,
            0,
            0);
    }

    /// <summary>
    /// Runs one control step. It derives signals from the sample, updates counters, lets the
    /// current state raise, cut or hold the estimate, then recomputes transport targets and reports
    /// the result. The order matters: counters must be updated before the switch reads them, and
    /// the switch must run before UpdateTransportTargets so an estimate change can bypass the
    /// target rate limits.
    /// </summary>
    public AdaptiveSessionDecision Observe(in AdaptiveSessionSample sample)
    {
        if (_freeBandwidthMode)
        {
            return ObserveFreeBandwidth(sample);
        }
        var nowMs = sample.NowMs;
        _lastNowMs = nowMs;
        // A non-positive maximum fps becomes 60. The result both bounds the worker estimate and
        // becomes the reported target fps.
        var targetFps = NormalizeMaximumFps(sample.MaximumFps);
        UpdateWorkerCapacity(sample.WorkerCapacityFps, targetFps);

        // Marks a sample in which the ready-frame re-anchor counter advanced while frames and the
        // pacer queue were 140 ms or older and the workers could not sustain 30 fps. Its only
        // effect is to stamp _lastReadyFramePressureMs.
        var readyEncodedStarved =
            sample.ReadyEncodedReanchors > _lastReadyEncodedReanchors &&
            sample.ReadyEncodedFrameAgeMs >= 140 &&
            sample.PacerQueueMs >= 140 &&
            WorkerSupportedFps(targetFps) < 30;
        _lastReadyEncodedReanchors = sample.ReadyEncodedReanchors;
        if (readyEncodedStarved)
        {
            _lastReadyFramePressureMs = nowMs;
        }

        // Updated before confirmedBitrateBps is read, so this sample already contributes to the
        // average.
        UpdateConfirmedBitrate(sample.ConfirmedBitrateBps);

        // Send rate over the sample window, for example 250,000 bytes in 0.5 s gives 4,000,000
        // bps. It is 0 when either value is non-positive.
        var outputBps = sample.WindowSeconds > 0 && sample.SentBytes > 0
            ? sample.SentBytes * 8.0 / sample.WindowSeconds
            : 0;
        // The detector is given the current estimate first, so its judgement is relative to the
        // rate now in force.
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        var applicationLimited = _alrDetector.Observe(sample.SentBytes, nowMs);
        // Share of the encoder budget actually sent. The Math.Max guard avoids dividing by zero.
        var utilization = outputBps / Math.Max(1, EncoderBudgetBps);
        var confirmedBitrateBps = _smoothedConfirmedBitrateBps > 0
            ? _smoothedConfirmedBitrateBps
            : Math.Max(0, sample.ConfirmedBitrateBps);
        var reportedQueueDelayMs = Math.Max(0, sample.OneWayQueueDelayMs);
        // Caps the reported queue delay at about one feedback interval. With RTT 40 ms the cap is
        // 65 ms, so a reported 200 ms counts as 65 ms. Without RTT the cap is 120 ms.
        var feedbackInterval = sample.RttMs > 0
            ? Math.Max(25, sample.RttMs * 1.25 + 15)
            : NadaFilterDelayBoundMs;
        var controllerQueueDelayMs = Math.Min(reportedQueueDelayMs, feedbackInterval);
        // Uses TWCC loss when TWCC feedback is present and the sample's own loss otherwise,
        // clamped to 0–1.
        var lossFraction = Math.Clamp(
            sample.TwccFeedbackAvailable
                ? sample.TwccLossFraction
                : sample.LossFraction,
            0,
            1);
        var pacerQueueMs = Math.Max(0, sample.PacerQueueMs);
        var bytesInFlight = Math.Max(0, sample.BytesInFlight);
        var pacerQueuedBytes = Math.Max(0, sample.PacerQueuedBytes);
        var totalWindowFillBytes = bytesInFlight + pacerQueuedBytes;
        // NaN, infinite or non-positive RTT falls back to 80 ms, and in that case the RTT baseline
        // is not updated.
        var rttMeasured = double.IsFinite(sample.RttMs) && sample.RttMs > 0;
        var rttMs = rttMeasured ? sample.RttMs : 80;
        // Fill is measured against the current window, or against a freshly computed reference
        // window when none exists. The window is at least 4,800 bytes so the ratios stay finite.
        var referenceWindowBytes = Math.Max(
            4_800L,
            _congestionWindowBytes > 0 ? _congestionWindowBytes : CalculateReferenceWindowBytes(_networkBitrateBps, rttMs));
        var inFlightRatio = bytesInFlight / (double)Math.Max(1, referenceWindowBytes);
        var windowFillRatio = totalWindowFillBytes / (double)Math.Max(1, referenceWindowBytes);

        // Feedback counts only when TWCC is present and a positive confirmed rate exists. The
        // trusted counter is never decremented here, so after four such samples feedbackFresh
        // simply follows feedbackAvailable until the next reset.
        var feedbackAvailable = sample.TwccFeedbackAvailable && confirmedBitrateBps > 0;
        if (feedbackAvailable)
        {
            _trustedFeedbackSamples = Math.Min(
                TrustedFeedbackSamplesRequired,
                _trustedFeedbackSamples + 1);
        }

        // RTT samples enter the baseline only together with TWCC feedback, so the baseline is
        // built from the same samples as the loss and rate data.
        if (feedbackAvailable && rttMeasured)
        {
            UpdateRttBaseline(rttMs);
        }
        var feedbackFresh = feedbackAvailable && _trustedFeedbackSamples >= TrustedFeedbackSamplesRequired;
        // Before three RTT samples exist, the RTT-derived queue delay is positive infinity, so
        // every check against NadaQueueEpsilonMs fails and the aggressive ramp cannot fire.
        var nadaReady = _recentRttSampleCount >= MinimumRttBaselineSamples && _baselineRttMs > 0 && _smoothedRttMs > 0;
        var oneWayQueueDelayMs = nadaReady
            ? Math.Max(0, _smoothedRttMs - _baselineRttMs)
            : double.PositiveInfinity;

        var encodedFps = sample.EncodedFps;
        var highSceneChurn = sample.Activity == ContentActivity.FullMotion;
        var sourceChangeFps = sample.SourceChangeFps > 0 ? sample.SourceChangeFps : encodedFps;
        // Absent QP only counts as missing quality evidence once enough samples arrived.
        var qpHasEvidence = H264QpQualityPolicy.HasEnoughSamples(sample.EncoderQpSamples);
        var qpHighPressure = H264QpQualityPolicy.IsHighPressure(sample.EncoderAverageQp, sample.EncoderQpSamples);
        var qpLowPressure = H264QpQualityPolicy.IsLowPressure(sample.EncoderAverageQp, sample.EncoderQpSamples);
        // High demand needs full-motion content changing at least 8 times per second.
        var highMediaDemand = highSceneChurn && sourceChangeFps >= 8;
        var admissionSkips = Math.Max(0, sample.AdmissionSkips);
        // The skip counter is cumulative. If it goes backwards it is treated as restarted, so with
        // a last value of 10 and a current value of 3 the delta is 3.
        var admissionSkipDelta = admissionSkips >= _lastAdmissionSkips
            ? admissionSkips - _lastAdmissionSkips
            : admissionSkips;
        _lastAdmissionSkips = admissionSkips;
        var estimatedFrameBytes = Math.Max(0, sample.EstimatedFrameBytes);

        // Source admission is a frame-rate signal, not a bitrate queue signal.
        // If the active source repeatedly cannot get an encoding/pacing slot,
        // raising the bitrate only gives every admitted frame more budget and
        // makes the client see fewer source changes.
        var admissionStarvedMotion = highMediaDemand &&
            admissionSkipDelta >= 4 &&
            sample.EncodedFps < Math.Max(3, sourceChangeFps * 0.35) &&
            estimatedFrameBytes > 0;
        // Any of these counts as motion: at least 2 frames sent, at least 4 encoded fps, output of
        // at least 20% of the budget (400,000 bps at a 2,000,000 budget), or high demand. Without
        // motion, pressure and probe gates stay closed.
        var visualProbeMotionDemand = (
            sample.SentFrames >= 2 ||
            sample.EncodedFps >= 4 ||
            outputBps >= _encoderBudgetBps * 0.2) ||
            highMediaDemand;
        // Uses the source change rate rounded up, else the target fps, and at least 1. This feeds
        // both demand estimates.
        var effectiveDemandFps = Math.Max(
            1,
            (int)Math.Ceiling(
                sourceChangeFps > 0
                    ? sourceChangeFps
                    : targetFps));
        // The window duration is floored at 1 ms so the policy never divides by zero.
        var sceneDemand = SceneBandwidthDemandPolicy.Estimate(
            sample.SentBytes,
            sample.SentFrames,
            Math.Max(0.001, sample.WindowSeconds),
            effectiveDemandFps,
            sample.Activity,
            _encoderBudgetBps);
        // Rate needed to send every source change at the estimated frame size plus 10%. For
        // example, 20,000 bytes at 30 fps gives 5,280,000 bps, capped at 12 Mbps.
        var sourceMediaDemandBps = estimatedFrameBytes > 0 && highMediaDemand
            ? (int)Math.Clamp(
                Math.Ceiling(estimatedFrameBytes * 8.0 * effectiveDemandFps * 1.10),
                0,
                12_000_000)
            : 0;
        var effectiveMediaDemandBps = Math.Max(
            sceneDemand.EstimatedBitrateBps,
            sourceMediaDemandBps);
        // Copies the scene estimate but raises its bitrate to the larger of the two demands. It
        // keeps the measured frame size, falling back to the sample's estimate when none was
        // measured.
        var demand = sceneDemand with
        {
            EstimatedBitrateBps = effectiveMediaDemandBps,
            AverageFrameBytes = sceneDemand.AverageFrameBytes > 0
                ? sceneDemand.AverageFrameBytes
                : estimatedFrameBytes,
        };
        // Decoder health counts against quality only when the sample says it is known.
        var decoderHealthNotGood = sample.VisualHealthKnown && !sample.VisualHealthGood;
        // Strong motion is motion demand backed by at least one quality signal: high QP pressure,
        // admission starvation or poor decoder health. Only strong motion can trigger floor
        // probes, blind probes and confirmed increases.
        var strongVisualMotion = visualProbeMotionDemand &&
            (qpHighPressure || admissionStarvedMotion || decoderHealthNotGood);
        var starvedMotion = strongVisualMotion;
        // Queued-byte limit of 40% of the reference window, but at least 96,000 bytes. For
        // example, a 600,000-byte window gives 240,000.
        var starvationWindowLimit = Math.Max(96_000, (long)Math.Ceiling(referenceWindowBytes * StarvedMotionMaximumWindowFillRatio));
        var selfSerializationLimited = ContinuousMotionTransportPolicy.IsSelfSerializationLimited(
            visualProbeMotionDemand,
            highSceneChurn,
            strongVisualMotion,
            feedbackFresh,
            nadaReady,
            oneWayQueueDelayMs,
            controllerQueueDelayMs,
            lossFraction,
            pacerQueueMs,
            pacerQueuedBytes,
            referenceWindowBytes,
            windowFillRatio,
            demand.EstimatedBitrateBps,
            _encoderBudgetBps);
        // True when the sender is not self-serialization limited and either pacer bytes exceed
        // that limit or the window is at least 55% full. Most queue-based pressure terms below
        // require it.
        var twccNoLimitation = !selfSerializationLimited &&
            (pacerQueuedBytes >= starvationWindowLimit ||
            windowFillRatio >= AggressiveStartupMaximumWindowFillRatio);
        // Unless this deterioration holds or loss reaches 1%, queue delays are reported as 0. That
        // keeps queue delay alone from failing cleanSample or pushing back the pacer.
        var twccDeterioration = twccNoLimitation || lossFraction >= 0.01;
        var displayedQueueDelayMs = twccDeterioration ? controllerQueueDelayMs : 0;
        var displayedPacerQueueMs = twccDeterioration ? pacerQueueMs : 0;

        // True during the first 8 s of Startup. In that period only loss can create pressure.
        var startupInitial = _state == RealtimeNetworkState.Startup &&
                             nowMs - _stateSinceMs <= StartupBurstGuardMs;
        // Confirmed rate as a share of the estimate. For example, 1.7 Mbps confirmed against 2
        // Mbps gives 0.85.
        var confirmedRatio = confirmedBitrateBps /
            Math.Max(1, (double)_networkBitrateBps);
        // The aggressive ramp needs Startup within 12 s, strong motion, fresh feedback, a ready
        // RTT baseline with under 10 ms of queueing, at least 80% confirmed and zero loss. When
        // self-serialization limited, the pacer-queue test is waived and the window may be 75%
        // full instead of 55%.
        var startupSelfSerializationConfirmed = _state == RealtimeNetworkState.Startup &&
                                       nowMs - _stateSinceMs <= AggressiveStartupRampWindowMs &&
                                       starvedMotion &&
                                       feedbackFresh &&
                                       nadaReady &&
                                       oneWayQueueDelayMs <= NadaQueueEpsilonMs &&
                                       confirmedRatio >= AggressiveStartupMinimumConfirmedRatio &&
                                       lossFraction <= 0.000001 &&
                                       (pacerQueueMs <= AggressiveStartupMaximumPacerQueueMs || selfSerializationLimited) &&
                                       windowFillRatio <= (selfSerializationLimited ? 0.75 : AggressiveStartupMaximumWindowFillRatio);
        // While this holds, UpdateTransportTargets returns at once, so pacer, encoder and window
        // keep their Startup values.
        var startupHold = _state == RealtimeNetworkState.Startup &&
            (startupInitial || !feedbackFresh) &&
            lossFraction < 0.02 &&
            !startupSelfSerializationConfirmed;
        // Immediate-cut condition, checked in every state despite its name: loss of at least 20%,
        // or after the burst guard, a window 180% full, or a 1 s pacer queue with deterioration
        // and 90% fill.
        var startupBuild = visualProbeMotionDemand &&
            feedbackFresh &&
            (lossFraction >= 0.2 ||
             (!startupInitial &&
              (windowFillRatio >= 1.8 ||
               (pacerQueueMs >= 1_000 && twccNoLimitation && windowFillRatio >= 0.9))));
        // Severe requires trusted feedback too.
        var severeConfirmedPressureCandidate =
            visualProbeMotionDemand &&
            feedbackFresh &&
            (
                lossFraction >= 0.08 ||
                (!startupInitial &&
                 (windowFillRatio >= 1.25 ||
                  (pacerQueueMs >= 350 && twccNoLimitation && windowFillRatio >= 0.65)))
            );
        // Counts consecutive severe candidates. Three in a row raise reductionPressure. Any
        // non-candidate sample resets the count to 0.
        _severeSamples = severeConfirmedPressureCandidate ? _severeSamples + 1 : 0;
        var reductionPressure = startupBuild ||
                                _severeSamples >= SeverePressureSamplesRequired;
        // Confirmed rate under 60% of the encoder budget (under 1,200,000 at a 2,000,000 budget)
        // while the window or pacer is backing up.
        var limitedPressure = strongVisualMotion &&
                              feedbackFresh &&
                              confirmedBitrateBps < _encoderBudgetBps * 0.60 &&
                              (windowFillRatio >= 0.75 ||
                               (pacerQueueMs >= 120 && twccNoLimitation));
        // Telemetry/encode pressure alone must not drain the link; ordinary
        // pressure has to be backed by trusted transport feedback.
        var moderatePressure = visualProbeMotionDemand &&
            feedbackFresh &&
            (lossFraction >= 0.02 ||
             windowFillRatio >= 0.9 ||
             (displayedQueueDelayMs >= NadaSelfQueueBoundMs && twccNoLimitation) ||
             (pacerQueueMs >= 120 && twccNoLimitation) ||
             limitedPressure) &&
            (!startupInitial || lossFraction >= 0.02);
        // Loss up to 0.5%, a pacer queue up to 45 ms, and at most 30% window fill.
        var pathDrained = lossFraction <= StarvedMotionMaximumLoss &&
            pacerQueueMs <= 45 &&
            windowFillRatio <= 0.3;
        // Strong motion only passes when the path has drained or confirmed delivery reaches the
        // larger of 1.5 Mbps and 72% of the budget. For example, at a 4 Mbps budget it needs 2.88
        // Mbps.
        var motionConfirmed = !strongVisualMotion ||
            pathDrained ||
            confirmedBitrateBps >= Math.Max(1_500_000, _encoderBudgetBps * StarvedMotionConfirmedRatio);
        // Consecutive cleanSample results drive confirmed increases and recovery exit. The queue
        // terms use the displayed values, which are zero unless deterioration was seen.
        var cleanSample = feedbackAvailable &&
            motionConfirmed &&
            displayedQueueDelayMs <= 30 &&
            displayedPacerQueueMs <= 45 &&
            windowFillRatio <= AggressiveStartupMaximumWindowFillRatio &&
            lossFraction <= StarvedMotionMaximumLoss;
        // Looser than cleanSample and with no motion requirement, so Drain can count samples
        // toward exit while the queue is still emptying.
        var drainClearing = feedbackAvailable &&
            displayedQueueDelayMs <= 35 &&
            displayedPacerQueueMs <= 60 &&
            windowFillRatio <= 0.45 &&
            lossFraction <= 0.008;
        // A fully idle static sample with too few QP samples is treated as low demand, so an idle
        // session can still downshift.
        var idleWithoutQpEvidence = !qpHasEvidence &&
            sample.Activity == ContentActivity.Static &&
            sample.SentFrames == 0 &&
            sample.SentBytes == 0 &&
            sample.EncodedFps <= 0 &&
            sample.SourceChangeFps <= 0;
        var lowQualityDemand = (qpHasEvidence && qpLowPressure) || idleWithoutQpEvidence;
        // Application-limited downshift applies only in Steady, with the detector reporting ALR,
        // low quality demand, no starvation, no bad decoder health and no pressure. Motion is
        // allowed only if the sample passes cleanSample.
        var applicationLimitedDownshift = _state == RealtimeNetworkState.Steady &&
            applicationLimited &&
            lowQualityDemand &&
            !admissionStarvedMotion &&
            !decoderHealthNotGood &&
            !moderatePressure &&
            !reductionPressure &&
            (!visualProbeMotionDemand || cleanSample);
        // The starvation probe also needs demand above 120% of the estimate. For example, at 3
        // Mbps the demand must exceed 3.6 Mbps.
        var starvationProbe = admissionStarvedMotion &&
            feedbackFresh &&
            nadaReady &&
            confirmedRatio >= StarvedMotionConfirmedRatio &&
            lossFraction <= StarvedMotionMaximumLoss &&
            windowFillRatio <= StarvedMotionMaximumWindowFillRatio &&
            !twccNoLimitation &&
            demand.EstimatedBitrateBps > _networkBitrateBps * 1.2;
        var pathLooksCleanForProbe = BlindFeedbackRampPolicy.PathLooksClean(
            lossFraction,
            pacerQueueMs,
            pacerQueuedBytes,
            windowFillRatio);
        // The rendered-ack variant is only consulted when no TWCC feedback arrived, so the blind
        // probe can still see a path it judges clean.
        pathLooksCleanForProbe = pathLooksCleanForProbe ||
            (!feedbackAvailable &&
             BlindFeedbackRampPolicy.PathLooksCleanWithRenderedAck(
                 sample.RenderedAckFresh, lossFraction, pacerQueueMs, pacerQueuedBytes));
        var zeroLossBlindProbe = strongVisualMotion &&
            BlindFeedbackRampPolicy.ShouldProbe(
                feedbackFresh,
                nowMs - _stateSinceMs,
                highSceneChurn,
                pathLooksCleanForProbe,
                _networkBitrateBps);
        // Floor probes need strong full-motion content on a quiet path. They also need either
        // fresh feedback at up to 100 ms RTT while still at the 2 Mbps floor, or a blind probe.
        var floorProbeCandidate =
            strongVisualMotion &&
            highSceneChurn &&
            lossFraction <= StarvedMotionMaximumLoss &&
            (pacerQueueMs <= 45 || selfSerializationLimited) &&
            windowFillRatio <= (selfSerializationLimited ? 0.75 : 0.35) &&
            ((feedbackFresh && rttMs <= 100 && _networkBitrateBps <= 2_000_000) ||
             zeroLossBlindProbe);
        // Saturates at 2 and decays by one per miss. After reaching 2, one miss followed by a hit
        // restores it, but a hit, a miss and a hit from 0 only reach 1.
        if (floorProbeCandidate)
        {
            _floorProbeSamples = Math.Min(FloorProbeSamplesRequired, _floorProbeSamples + 1);
        }
        else if (_floorProbeSamples > 0)
        {
            _floorProbeSamples--;
        }
        // Snapshots taken before the switch so the change flags and networkEstimateChanged compare
        // against pre-decision values.
        var networkBeforeDecision = _networkBitrateBps;
        var pacerBeforeDecision = _pacerBitrateBps;
        var encoderBeforeDecision = _encoderBudgetBps;
        var targetFpsBeforeDecision = _targetFps;
        var applied = "stable";

        // Both counters count consecutive samples and reset on the first sample that fails.
        _pressureSamples = moderatePressure ? _pressureSamples + 1 : 0;
        _cleanSamples = cleanSample
            ? _cleanSamples + 1
            : 0;
        // Cuts need 6 s since the last backoff. After 1.5 s they are also allowed when loss is at
        // least 8%, or when four or more severe samples coincide with a window at least 125% full.
        // Math.Max keeps a clock step backwards from producing a negative gap.
        var sinceBackoffMs = Math.Max(0, nowMs - _lastBackoffMs);
        var reductionCooldownOpen = sinceBackoffMs >= ReductionCooldownMs;
        var emergencyReduction = sinceBackoffMs >= EmergencyReductionIntervalMs && (
            lossFraction >= 0.08 ||
            (_severeSamples >= 4 && windowFillRatio >= 1.25));
        var reductionAllowed = reductionCooldownOpen || emergencyReduction;

        // Each state checks its branches in priority order, and only the first matching branch
        // acts on this sample.
        switch (_state)
        {
            // Startup: cuts first, then the cooldown and idle holds, then blind probing without
            // feedback, the starvation probe, the aggressive ramp, and finally the confirmed
            // probe.
            case RealtimeNetworkState.Startup:
                if ((reductionPressure || _pressureSamples >= 2) && reductionAllowed)
                {
                    EnterDrain(nowMs, confirmedBitrateBps, reductionPressure, moderatePressure, ref applied);
                }
                else if (reductionPressure || _pressureSamples >= 2)
                {
                    applied = "startup-backoff-cooldown";
                }
                else if (!visualProbeMotionDemand)
                {
                    applied = "startup-idle";
                }
                else if (!feedbackAvailable)
                {
                    // Without TWCC feedback, the only way up is the blind probe. It raises by the
                    // startup increment alone, since no confirmed rate is passed in.
                    if (zeroLossBlindProbe &&
                        nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        IncreaseTarget(nowMs, 0, true, false);
                        _cleanSamples = 0;
                        applied = "startup-blind-pacer-probe";
                    }
                    else
                    {
                        applied = "startup-awaiting-twcc";
                    }
                }
                else if (starvationProbe && nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                {
                    ProbeStarvedMotion(nowMs, confirmedBitrateBps, demand.EstimatedBitrateBps);
                    _cleanSamples = 0;
                    applied = "startup-admission-starvation-probe";
                }
                else if (startupSelfSerializationConfirmed &&
                    nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                {
                    // Passes the raw sample's confirmed rate, not the smoothed one, as the
                    // foundation for the gamma ramp.
                    IncreaseTarget(nowMs, Math.Max(0, sample.ConfirmedBitrateBps), true, true);
                    _cleanSamples = 0;
                    applied = selfSerializationLimited
                        ? "startup-self-serialization-ramp"
                        : "startup-aggressive-zero-loss-ramp";
                }
                else if (cleanSample &&
                    strongVisualMotion &&
                    _cleanSamples >= 2 &&
                    nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                {
                    // Needs two consecutive samples passing cleanSample and 1 s since the last
                    // adjustment.
                    IncreaseTarget(nowMs, confirmedBitrateBps, true, false);
                    _cleanSamples = 0;
                    applied = "startup-confirmed-probe";
                }
                else
                {
                    applied = cleanSample
                        ? "startup-confirmed"
                        : "startup-observing";
                }

                // The state check keeps the timeout from overriding a move to Recovery that
                // EnterDrain made in this same sample.
                if (_state == RealtimeNetworkState.Startup && nowMs - _stateSinceMs >= StartupMaximumMs)
                {
                    ChangeState(RealtimeNetworkState.Steady, nowMs);
                    applied = "startup-complete";
                }
                break;
            // Steady: cuts first, then the application-limited downshift, idle, the starvation
            // probe, the blind probe, and finally increases from confirmed feedback.
            case RealtimeNetworkState.Steady:
                if ((reductionPressure || _pressureSamples >= 2) && reductionAllowed)
                {
                    EnterDrain(
                        nowMs,
                        confirmedBitrateBps,
                        reductionPressure,
                        moderatePressure,
                        ref applied);
                }
                else if ((reductionPressure || _pressureSamples >= 2) && !reductionAllowed)
                {
                    applied = "steady-backoff-cooldown";
                }
                else
                {
                    // Application-limited downshift first, gated on the ALR
                    // region, low encoder QP and the steady increase interval.
                    if (applicationLimitedDownshift &&
                        nowMs - _lastAdjustmentMs >= SteadyIncreaseIntervalMs)
                    {
                        // Lowers the estimate toward the measured output. The reset of
                        // _cleanSamples restarts the 8-sample count for confirmed increases.
                        DownshiftApplicationLimited(nowMs, outputBps);
                        _cleanSamples = 0;
                        applied = "steady-alr-low-qp-downshift";
                    }
                    else if (!visualProbeMotionDemand)
                    {
                        _cleanSamples = 0;
                        applied = "steady-idle";
                    }
                    else if (starvationProbe && nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        ProbeStarvedMotion(nowMs, confirmedBitrateBps, demand.EstimatedBitrateBps);
                        _cleanSamples = 0;
                        applied = "steady-admission-starvation-probe";
                    }
                    // Zero-loss stall probe only runs after the application-limited backoff above has declined.
                    else if (zeroLossBlindProbe &&
                             nowMs - _lastAdjustmentMs >=
                                 (sample.RenderedAckFresh
                                     ? MinimumAdjustmentIntervalMs * 2
                                     : SteadyIncreaseIntervalMs))
                    {
                        // Blind probes may repeat every 2 s when a rendered ack is fresh,
                        // otherwise every 5 s. They add the steady increment only.
                        IncreaseTarget(nowMs, 0, false, false);
                        _cleanSamples = 0;
                        applied = "steady-blind-pacer-probe";
                    }
                    else if (cleanSample &&
                             strongVisualMotion &&
                             _cleanSamples >= 8 &&
                             nowMs - _lastAdjustmentMs >= SteadyIncreaseIntervalMs)
                    {
                        // Needs eight consecutive samples passing cleanSample and 5 s since the
                        // last adjustment.
                        IncreaseTarget(nowMs, confirmedBitrateBps, false, false);
                        _cleanSamples = 0;
                        applied = "steady-confirmed-increase";
                    }
                    else
                    {
                        applied = cleanSample ? "steady-clean" : "steady-observing";
                    }
                }
                break;
            // Drain: a floor probe moves to Recovery at a doubled rate. Otherwise severe pressure
            // repeats the cut, and three consecutive drainClearing samples move to Recovery
            // without a rate change.
            case RealtimeNetworkState.Drain:
                if (!reductionPressure &&
                    _floorProbeSamples >= FloorProbeSamplesRequired &&
                    nowMs - _lastAdjustmentMs >= FloorProbeIntervalMs)
                {
                    ProbeFromFloor(nowMs, rttMs);
                    ChangeState(RealtimeNetworkState.Recovery, nowMs);
                    applied = selfSerializationLimited
                        ? "floor-self-serialization-probe"
                        : "floor-confirmed-probe";
                }
                else if (reductionPressure && reductionAllowed)
                {
                    ReduceTarget(nowMs, confirmedBitrateBps, true);
                    applied = "drain-severe-repeat";
                }
                else if (reductionPressure)
                {
                    applied = "drain-backoff-cooldown";
                }
                else if (drainClearing)
                {
                    _recoverySamples++;
                    applied = "drain-clearing";
                    if (_recoverySamples >= 3)
                    {
                        ChangeState(RealtimeNetworkState.Recovery, nowMs);
                        _recoverySamples = 0;
                        applied = "drain-complete";
                    }
                }
                else
                {
                    _recoverySamples = 0;
                    applied = "draining";
                }
                break;
            // Recovery: probes come first, then cuts, then counting toward Steady.
            case RealtimeNetworkState.Recovery:
                if (!reductionPressure &&
                    starvationProbe &&
                    nowMs - _lastAdjustmentMs >= FloorProbeIntervalMs)
                {
                    ProbeStarvedMotion(nowMs, confirmedBitrateBps, demand.EstimatedBitrateBps);
                    applied = "recovery-admission-starvation-probe";
                }
                else if (!reductionPressure &&
                    _floorProbeSamples >= FloorProbeSamplesRequired &&
                    nowMs - _lastAdjustmentMs >= FloorProbeIntervalMs)
                {
                    ProbeFromFloor(nowMs, rttMs);
                    applied = selfSerializationLimited
                        ? "floor-self-serialization-probe"
                        : "floor-confirmed-probe";
                }
                else if ((reductionPressure || _pressureSamples >= 2) && reductionAllowed)
                {
                    EnterDrain(
                        nowMs,
                        confirmedBitrateBps,
                        reductionPressure,
                        moderatePressure,
                        ref applied);
                }
                else if (reductionPressure || _pressureSamples >= 2)
                {
                    applied = "recovery-backoff-cooldown";
                }
                else if (cleanSample)
                {
                    _recoverySamples++;
                    applied = "recovery-clean";
                    // Leaving Recovery needs ten consecutive samples passing cleanSample and at
                    // least 6,000 ms in the state.
                    if (_recoverySamples >= 10 && nowMs - _stateSinceMs >= MinimumAdjustmentIntervalMs * 6L)
                    {
                        ChangeState(RealtimeNetworkState.Steady, nowMs);
                        _recoverySamples = 0;
                        applied = "recovery-complete";
                    }
                }
                else
                {
                    _recoverySamples = 0;
                    applied = "recovery-hold";
                }
                break;
        }

        // The estimate-change flag lets UpdateTransportTargets apply new pacer and encoder targets
        // at once instead of waiting for the rate-limit intervals.
        UpdateTransportTargets(
            nowMs,
            networkBeforeDecision != _networkBitrateBps,
            rttMs,
            displayedQueueDelayMs,
            displayedPacerQueueMs,
            lossFraction,
            totalWindowFillBytes,
            cleanSample,
            moderatePressure,
            reductionPressure,
            startupHold,
            feedbackFresh);
        // Target fps is always the normalized maximum. The worker-limited rate is only reported,
        // not applied.
        _targetFps = targetFps;
        _lastReason = applied;
        // Fill ratios are recomputed against the possibly updated window, so the report matches
        // the window now in force.
        referenceWindowBytes = Math.Max(4_800L, _congestionWindowBytes);
        inFlightRatio = bytesInFlight / (double)Math.Max(1, referenceWindowBytes);
        windowFillRatio = (double)totalWindowFillBytes / (double)Math.Max(1, referenceWindowBytes);
        // Only the three rates count as a bitrate change, and fps changes are reported separately.
        var changed = networkBeforeDecision != _networkBitrateBps ||
                      pacerBeforeDecision != _pacerBitrateBps ||
                      encoderBeforeDecision != _encoderBudgetBps;
        // Moderate pressure is reported only when severe pressure is absent, so at most one of the
        // two flags is set.
        return BuildDecision(
            changed,
            targetFpsBeforeDecision != _targetFps,
            applied,
            utilization,
            controllerQueueDelayMs,
            outputBps,
            WorkerSupportedFps(targetFps),
            visualProbeMotionDemand,
            !reductionPressure && moderatePressure,
            reductionPressure,
            lossFraction,
            confirmedBitrateBps,
            bytesInFlight,
            referenceWindowBytes,
            inFlightRatio,
            totalWindowFillBytes,
            windowFillRatio);
    }

    /// <summary>
    /// Pins network, pacer and encoder at 12 Mbps with full headroom and no pushback, sets the
    /// window to 0, and stays in Steady. It still smooths worker capacity and confirmed rate for
    /// reporting, but skips the RTT baseline and the ALR detector.
    /// </summary>
    private AdaptiveSessionDecision ObserveFreeBandwidth(in AdaptiveSessionSample sample)
    {
        var nowMs = sample.NowMs;
        _lastNowMs = nowMs;
        var targetFps = NormalizeMaximumFps(sample.MaximumFps);
        UpdateWorkerCapacity(sample.WorkerCapacityFps, targetFps);
        UpdateConfirmedBitrate(sample.ConfirmedBitrateBps);
        var outputBps =
            sample.WindowSeconds > 0 && sample.SentBytes > 0 ? sample.SentBytes * 8.0 / sample.WindowSeconds : 0;
        var confirmedBitrateBps = _smoothedConfirmedBitrateBps > 0
            ? _smoothedConfirmedBitrateBps
            : Math.Max(0, sample.ConfirmedBitrateBps);
        var lossFraction = Math.Clamp(
            sample.TwccFeedbackAvailable ? sample.TwccLossFraction : sample.LossFraction,
            0,
            1);
        var pacerQueueMs = Math.Max(0, sample.PacerQueueMs);
        var bytesInFlight = Math.Max(0, sample.BytesInFlight);
        var pacerQueuedBytes = Math.Max(0, sample.PacerQueuedBytes);
        var totalWindowFillBytes = bytesInFlight + pacerQueuedBytes;
        // Reports a transport change only when one of the three rates was not already at the
        // maximum, so repeated samples report no change.
        var transportChanged = _networkBitrateBps != MaximumNetworkBitrateBps ||
                               _pacerBitrateBps != MaximumNetworkBitrateBps ||
                               _encoderBudgetBps != MaximumNetworkBitrateBps;
        var fpsChanged = _targetFps != targetFps;
        _networkBitrateBps = MaximumNetworkBitrateBps;
        _pacerBitrateBps = MaximumNetworkBitrateBps;
        _encoderBudgetBps = MaximumNetworkBitrateBps;
        _encoderHeadroom = 1.0;
        _pushbackFactor = 1.0;
        _targetFps = targetFps;
        _state = RealtimeNetworkState.Steady;
        _congestionWindowBytes = 0;
        _lastReason = "free-bandwidth-open-12mb-queue-controller";
        // Activity is judged from frames sent, encoded fps or source changes.
        var active = sample.SentFrames > 0 || sample.EncodedFps > 0 || sample.SourceChangeFps > 0;
        return BuildDecision(
            transportChanged,
            fpsChanged,
            "free-bandwidth-open-12mb-queue-controller",
            outputBps / Math.Max(1, MaximumNetworkBitrateBps),
            pacerQueueMs,
            outputBps,
            WorkerSupportedFps(targetFps),
            active,
            false,
            false,
            lossFraction,
            confirmedBitrateBps,
            bytesInFlight,
            0,
            0,
            totalWindowFillBytes,
            0);
    }

    /// <summary>
    /// Cuts the estimate, then moves to Recovery rather than Drain.
    /// </summary>
    private void EnterDrain(long nowMs, double confirmedBps, bool severe, bool pressure, ref string reason)
    {
        ReduceTarget(nowMs, confirmedBps, severe);
        ChangeState(RealtimeNetworkState.Recovery, nowMs);
        // ChangeState does nothing when the state is already Recovery, so the timer and counters
        // are reset here explicitly to restart the recovery countdown.
        _stateSinceMs = nowMs;
        _recoverySamples = 0;
        _pressureSamples = 0;
        _severeSamples = 0;
        reason = severe ? "p2p-recovery-severe" : pressure ? "p2p-recovery-pressure" : "p2p-recovery";
    }

    /// <summary>
    /// Cuts to the larger of a multiplicative floor and a confirmed-rate floor, never above the
    /// current estimate. For example, at 6 Mbps a severe cut with 3.6 Mbps confirmed gives 4.5
    /// Mbps, while a moderate cut with 5.4 Mbps confirmed gives 5.76 Mbps.
    /// </summary>
    private void ReduceTarget(long nowMs, double confirmedBps, bool severe)
    {
        var multiplicativeFloor = severe ? 0.75 : 0.85;
        
        var floorBps = (int)Math.Round(_networkBitrateBps * multiplicativeFloor);
        var confirmedFloorBps = confirmedBps > 0
            ? (int)Math.Round(confirmedBps / 0.90 * (severe ? 0.90 : 0.96))
            : floorBps;
        var candidate = Math.Max(floorBps, confirmedFloorBps);
        
        // Keeps a high confirmed rate from turning a cut into an increase.
        candidate = Math.Min(_networkBitrateBps, candidate);
        _networkBitrateBps = ClampNetwork(candidate);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
        // Starts the 6 s reduction cooldown measured in Observe.
        _lastBackoffMs = nowMs;
        _cleanSamples = 0;
    }

    /// <summary>
    /// Raises the estimate to a candidate value that is capped per call. The aggressive path
    /// multiplies by 1 + gamma. The other paths add a fixed increment or follow the confirmed rate,
    /// capped at +15% in Startup and +7% in Steady.
    /// </summary>
    private void IncreaseTarget(long nowMs, double confirmedBps, bool startup, bool aggressiveStartup)
    {
        int candidate;
        int nadaGammaCandidate;
        if (startup && aggressiveStartup)
        {
            var validRttMs = _smoothedRttMs > 0 ? _smoothedRttMs : Math.Max(1, _baselineRttMs);
            // With these constants gamma ranges from about 0.226 at 1 ms RTT down to about 0.022
            // at 2000 ms. At 30 ms it is 0.2.
            _lastRampGamma = CalculateNadaRampGamma(validRttMs);
            // NADA ramp up: gMax = (1 + gamma) * min(receiveRate, sendRate),
            // use PC receive rate as the safer delivered foundation while retaining cap.
            var foundationBps = Math.Min(Math.Max(0, confirmedBps), _networkBitrateBps);
            // For example, at 4 Mbps with 3.5 Mbps confirmed and gamma 0.2, the candidate is the
            // larger of 4,000,000 and 4,200,000, and the cap of 4,800,000 leaves it at 4,200,000.
            candidate = Math.Max(_networkBitrateBps, (int)Math.Round((1 + _lastRampGamma) * foundationBps));
            var nadaGmaxBps = (int)Math.Round((double)_networkBitrateBps * (1 + _lastRampGamma));
            nadaGammaCandidate = nadaGmaxBps;
        }
        else
        {
            _lastRampGamma = 0;
            // In Startup the step is 8% of the estimate, at least 180 kbps. In Steady it is 4%, at
            // least 100 kbps. At 2 Mbps in Startup this gives 2,180,000 under a 2,300,000 cap.
            var increment = startup
                ? Math.Max(180_000, (int)Math.Round(_networkBitrateBps * 0.08))
                : Math.Max(PacerTargetDeadbandBps, (int)Math.Round(_networkBitrateBps * 0.04));
            nadaGammaCandidate = (int)Math.Round(_networkBitrateBps * (startup ? 1.15 : 1.07));
            candidate = _networkBitrateBps + increment;
            if (confirmedBps > 0)
            {
                // Divides out the 90% headroom and adds 14% or 8%. For example, 4.86 Mbps
                // confirmed in Steady gives 5,832,000, which the 7% cap at 5 Mbps reduces to
                // 5,350,000.
                var confirmedCeilingBps = confirmedBps / 0.90 * (startup ? 1.14 : 1.08);
                var confirmedCandidate = (int)Math.Round(confirmedCeilingBps);
                candidate = Math.Max(candidate, confirmedCandidate);
            }
        }

        // Unlike ReduceTarget, this does not touch _lastBackoffMs, so an increase does not delay
        // the next cut.
        _networkBitrateBps = ClampNetwork(Math.Min(candidate, nadaGammaCandidate));
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
    }

    /// <summary>
    /// Lowers the estimate toward output divided by 0.65, but by at most 15% per call and never
    /// below 2 Mbps. For example, 8 Mbps with 3 Mbps output drops to 6.8 Mbps. Zero output targets
    /// 2 Mbps.
    /// </summary>
    private void DownshiftApplicationLimited(long nowMs, double outputBps)
    {
        var needed = outputBps > 0
            ? (int)Math.Ceiling(outputBps / 0.65)
            : MinimumNetworkBitrateBps;
        var proportional = (int)Math.Round(_networkBitrateBps * 0.85);
        var floor = Math.Max(
            MinimumNetworkBitrateBps,
            Math.Max(needed, proportional));
        floor = Math.Min(floor, _networkBitrateBps);
        // Already at the target or the floor: returns without touching _lastAdjustmentMs, so the
        // next downshift check is not delayed.
        if (floor >= _networkBitrateBps)
        {
            return;
        }
        _networkBitrateBps = ClampNetwork(floor);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
    }

    /// <summary>
    /// Jumps the estimate by at least 35% (750 kbps minimum) or to 130% of confirmed, capped near
    /// demand divided by 0.90. For example, at 3 Mbps with 2.4 Mbps confirmed and 4 Mbps demand,
    /// the candidate 4,050,000 stays under the ceiling of 4,444,445.
    /// </summary>
    private void ProbeStarvedMotion(long nowMs, double confirmedBps, int sceneDemandBps)
    {
        var probeStep = Math.Max(
            StarvedMotionMinimumStepBps,
            (int)Math.Ceiling(_networkBitrateBps * StarvedMotionStepFraction));
        var confirmedTarget = confirmedBps > 0
            ? (int)Math.Ceiling(confirmedBps * 1.30)
            : _networkBitrateBps + probeStep;
        var candidate = Math.Max(_networkBitrateBps + probeStep, confirmedTarget);
        if (sceneDemandBps > 0)
        {
            var demandCeiling = (int)Math.Ceiling(
                sceneDemandBps / Math.Max(0.50, 0.90));
            // The Math.Max with the current estimate stops the demand cap from producing a cut.
            candidate = Math.Min(candidate, Math.Max(_networkBitrateBps, demandCeiling));
        }
        _networkBitrateBps = ClampNetwork(candidate);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        // Raises pushback and headroom to at least 0.90 and 0.82, so the new estimate turns into
        // pacer and encoder rate at once.
        _pushbackFactor = Math.Max(_pushbackFactor, 0.90);
        _encoderHeadroom = Math.Max(_encoderHeadroom, 0.82);
        _lastAdjustmentMs = nowMs;
        _lastMediaTargetApplyMs = 0;
        
        _cleanSamples = 0;
        _pressureSamples = 0;
    }

    /// <summary>
    /// Adds at least 2 Mbps and at least the current estimate, so 2 Mbps becomes 4 Mbps and 7 Mbps
    /// reaches the 12 Mbps cap. It also raises pushback, headroom and window floors and clears the
    /// probe counters.
    /// </summary>
    private void ProbeFromFloor(long nowMs, double rttMs)
    {
        var raise = Math.Max(2_000_000, _networkBitrateBps);
        _networkBitrateBps = ClampNetwork(_networkBitrateBps + raise);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _pushbackFactor = Math.Max(_pushbackFactor, 0.85);
        _encoderHeadroom = Math.Max(_encoderHeadroom, 0.76);
        _congestionWindowBytes = Math.Max(
            _congestionWindowBytes,
            CalculateReferenceWindowBytes(_networkBitrateBps, rttMs));
        _lastAdjustmentMs = nowMs;
        _lastMediaTargetApplyMs = 0;
        _floorProbeSamples = 0;
        _cleanSamples = 0;
        _pressureSamples = 0;
    }

    /// <summary>
    /// Keeps a circular buffer of the last 16 RTT samples. The 20th percentile is the baseline,
    /// and the smoothed RTT is an exponential average of the clamped samples.
    /// </summary>
    private void UpdateRttBaseline(double measuredRttMs)
    {
        // Ignores non-finite and non-positive samples, so neither the buffer nor the averages
        // change.
        if (!double.IsFinite(measuredRttMs) || measuredRttMs <= 0)
        {
            return;
        }

        var clamped = Math.Clamp(measuredRttMs, 1.0, 2000.0);
        _recentRttSamples[_recentRttSampleIndex] = clamped;
        _recentRttSampleIndex = (_recentRttSampleIndex + 1) % RttBaselineWindowSize;
        _recentRttSampleCount = Math.Min(RttBaselineWindowSize, _recentRttSampleCount + 1);

        // Copies only the filled slots into a stack buffer and sorts them, leaving the ring order
        // intact. With 16 samples the baseline is the 4th smallest; with 5 to 9 samples it is the
        // 2nd smallest; with fewer than 5 it is the minimum.
        var rawSorted = (Span<double>)stackalloc double[RttBaselineWindowSize];
        for (var index = 0; index < _recentRttSampleCount; index++)
        {
            rawSorted[index] = _recentRttSamples[index];
        }

        rawSorted[.._recentRttSampleCount].Sort();
        var lowerPercentileIndex = _recentRttSampleCount >= 5
            ? Math.Max(1, (int)Math.Floor((_recentRttSampleCount - 1) * 0.2)) // 20th percentile
            : 0;
        _baselineRttMs = rawSorted[Math.Min(lowerPercentileIndex, _recentRttSampleCount - 1)];
        // For example, a smoothed 40 ms followed by a 60 ms sample gives 44 ms.
        _smoothedRttMs = _smoothedRttMs <= 0
            ? clamped
            : _smoothedRttMs * 0.8 + clamped * 0.2;
    }

    /// <summary>
    /// NADA (RFC 8698): gamma = min(0.5, QBOUND / (rtt + feedback interval + filter delay bound)).
    /// </summary>
    public static double CalculateNadaRampGamma(double rttMs)
    {
        
        // Non-finite or non-positive RTT is treated as 1 ms. For example, RTT 30 gives 50 / 250 =
        // 0.2.
        var validRttMs = Math.Clamp(double.IsFinite(rttMs) && rttMs > 0 ? rttMs : 1.0, 1.0, 2000.0);
        return Math.Min(
            NadaMaximumRampGamma,
            NadaSelfQueueBoundMs /
            (validRttMs + NadaTargetFeedbackIntervalMs + NadaFilterDelayBoundMs));
    }

    /// <summary>
    /// Falls fast and rises slowly. For example, from 4 Mbps, a 2 Mbps sample gives 3.3 Mbps and a
    /// 6 Mbps sample gives 4.3 Mbps. Non-positive or non-finite samples leave the average
    /// unchanged.
    /// </summary>
    private void UpdateConfirmedBitrate(double confirmedBitrateBps)
    {
        if (!double.IsFinite(confirmedBitrateBps) || confirmedBitrateBps <= 0)
        {
            return;
        }
        if (_smoothedConfirmedBitrateBps <= 0)
        {
            _smoothedConfirmedBitrateBps = confirmedBitrateBps;
            return;
        }
        var alpha = confirmedBitrateBps < _smoothedConfirmedBitrateBps ? 0.35 : 0.15;
        _smoothedConfirmedBitrateBps =
            (1 - alpha) * _smoothedConfirmedBitrateBps + alpha * confirmedBitrateBps;
    }

    /// <summary>
    /// Clamps the measurement to 1 up to the larger of 60 and twice the fps limit (120 at 60 fps),
    /// then averages it with weight 0.22.
    /// </summary>
    private void UpdateWorkerCapacity(double measured, int maximumFps)
    {
        if (!double.IsFinite(measured) || measured <= 0)
        {
            return;
        }

        var validCapacity = Math.Clamp(measured, 1, Math.Max(60, maximumFps * 2));
        _smoothedWorkerCapacityFps = _smoothedWorkerCapacityFps <= 0
            ? validCapacity
            : _smoothedWorkerCapacityFps * 0.78 + validCapacity * 0.22;
    }

    /// <summary>
    /// Reports 98% of the smoothed capacity, floored, capped at the fps limit and at least 1. For
    /// example, 50 fps gives 49. Before any measurement it reports the limit itself.
    /// </summary>
    private int WorkerSupportedFps(int maximumFps)
    {
        var supported = _smoothedWorkerCapacityFps > 0
            ? _smoothedWorkerCapacityFps * 0.98
            : maximumFps;

        return Math.Max(1, (int)Math.Floor(Math.Min(supported, maximumFps)));
    }

    /// <summary>
    /// A request for the current state is ignored and keeps its timer and counters, which is why
    /// EnterDrain resets them itself.
    /// </summary>
    private void ChangeState(RealtimeNetworkState state, long nowMs)
    {
        if (_state == state)
        {
            return;
        }
        _state = state;
        _stateSinceMs = nowMs;
        _cleanSamples = 0;
        _pressureSamples = 0;
        _severeSamples = 0;
    }

    /// <summary>
    /// Recomputes the window, pushback and headroom, then derives pacer and encoder targets. New
    /// targets are written only when they move past the deadband and a rate-limit condition allows
    /// it.
    /// </summary>
    private void UpdateTransportTargets(
        long nowMs,
        bool networkEstimateChanged,
        double rttMs,
        double queueDelayMs,
        double pacerQueueMs,
        double loss,
        long totalWindowFillBytes,
        bool clean,
        bool pressure,
        bool severe,
        bool protectStartupBurst,
        bool twccTrusted)
    {
        if (protectStartupBurst)
        {
            // Startup burst protection leaves the transport targets untouched.
            return;
        }

        // The queue delay passed here is the displayed value, so it is zero unless deterioration
        // was seen and does not shrink the window otherwise.
        var windowBytes = CalculateAdaptiveWindowBytes(
            _networkBitrateBps,
            rttMs,
            queueDelayMs,
            false);
        if (_congestionWindowBytes <= 0)
        {
            _congestionWindowBytes = windowBytes;
        }
        else if (windowBytes < _congestionWindowBytes)
        {
            
            _congestionWindowBytes = windowBytes;
        
        }
        else if (clean && !pressure && _congestionWindowBytes - totalWindowFillBytes >= MediaMssBytes * 3L)
        {
            // Grows by at most the larger of two packets and 5% of the window, rounded down to
            // whole packets. For example, 240,000 toward 300,000 grows by 12,000.
            var maximumIncrease = Math.Max(MediaMssBytes * 2L, _congestionWindowBytes / 20);
            var candidate = Math.Min(windowBytes - _congestionWindowBytes, maximumIncrease);
            candidate = candidate / MediaMssBytes * MediaMssBytes;
            if (candidate >= MediaMssBytes)
            {
                _congestionWindowBytes += candidate;
            }
        }
        // Bounds the window to 14,400 through 2,000,000 bytes.
        _congestionWindowBytes = Math.Clamp(_congestionWindowBytes, 12 * MediaMssBytes, 2_000_000);

        var fillRatio = totalWindowFillBytes / (double)Math.Max(1, _congestionWindowBytes);
        // The worst of the window, queue and loss factors sets the desired pushback.
        var desiredPushback = Math.Min(
            WindowPushbackFactor(fillRatio),
            Math.Min(QueuePushbackFactor(queueDelayMs, pacerQueueMs), LossPushbackFactor(loss)));
        desiredPushback = Math.Clamp(desiredPushback, MinimumPushbackFactor, 1.0);
        // Moves down quickly, with weight 0.75 when severe, 0.58 under pressure and 0.45
        // otherwise. For example, from 1.0 toward 0.6 under pressure it drops to 0.768.
        if (desiredPushback < _pushbackFactor)
        {
            var alpha = severe ? 0.75 : pressure ? 0.58 : 0.45;
            _pushbackFactor += (desiredPushback - _pushbackFactor) * alpha;
        }
        else
        {
            // Recovers slowly, by 3% of the gap in Drain or Recovery and 6% elsewhere, and never
            // more than 0.02 per sample.
            var alpha = _state is RealtimeNetworkState.Drain or RealtimeNetworkState.Recovery ? 0.03 : 0.06;
            var releaseTarget = _pushbackFactor + (desiredPushback - _pushbackFactor) * alpha;
            _pushbackFactor = Math.Min(releaseTarget, _pushbackFactor + 0.02);
        }
        _pushbackFactor = Math.Clamp(_pushbackFactor, MinimumPushbackFactor, 1.0);

        var desiredHeadroom = CalculateAdaptiveEncoderHeadroom(false, queueDelayMs, fillRatio, loss);
        // Headroom drops by 65% of the gap and recovers by 2% or 5%, then is clamped to 0.62–0.90.
        if (desiredHeadroom < _encoderHeadroom)
        {
            _encoderHeadroom += (desiredHeadroom - _encoderHeadroom) * 0.65;
        }
        else
        {
            var releaseAlpha = _state is RealtimeNetworkState.Drain or RealtimeNetworkState.Recovery ? 0.02 : 0.05;
            _encoderHeadroom += (desiredHeadroom - _encoderHeadroom) * releaseAlpha;
        }
        _encoderHeadroom = Math.Clamp(
            _encoderHeadroom,
            MinimumAdaptiveEncoderHeadroom,
            WanEncoderHeadroom);

        const int minimumTargetBps = MinimumNetworkBitrateBps;
        var maximumTargetBps = MaximumNetworkBitrateBps;
        var minimumEncoderBps = MinimumEncoderBudgetBps;
        // Pacer rate is the estimate times pushback, clamped to 2–12 Mbps.
        var safePacerBps = Math.Clamp(
            (int)Math.Round(_networkBitrateBps * _pushbackFactor),
            minimumTargetBps,
            maximumTargetBps);
        // Without fresh feedback the adaptive headroom is bypassed and both encoder limits use
        // 0.98.
        var encoderHeadroom = twccTrusted ? _encoderHeadroom : 0.98;
        var transportEncoderBps = (int)Math.Round(_networkBitrateBps * encoderHeadroom);
        var pushbackEncoderBps = (int)Math.Round(
            safePacerBps * (twccTrusted ? 0.94 : 0.98));
        // The encoder gets the lower of the two limits. For example, at 5 Mbps with pushback 0.9
        // and headroom 0.85, the pacer is 4.5 Mbps and the encoder budget is min(4,250,000,
        // 4,230,000).
        var safeEncoderBps = Math.Clamp(
            Math.Min(transportEncoderBps, pushbackEncoderBps),
            minimumEncoderBps,
            maximumTargetBps);
        // In Recovery with fresh feedback, a sample passing cleanSample and the pacer mostly
        // confirmed, the pacer may grow before Steady is reached. It is limited to the larger of
        // +250 kbps and +25% per step, so 2 Mbps can reach 2.5 Mbps.
        var proactiveAdmissionGrowth = _state == RealtimeNetworkState.Recovery &&
            twccTrusted &&
            clean &&
            !pressure &&
            !severe &&
            loss <= StarvedMotionMaximumLoss &&
            pacerQueueMs <= 45 &&
            totalWindowFillBytes <= _congestionWindowBytes * 0.30 &&
            _smoothedConfirmedBitrateBps >= _pacerBitrateBps * AggressiveStartupMinimumConfirmedRatio;
        if (proactiveAdmissionGrowth && safePacerBps > _pacerBitrateBps)
        {
            var maximum = Math.Max(
                _pacerBitrateBps + 250_000,
                (int)Math.Ceiling(_pacerBitrateBps * 1.25));
            safePacerBps = Math.Min(safePacerBps, maximum);
            safeEncoderBps = Math.Min(
                safeEncoderBps,
                Math.Max(minimumEncoderBps, (int)Math.Round(safePacerBps * 0.94)));
        }
        // Any target outside the deadband counts as movement, so a large encoder change can carry
        // a small pacer change with it.
        var movingDown = safePacerBps <= _pacerBitrateBps - PacerTargetDeadbandBps ||
                        safeEncoderBps <= _encoderBudgetBps - EncoderTargetDeadbandBps;
        var movingUp = safePacerBps >= _pacerBitrateBps + PacerTargetDeadbandBps ||
                      safeEncoderBps >= _encoderBudgetBps + EncoderTargetDeadbandBps;
        // A window filled to 125% or more forces cuts through without waiting for the interval.
        var queueLimitReached = totalWindowFillBytes >=
                                Math.Max(1, _congestionWindowBytes) * 5 / 4;
        var sinceTargetApplyMs = Math.Max(0, nowMs - _lastMediaTargetApplyMs);
        var applyDownward = movingDown && (
            networkEstimateChanged ||
            severe ||
            queueLimitReached ||
            (pressure && sinceTargetApplyMs >= MediaTargetDownIntervalMs));
        // Raises apply on an estimate change. Otherwise they wait 4 s and need either no fresh
        // feedback, Steady with a sample passing cleanSample, or proactive growth.
        var applyUpward = movingUp && (
            networkEstimateChanged ||
            (!twccTrusted && sinceTargetApplyMs >= MediaTargetUpIntervalMs) ||
            ((_state == RealtimeNetworkState.Steady && clean || proactiveAdmissionGrowth) && sinceTargetApplyMs >= MediaTargetUpIntervalMs));
        // Pacer and encoder are always written together, and the apply time restarts both interval
        // checks.
        if (applyDownward || applyUpward)
        {
            _pacerBitrateBps = safePacerBps;
            _encoderBudgetBps = safeEncoderBps;
            _lastMediaTargetApplyMs = nowMs;
        }
    }

    /// <summary>
    /// Full rate up to 70% fill, then a linear fall to 0.72 at 100% and to 0.42 at 150%, and the
    /// floor of 0.35 beyond that. For example, 85% fill gives 0.86 and 120% fill gives 0.60.
    /// </summary>
    private static double WindowPushbackFactor(double fillRatio)
    {
        if (fillRatio <= 0.7)
        {
            return 1.0;
        }
        if (fillRatio <= 1.0)
        {
            return 1.0 - (fillRatio - 0.7) / 0.3 * 0.28;
        }
        if (fillRatio <= 1.5)
        {
            return 0.72 - (fillRatio - 1.0) / 0.5 * 0.30;
        }
        return MinimumPushbackFactor;
    }

    private static double QueuePushbackFactor(double queueDelayMs, double pacerQueueMs)
    {
        
        // Pacer queue counts at 75%, so an 80 ms pacer queue weighs like 60 ms of network queueing
        // and yields 0.82. At 90 ms the factor is 0.685.
        var queueSignal = Math.Max(
            Math.Max(0.0, queueDelayMs),
            Math.Max(0.0, pacerQueueMs) * 0.75);
        if (queueSignal <= 18)
        {
            return 1.0;
        }
        if (queueSignal <= 60)
        {
            return 1.0 - (queueSignal - 18) / 42 * 0.18;
        }
        if (queueSignal <= NadaFilterDelayBoundMs)
        {
            return 0.82 - (queueSignal - 60) / 60 * 0.27;
        }
        if (queueSignal < 200)
        {
            return 0.55 - (queueSignal - NadaFilterDelayBoundMs) / 80 * 0.15;
        }
        return 0.40;
    }

    /// <summary>
    /// No pushback up to 0.5% loss and 0.95 up to 2%. From there it falls linearly to 0.55 at 10%,
    /// for example 0.725 at 6%, and is 0.40 above 10%.
    /// </summary>
    private static double LossPushbackFactor(double loss)
    {
        loss = Math.Clamp(loss, 0, 1);
        if (loss <= 0.005)
        {
            return 1.0;
        }
        if (loss <= 0.02)
        {
            return 0.95;
        }
        if (loss <= 0.10)
        {
            return 0.90 - (loss - 0.02) / 0.08 * 0.35;
        }
        return 0.40;
    }

    /// <summary>
    /// Scales the 0.90 baseline by the worst of the queue, fill and loss factors. For example, 69
    /// ms queue (0.875), 100% fill (about 0.915) and 5% loss (0.92) give 0.90 × 0.875 = 0.7875.
    /// </summary>
    private static double CalculateAdaptiveEncoderHeadroom(bool isLan, double queueDelayMs, double fillRatio, double loss)
    {
        const double baseline = WanEncoderHeadroom;
        var queueFactor = queueDelayMs <= 18
            ? 1.0
            : queueDelayMs >= NadaFilterDelayBoundMs
                ? 0.75
                : 1.0 - (queueDelayMs - 18) / 102 * 0.25;
        var fillFactor = fillRatio <= 0.75
            ? 1.0
            : fillRatio >= 1.40
                ? 0.78
                : 1.0 - (fillRatio - 0.75) / 0.65 * 0.22;
        
        var lossFactor = loss <= 0.01
            ? 1.0
            : loss >= 0.10
                ? 0.82
                : 0.92;
        return Math.Clamp(
            baseline * Math.Min(queueFactor, Math.Min(fillFactor, lossFactor)),
            MinimumAdaptiveEncoderHeadroom,
            baseline);
    }

    
    /// <summary>
    /// Returns the 0.90 headroom for either argument value.
    /// </summary>
    private static double DefaultEncoderHeadroom(bool isLan) => WanEncoderHeadroom;

    /// <summary>
    /// Packs the reported fields in the positional order AdaptiveSessionDecision expects. Several
    /// slots are fixed at 0 or false.
    /// </summary>
    private AdaptiveSessionDecision BuildDecision(
        bool bitrateChanged,
        bool fpsChanged,
        string reason,
        double utilization,
        double queueDelayMs,
        double outputBps,
        int workerSupportedFps,
        bool active,
        bool moderate,
        bool severe,
        double loss,
        double confirmedBitrateBps,
        long bytesInFlight,
        long referenceWindowBytes,
        double inFlightRatio,
        long totalWindowFillBytes,
        double windowFillRatio)
    {
        return new AdaptiveSessionDecision(
            _networkBitrateBps,
            EncoderBudgetBps,
            _targetFps,
            bitrateChanged,
            fpsChanged,
            reason,
            utilization,
            queueDelayMs,
            outputBps,
            _baselineRttMs,
            _smoothedWorkerCapacityFps,
            workerSupportedFps,
            active,
            moderate,
            severe,
            loss,
            0,
            false,
            _cleanSamples,
            0,
            _pressureSamples,
            Math.Max(0, RecoveryMinimumMs - (_lastNowMs - _stateSinceMs)),
            confirmedBitrateBps,
            bytesInFlight,
            referenceWindowBytes,
            inFlightRatio,
            _state.ToString(),
            _pacerBitrateBps,
            _congestionWindowBytes,
            totalWindowFillBytes,
            windowFillRatio,
            _encoderHeadroom);
    }

    /// <summary>
    /// 90% of the clamped rate, raised back to at least 2 Mbps. For example, 10 Mbps gives 9 Mbps,
    /// 12 Mbps gives 10.8 Mbps, and 2 Mbps gives 2 Mbps rather than 1.8 Mbps.
    /// </summary>
    public static int CalculateEncoderBudget(int networkBitrateBps, bool isLan)
    {
        const double headroom = WanEncoderHeadroom;
        var target = (int)Math.Round(
            Math.Clamp(networkBitrateBps, MinimumNetworkBitrateBps, MaximumNetworkBitrateBps) * headroom);
        return Math.Clamp(
            target,
            MinimumNetworkBitrateBps,
            MaximumNetworkBitrateBps);
    }

    

    
    /// <summary>
    /// Bytes sent in one RTT plus 25 ms, with 15% margin. RTT is clamped to 20–600 ms and defaults
    /// to 80 ms. For example, 8 Mbps at 100 ms gives 143,750 bytes. The result is bounded to
    /// 16,000–2,000,000.
    /// </summary>
    public static long CalculateReferenceWindowBytes(int targetBitrateBps, double rttMs)
    {
        var rtt = Math.Clamp(rttMs > 0 ? rttMs : 80, 20, 600) + 25;
        var bytes = (long)Math.Round(targetBitrateBps * rtt * 1.15 / 8_000);
        return Math.Clamp(bytes, 16_000L, 2_000_000L);
    }

    public static long CalculateAdaptiveWindowBytes(
        int targetBitrateBps,
        double rttMs,
        double oneWayQueueDelayMs,
        bool isLan)
    {
        var reference = CalculateReferenceWindowBytes(targetBitrateBps, rttMs);
        var queueDelay = Math.Max(0, oneWayQueueDelayMs);
        // Shrinks the reference window as queueing grows: full size up to 18 ms, 85% at 60 ms, 65%
        // at 120 ms, and 55% beyond. For example, 90 ms gives 0.75.
        var factor = queueDelay <= 18
            ? 1.0
            : queueDelay <= 60
                ? 1.0 - (queueDelay - 18) / Math.Max(1, 42) * 0.15
            : queueDelay <= NadaFilterDelayBoundMs
                ? 0.85 - (queueDelay - 60) / 60 * 0.20
                : 0.55;
        var adapted = (long)Math.Round(reference * factor);
        // Rounds down to whole 1,200-byte packets. For example, 12 Mbps at 200 ms RTT with no
        // queue gives 387,600 bytes, and 240,000 is the floor for any input.
        adapted = Math.Max(MediaMssBytes, adapted / MediaMssBytes * MediaMssBytes);
        return Math.Clamp(adapted, MinimumP2pCongestionWindowBytes, 2_000_000L);
    }

    private static int ClampNetwork(int bitrateBps) =>
        Math.Clamp(bitrateBps, MinimumNetworkBitrateBps, MaximumNetworkBitrateBps);

    private static int InitialTargetFps(bool isLan, int maximumFps) => NormalizeMaximumFps(maximumFps);

    /// <summary>
    /// Zero or negative fps becomes 60, and any positive value passes through unchanged, with no
    /// upper bound.
    /// </summary>
    private static int NormalizeMaximumFps(int fps)
    {
        if (fps <= 0)
        {
            return 60; // Worker must publish actual maximum; keep safe fallback.
        }

        return fps;
    }
}
