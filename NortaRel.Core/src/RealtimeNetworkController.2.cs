/*
 * Turns periodic session samples into bitrate, pacing, window and encoder targets. Each Observe
 * call condenses transport feedback (TWCC loss, RTT, one-way queue delay, bytes in flight, pacer
 * queue) and encoder signals (QP, admission skips, activity, visual health) into boolean evidence.
 * A Startup/Steady/Drain/Recovery state machine then moves the network estimate through the
 * reduce, increase, downshift and probe helpers. UpdateTransportTargets projects that estimate
 * into the congestion window, pushback factor, encoder headroom and the published pacer and
 * encoder rates. Consecutive-sample counters, smoothed rates, an RTT ring buffer and the ALR
 * detector persist between calls, and the reset methods clear them and return to Startup.
 */
using System;

namespace NortaRel.Core;

/// <summary>
/// Controls the transferred network rate and the encoder's productive rate separately.
///
/// NetworkBitrateBps is the rate handed to the smoothed paced sender. EncoderBudgetBps
/// is the encoder target after token-time headroom and content activity.
///
/// LAN and external sessions use the same adaptive controller.
/// </summary>
public sealed class RealtimeNetworkController
{
    /// <summary>
    /// ClampNetwork keeps the network estimate inside this 2 to 12 Mbps range after every
    /// reduction, increase, downshift and probe.
    /// </summary>
    public const int MinimumNetworkBitrateBps = 2_000_000;
    public const int MaximumNetworkBitrateBps = 12_000_000;
    public const int InitialNetworkBitrateBps = 2_000_000;
    // Legacy aliases retained for callers outside the path-independent controller.
    public const int MinimumLanNetworkBitrateBps = 2_000_000;
    public const int MaximumLanNetworkBitrateBps = 12_000_000;
    public const int InitialWanNetworkBitrateBps = 2_000_000;
    public const int InitialLanNetworkBitrateBps = 2_000_000;
    /// <summary>
    /// The constructor uses this as the default for initialMaximumFps. NormalizeMaximumFps also
    /// turns a non-positive frame rate into 60.
    /// </summary>
    public const int InitialWanTargetFps = 60;
    public const int InitialLanTargetFps = 60;
    public const int MinimumEncoderBudgetBps = 2_000_000;
    public const double WanEncoderHeadroom = 0.9;
    public const double LanEncoderHeadroom = 0.9;
    // Encoder token/scene headroom is adaptive in both modes. Keep enough cushion to avoid
    // overshooting the network target, but do not permanently strand encoder capacity.
    public const double MinimumAdaptiveEncoderHeadroom = 0.62;
    /// <summary>
    /// This is the lowest value the pushback factor can take. WindowPushbackFactor also returns it
    /// once fill exceeds 1.5.
    /// </summary>
    public const double MinimumPushbackFactor = 0.35;
    /// <summary>
    /// Window growth in UpdateTransportTargets and the result of CalculateAdaptiveWindowBytes are
    /// rounded down to whole multiples of this size.
    /// </summary>
    public const int MediaMssBytes = 1200;
    /// <summary>
    /// CalculateAdaptiveWindowBytes never returns less than this, so the adaptive window stays at
    /// or above 240,000 bytes at low rates.
    /// </summary>
    public const long MinimumP2pCongestionWindowBytes = 240_000;
    public const long LanMinimumCongestionWindowBytes = 240_000;
    public const int FeedbackTimeoutMs = 3000;
    /// <summary>
    /// A Startup session moves to Steady once this much time has passed since _stateSinceMs,
    /// whatever the evidence.
    /// </summary>
    public const int StartupMaximumMs = 12000;
    /// <summary>
    /// Recovery needs this long in the state, plus ten clean samples, before it returns to Steady.
    /// BuildDecision also reports the time still remaining against it.
    /// </summary>
    public const int RecoveryMinimumMs = 6000;
    /// <summary>
    /// This is the minimum gap after the last adjustment before a startup or recovery probe or
    /// increase may raise the estimate again.
    /// </summary>
    public const int MinimumAdjustmentIntervalMs = 1000;
    /// <summary>
    /// This gates steady confirmed increases, steady blind probes without a fresh rendered ack, and
    /// application-limited downshifts.
    /// </summary>
    public const int SteadyIncreaseIntervalMs = 5000;
    /// <summary>
    /// During this part of Startup, window-fill and pacer-queue evidence is ignored and only loss
    /// can raise pressure.
    /// </summary>
    public const int StartupBurstGuardMs = 8000;
    /// <summary>
    /// Aggressive NADA-style startup ramps are allowed only within this time since Startup began.
    /// </summary>
    public const int AggressiveStartupRampWindowMs = 12000;
    /// <summary>
    /// The RTT baseline is treated as usable for ramp decisions only once this many trusted RTT
    /// samples are stored.
    /// </summary>
    public const int MinimumRttBaselineSamples = 3;
    /// <summary>
    /// The aggressive startup ramp requires the smoothed RTT to sit no more than this far above the
    /// baseline.
    /// </summary>
    public const double NadaQueueEpsilonMs = 10;
    /// <summary>
    /// This is the numerator of the ramp gamma. It is also the filtered queue delay that counts as
    /// pressure when the window is filling.
    /// </summary>
    public const double NadaSelfQueueBoundMs = 50;
    /// <summary>
    /// This appears in the gamma denominator. It also caps the RTT allowed for a trusted floor
    /// probe.
    /// </summary>
    public const double NadaTargetFeedbackIntervalMs = 100;
    /// <summary>
    /// This is the fallback queue-overuse threshold when no RTT is known, part of the gamma
    /// denominator, and the pacer-queue level that signals pressure.
    /// </summary>
    public const double NadaFilterDelayBoundMs = 120;
    public const double NadaMaximumRampGamma = 0.5;
    /// <summary>
    /// These three limits gate the aggressive startup ramp on delivery ratio, pacer queue delay and
    /// window fill.
    /// </summary>
    public const double AggressiveStartupMinimumConfirmedRatio = 0.8;
    public const double AggressiveStartupMaximumPacerQueueMs = 45;
    public const double AggressiveStartupMaximumWindowFillRatio = 0.55;
    /// <summary>
    /// This is the size of the circular buffer of trusted RTT samples behind the baseline
    /// percentile.
    /// </summary>
    const int RttBaselineWindowSize = 16;
    public const int MediaTargetDownIntervalMs = 1500;
    public const int MediaTargetUpIntervalMs = 4000;
    /// <summary>
    /// Pacer and encoder targets are only republished when they move by at least these amounts.
    /// Steady increases also step by no less than the pacer deadband.
    /// </summary>
    public const int PacerTargetDeadbandBps = 100_000;
    public const int EncoderTargetDeadbandBps = 80_000;
    public const int MotionFpsProbeSamplesRequired = 2;
    public const int MotionFpsProbeHoldMs = 1000;
    public const double MotionProbeMaximumReadyAgeMs = 70;
    public const double MotionProbeMaximumPacerQueueMs = 45;
    public const long MotionProbeMaximumPacerBytes = 72_000;
    /// <summary>
    /// This is how many trusted TWCC samples must accumulate since the last reset before queue and
    /// pressure evidence is trusted.
    /// </summary>
    public const int TrustedFeedbackSamplesRequired = 4;
    /// <summary>
    /// The floor-probe counter must reach this value, and this much time must pass since the last
    /// adjustment, before ProbeFromFloor runs.
    /// </summary>
    public const int FloorProbeSamplesRequired = 2;
    public const int FloorProbeIntervalMs = 1000;
    /// <summary>
    /// Pressure-driven reductions wait this long after the last backoff, unless the emergency
    /// interval and loss or window evidence allow an earlier cut.
    /// </summary>
    public const int ReductionCooldownMs = 6000;
    public const int EmergencyReductionIntervalMs = 1500;
    /// <summary>
    /// This many consecutive moderate-pressure samples escalate to severe evidence.
    /// </summary>
    public const int SeverePressureSamplesRequired = 3;
    public const int StarvedMotionProbeIntervalMs = 1000;
    /// <summary>
    /// ProbeStarvedMotion steps by at least this amount, or this fraction of the current estimate,
    /// whichever is larger.
    /// </summary>
    public const int StarvedMotionMinimumStepBps = 750_000;
    public const double StarvedMotionStepFraction = 0.35;
    /// <summary>
    /// Starved-motion probes need confirmed delivery at this fraction of the network estimate. The
    /// same ratio also sets how much confirmed bitrate proves that delivery is not bitrate-limited.
    /// </summary>
    public const double StarvedMotionConfirmedRatio = 0.72;
    public const double StarvedMotionMaximumLoss = 0.005;
    public const double StarvedMotionMaximumWindowFillRatio = 0.4;

    /// <summary>
    /// The network estimate is the value the state machine changes. The pacer and encoder fields
    /// below follow it only when UpdateTransportTargets decides to publish.
    /// </summary>
    private int _networkBitrateBps;
    private int _pacerBitrateBps;
    private int _encoderBudgetBps;
    private int _targetFps;
    /// <summary>
    /// This holds the reason string of the most recent decision. It is returned through LastReason.
    /// </summary>
    private string _lastReason = "initial";

    private RealtimeNetworkState _state = RealtimeNetworkState.Startup;
    /// <summary>
    /// This is the time the current state began. Elapsed time since then drives startup grace,
    /// startup completion, recovery completion and blind probing.
    /// </summary>
    private long _stateSinceMs;
    /// <summary>
    /// This is the time of the last change to the network estimate. Probes and increases measure
    /// their cadence from it.
    /// </summary>
    private long _lastAdjustmentMs;
    /// <summary>
    /// This is the last sample time seen. BuildDecision uses it to compute the remaining recovery
    /// time.
    /// </summary>
    private long _lastNowMs;
    private double _smoothedConfirmedBitrateBps;
    private double _smoothedWorkerCapacityFps;
    private double _encoderHeadroom;
    /// <summary>
    /// This scales the network estimate into the pacer rate. It stays within [0.35, 1.0], drops
    /// quickly under pressure and recovers slowly.
    /// </summary>
    private double _pushbackFactor = 1.0;
    /// <summary>
    /// This is the in-flight byte window. It shrinks at once to a smaller adaptive target, grows in
    /// MSS steps while clean, and serves as the reference window for fill ratios.
    /// </summary>
    private long _congestionWindowBytes;
    /// <summary>
    /// These are consecutive-sample counters. Each resets to zero when its condition fails or when
    /// ChangeState moves to a different state.
    /// </summary>
    private int _cleanSamples;
    private int _pressureSamples;
    private int _severeSamples;
    private int _recoverySamples;
    /// <summary>
    /// This count saturates at TrustedFeedbackSamplesRequired. It is only cleared by a reset, so
    /// once full, one trusted sample is enough for a trusted queue estimate.
    /// </summary>
    private int _trustedFeedbackSamples;
    /// <summary>
    /// This is a circular buffer of bounded RTT values. _recentRttSampleIndex is the next write
    /// slot and _recentRttSampleCount the number of valid entries.
    /// </summary>
    private readonly double[] _recentRttSamples = new double[RttBaselineWindowSize];
    /// <summary>
    /// The detector is told the current network estimate before each observation and after every
    /// change, so its application-limited verdict compares sent bytes against the live estimate.
    /// </summary>
    private readonly ApplicationLimitedRegionDetector _alrDetector = new();
    private int _recentRttSampleCount;
    private int _recentRttSampleIndex;
    private double _baselineRttMs;
    private double _smoothedRttMs;
    private double _lastRampGamma;
    private int _floorProbeSamples;
    /// <summary>
    /// This is the time the pacer and encoder targets were last published. The probes set it to
    /// zero so the four-second increase cadence counts as expired.
    /// </summary>
    private long _lastMediaTargetApplyMs;
    /// <summary>
    /// This is the time of the last reduction. The six-second pressure cooldown and the 1.5-second
    /// emergency interval are measured from it.
    /// </summary>
    private long _lastBackoffMs;
    // Encoder admission counters are cumulative. Keep the previous snapshot internal so
    // callers can deliberately replay historical samples without resetting controller state.
    private long _lastAdmissionSkips;
    // Native WebRTC reanchoring proves the newest rendered image was substantially dropped.
    // Retain the marker for a short interval so callers needing multiple clean samples act on it.
    private long _lastReadyEncodedReanchors;
    private long _lastReadyFramePressureMs;

    /// <summary>
    /// Starts at 2 Mbps with a 2 Mbps encoder budget: 90% of 2 Mbps is 1.8 Mbps, which is lifted to
    /// MinimumEncoderBudgetBps. The window uses an 80 ms RTT: (80+25)·2e6·1.15/8000 ≈ 30,188 bytes,
    /// rounded to 30,000, then raised to the 240,000 floor. _stateSinceMs stays 0 until a reset, so
    /// startup timers count from time zero.
    /// </summary>
    public RealtimeNetworkController(bool isLan = false, int initialMaximumFps = InitialWanTargetFps)
    {
        _networkBitrateBps = InitialNetworkBitrateBps;
        _pacerBitrateBps = _networkBitrateBps;
        _encoderHeadroom = DefaultEncoderHeadroom(false);
        _encoderBudgetBps = CalculateEncoderBudget(_networkBitrateBps, false);
        _congestionWindowBytes = CalculateAdaptiveWindowBytes(_networkBitrateBps, 80.0, 0.0, false);
        _targetFps = InitialTargetFps(false, initialMaximumFps);
        _state = RealtimeNetworkState.Startup;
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
    /// Restarts from the 2 Mbps initial estimate and discards all evidence.
    /// </summary>
    public AdaptiveSessionDecision ResetForPathChange(bool isLan, int maximumFps, long nowMs)
        => ResetState(false, maximumFps, nowMs, InitialNetworkBitrateBps, "p2p-path-reset");

    /// <summary>
    /// Unlike a path reset, this restarts Startup from 85% of the previous rate instead of the 2
    /// Mbps initial value.
    /// </summary>
    public AdaptiveSessionDecision ResetForTransportRecovery(bool isLan, int maximumFps, long nowMs, int previousBitrateBps)
        => ResetState(
            isLan,
            maximumFps,
            nowMs,
            RecommendedTransportRecoveryBitrate(isLan, previousBitrateBps),
            "transport-recovery");

    public static int RecommendedTransportRecoveryBitrate(bool isLan, int previousBitrateBps)
    {
        // Negative input counts as zero. For example, 10 Mbps gives 8.5 Mbps, while 1 Mbps gives
        // 850 kbps, which is lifted to the 2 Mbps floor.
        var recovered = (int)Math.Round(Math.Max(0, previousBitrateBps) * 0.85);
        return Math.Clamp(
            Math.Max(MinimumNetworkBitrateBps, recovered),
            MinimumNetworkBitrateBps,
            MaximumNetworkBitrateBps);
    }

    private AdaptiveSessionDecision ResetState(
        bool isLan,
        int maximumFps,
        long nowMs,
        int initialBitrateBps,
        string reason)
    {
        // Every derived target, counter, smoothed estimate and RTT sample is rebuilt from the new
        // starting bitrate, so no pressure or clean evidence carries over.
        _networkBitrateBps = ClampNetwork(initialBitrateBps);
        _pacerBitrateBps = _networkBitrateBps;
        _encoderHeadroom = DefaultEncoderHeadroom(false);
        _encoderBudgetBps = CalculateEncoderBudget(_networkBitrateBps, false);
        _pushbackFactor = 1.0;
        _congestionWindowBytes = CalculateAdaptiveWindowBytes(_networkBitrateBps, 80.0, 0.0, false);
        _targetFps = InitialTargetFps(false, maximumFps);
        _state = RealtimeNetworkState.Startup;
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
        // Keep the detector's cadence and ratio thresholds. Do not inherit old evidence
        // from the previous P2P path, which may have been CPU or application limited.
        _alrDetector.Reset();
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        // A zero baseline means the first sample after reset counts its whole cumulative skip
        // count as new skips. A counter already at 50 yields a delta of 50.
        _lastAdmissionSkips = 0;
        _lastReadyEncodedReanchors = 0;
        _lastReadyFramePressureMs = 0;
        _lastReason = reason;
        // The decision reports both bitrate and frame rate as changed, so callers reapply every
        // target after a reset.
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
    /// Builds all evidence from one sample, then runs exactly one state branch. Next,
    /// UpdateTransportTargets publishes any pacer or encoder change, and the window ratios are
    /// recomputed against the possibly updated congestion window for the returned decision.
    /// </summary>
    public AdaptiveSessionDecision Observe(in AdaptiveSessionSample sample)
    {
        var nowMs = sample.NowMs;
        _lastNowMs = nowMs;
        var maximumFps = NormalizeMaximumFps(sample.MaximumFps);
        UpdateWorkerCapacity(sample.WorkerCapacityFps, maximumFps);
        // Reanchor pressure needs a rise in the reanchor counter, a ready frame and a pacer queue
        // both at least 140 ms old, and worker-supported frame rate under 30.
        var hasFreshReanchorPressure =
            sample.ReadyEncodedReanchors > _lastReadyEncodedReanchors &&
            sample.ReadyEncodedFrameAgeMs >= 140 &&
            sample.PacerQueueMs >= 140 &&
            WorkerSupportedFps(maximumFps) < 30;
        // The counter is stored on every sample, so each rise counts once.
        _lastReadyEncodedReanchors = sample.ReadyEncodedReanchors;
        if (hasFreshReanchorPressure)
        {
            _lastReadyFramePressureMs = nowMs;
        }
        UpdateConfirmedBitrate(sample.ConfirmedBitrateBps);

        double outputBitrateBps;
        // For example, 250,000 bytes sent over 0.5 s gives 4 Mbps. A missing window or no bytes
        // gives 0.
        if (sample.WindowSeconds > 0 && sample.SentBytes > 0)
        {
            outputBitrateBps = sample.SentBytes * 8.0 / sample.WindowSeconds;
        }
        else
        {
            outputBitrateBps = 0;
        }

        // The estimate is refreshed before the sample is observed, so the application-limited
        // verdict uses the current network rate.
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        var isApplicationLimited = _alrDetector.Observe(sample.SentBytes, nowMs);

        var utilization = outputBitrateBps / Math.Max(1, EncoderBudgetBps);
        // The smoothed confirmed rate is preferred. Until a positive sample has seeded it, the raw
        // sample clamped at zero is used.
        var confirmedBitrateBps = _smoothedConfirmedBitrateBps > 0
            ? _smoothedConfirmedBitrateBps
            : Math.Max(0, sample.ConfirmedBitrateBps);
        var rawQueueDelayMs = Math.Max(0.0, sample.OneWayQueueDelayMs);
        // Use the locally measured RTT as the overuse threshold, with a small guard; without
        // an RTT fall back to the NADA filtering bound.
        var queueOveruseThresholdMs = sample.RttMs > 0
            ? Math.Max(25.0, sample.RttMs * 1.25 + 15.0)
            : NadaFilterDelayBoundMs;
        var queueDelayMs = Math.Min(rawQueueDelayMs, queueOveruseThresholdMs);
        // TWCC loss replaces the generic loss fraction whenever TWCC feedback is present. Either
        // value is clamped to [0, 1].
        var loss = Math.Clamp(sample.TwccFeedbackAvailable ? sample.TwccLossFraction : sample.LossFraction, 0.0, 1.0);
        var pacerQueueMs = Math.Max(0, sample.PacerQueueMs);
        var bytesInFlight = Math.Max(0, sample.BytesInFlight);
        var pacerQueuedBytes = Math.Max(0L, sample.PacerQueuedBytes);
        var totalWindowFillBytes = bytesInFlight + pacerQueuedBytes;

        // Use fresh RTT for the reference window; the default is only a first-sample
        // placeholder before feedback arrives.
        var hasFreshWindowRtt = double.IsFinite(sample.RttMs) && sample.RttMs > 0;
        var rawRttMs = hasFreshWindowRtt ? sample.RttMs : 80.0;
        // The current congestion window is the reference whenever it is positive. The
        // bandwidth-delay calculation is a fallback, and 4800 bytes is the floor against tiny
        // denominators.
        var referenceWindowBytes = Math.Max(4800L, _congestionWindowBytes > 0L
            ? _congestionWindowBytes
            : CalculateReferenceWindowBytes(_networkBitrateBps, rawRttMs));
        var inFlightRatio = (double)bytesInFlight / Math.Max(1L, referenceWindowBytes);
        var windowFillRatio = (double)totalWindowFillBytes / Math.Max(1L, referenceWindowBytes);

        var hasTrustedFeedback = sample.TwccFeedbackAvailable && confirmedBitrateBps > 0;
        if (hasTrustedFeedback)
        {
            _trustedFeedbackSamples = Math.Min(TrustedFeedbackSamplesRequired, _trustedFeedbackSamples + 1);
        }
        // Only trusted samples with a fresh RTT enter the baseline, so placeholder RTTs never
        // shift it.
        if (hasTrustedFeedback && hasFreshWindowRtt)
        {
            UpdateRttBaseline(rawRttMs);
        }

        var hasTrustedQueueEstimate = hasTrustedFeedback && _trustedFeedbackSamples >= TrustedFeedbackSamplesRequired;
        var hasIntraRampRttBaseline = _recentRttSampleCount >= MinimumRttBaselineSamples &&
            _baselineRttMs > 0 &&
            _smoothedRttMs > 0;
        // Without a usable baseline the delta is infinite, so every "delta ≤ epsilon" gate below
        // fails.
        var nadaRttQueueDeltaMs = hasIntraRampRttBaseline
            ? Math.Max(0.0, _smoothedRttMs - _baselineRttMs)
            : double.PositiveInfinity;
        // Keep transport pacing/window recovery separate from source motion demand. A
        // static desktop's encoder-skipped stream still needs its probes, but it must
        // not make a hard-motion source look active.
        var hasRecentEncodedMotion = sample.Activity == ContentActivity.Active ||
            sample.Activity == ContentActivity.HighMotion;

        // The source change rate is preferred. The encoded frame rate is used when the source rate
        // is zero or negative.
        var encoderSourceFps = sample.SourceChangeFps > 0
            ? sample.SourceChangeFps
            : sample.EncodedFps;
        var hasEnoughQpSamples = H264QpQualityPolicy.HasEnoughSamples(sample.EncoderQpSamples);
        var highEncoderQpPressure = H264QpQualityPolicy.IsHighPressure(
            sample.EncoderAverageQp,
            sample.EncoderQpSamples);
        var lowEncoderQpPressure = H264QpQualityPolicy.IsLowPressure(
            sample.EncoderAverageQp,
            sample.EncoderQpSamples);
        // Motion evidence requires Active or HighMotion content and at least 8 source frames per
        // second.
        var hasMotionFpsEvidence = hasRecentEncodedMotion && encoderSourceFps >= 8;

        // An admission starvation episode is present only when active motion is
        // concretely failing to obtain its bitrate budget.
        var admissionSkips = Math.Max(0L, sample.AdmissionSkips);
        // A counter lower than the stored one is treated as restarted, so its raw value becomes
        // the delta. Going from 10 to 3 counts as 3 skips.
        var admissionSkipDelta = admissionSkips >= _lastAdmissionSkips
            ? admissionSkips - _lastAdmissionSkips
            : admissionSkips;
        _lastAdmissionSkips = admissionSkips;
        var estimatedFrameBytes = Math.Max(0, sample.EstimatedFrameBytes);
        // With a 30 fps source, starvation needs at least 4 new skips and an encoded rate below
        // max(3, 10.5) = 10.5 fps, plus a known frame size.
        var hasAdmissionStarvation = hasMotionFpsEvidence &&
            admissionSkipDelta >= 4 &&
            sample.EncodedFps < Math.Max(3.0, encoderSourceFps * 0.35) &&
            estimatedFrameBytes > 0;

        // Transport probes are allowed as soon as encoded media has arrived; the source
        // capture FPS may be legitimately lower during a visually static desktop.
        var hasMotionProbeDemand = sample.SentFrames >= 2 ||
            sample.EncodedFps >= 4 ||
            outputBitrateBps >= EncoderBudgetBps * 0.2 ||
            hasMotionFpsEvidence;
        var encoderFps = Math.Max(1, (int)Math.Ceiling(encoderSourceFps > 0 ? encoderSourceFps : maximumFps));
        var rawSceneDemand = SceneBandwidthDemandPolicy.Estimate(
            sample.SentBytes,
            sample.SentFrames,
            Math.Max(0.001, sample.WindowSeconds),
            encoderFps,
            sample.Activity,
            EncoderBudgetBps);
        // Admitted demand is frame size × 8 × frame rate × 1.1. For example, 20,000 bytes at 30
        // fps gives 5.28 Mbps, capped at 12 Mbps.
        var admittedDemandBitrateBps = estimatedFrameBytes > 0 && hasMotionFpsEvidence
            ? (int)Math.Clamp(
                Math.Ceiling(
                    estimatedFrameBytes * 8.0 * encoderFps *
                    1.1),
                0,
                12_000_000)
            : 0;
        // The scene estimate keeps the larger of its own bitrate and the admitted demand. It falls
        // back to the estimated frame size when it measured no frames.
        var motionSceneDemand = rawSceneDemand with
        {
            EstimatedBitrateBps = Math.Max(rawSceneDemand.EstimatedBitrateBps, admittedDemandBitrateBps),
            AverageFrameBytes = rawSceneDemand.AverageFrameBytes > 0
                ? rawSceneDemand.AverageFrameBytes
                : estimatedFrameBytes
        };
        var visualHealthConfirmsInadequateMedia = sample.VisualHealthKnown &&
            !sample.VisualHealthGood;
        // The producer counts as starved when there is media to send and high QP, admission
        // starvation or a failed visual-health check shows the encoder needs more rate.
        var motionProducerStarved = hasMotionProbeDemand &&
            (highEncoderQpPressure || hasAdmissionStarvation || visualHealthConfirmsInadequateMedia);
        var hasMotionStarvationEvidence = motionProducerStarved;

        // A stable receive rate plus a filling window can also mean the media sender is
        // serializing every packet itself. Detect that self-limited state directly and allow
        // TWCC evidence to prove the path.
        var windowFillRejectionBytes = Math.Max(
            96_000L,
            (long)Math.Ceiling(referenceWindowBytes * StarvedMotionMaximumWindowFillRatio));
        var hasPacedSenderLimit = ContinuousMotionTransportPolicy.IsSelfSerializationLimited(
            hasMotionProbeDemand,
            hasRecentEncodedMotion,
            motionProducerStarved,
            hasTrustedQueueEstimate,
            hasIntraRampRttBaseline,
            nadaRttQueueDeltaMs,
            queueDelayMs,
            loss,
            pacerQueueMs,
            pacerQueuedBytes,
            referenceWindowBytes,
            windowFillRatio,
            motionSceneDemand.EstimatedBitrateBps,
            EncoderBudgetBps);

        // When the sender limits itself by serialization, a full window is not taken as path
        // congestion.
        var hasWindowFillLimit = !hasPacedSenderLimit && (
            pacerQueuedBytes >= windowFillRejectionBytes ||
            windowFillRatio >= AggressiveStartupMaximumWindowFillRatio);
        // Queue and pacer delay only feed the NADA pressure and pushback logic when a window limit
        // or at least 1% loss ties them to the path. Otherwise they are treated as zero.
        var hasQueueAttributionEvidence = hasWindowFillLimit || loss >= 0.01;
        var nadaQueueDelayMs = hasQueueAttributionEvidence ? queueDelayMs : 0;
        var nadaPacerQueueMs = hasQueueAttributionEvidence ? pacerQueueMs : 0;

        // The first eight seconds of startup tolerate the lagging CC estimate.
        var isWithinStartupGrace = _state == RealtimeNetworkState.Startup &&
            (nowMs - _stateSinceMs) <= StartupBurstGuardMs;
        var confirmedRatio = confirmedBitrateBps / Math.Max(1.0, _networkBitrateBps);
        var isWithinLongStartupGrace = _state == RealtimeNetworkState.Startup &&
            (nowMs - _stateSinceMs) <= AggressiveStartupRampWindowMs;

        // The aggressive ramp requires motion starvation, trusted TWCC, an RTT baseline with at
        // most 10 ms of rise, 80% confirmed delivery, no measurable loss, and a bounded pacer
        // queue and window fill. The limits are looser when the sender is self-serialized.
        var canAggressivelyIncreaseStartup =
            isWithinLongStartupGrace &&
            hasMotionStarvationEvidence &&
            hasTrustedQueueEstimate &&
            hasIntraRampRttBaseline &&
            nadaRttQueueDeltaMs <= NadaQueueEpsilonMs &&
            confirmedRatio >= AggressiveStartupMinimumConfirmedRatio &&
            loss <= 0.000001 &&
            (pacerQueueMs <= AggressiveStartupMaximumPacerQueueMs || hasPacedSenderLimit) &&
            windowFillRatio <= (hasPacedSenderLimit ? 0.75 : AggressiveStartupMaximumWindowFillRatio);
        // While true, UpdateTransportTargets returns at once, freezing the window, pushback,
        // headroom and published targets during early startup.
        var protectStartupBurst = _state == RealtimeNetworkState.Startup &&
            (isWithinStartupGrace || !hasTrustedQueueEstimate) &&
            loss < 0.02 &&
            !canAggressivelyIncreaseStartup;

        // Loss of 20% or more is severe at any time. Window overfill of 1.8×, or a one-second
        // pacer queue with a 90% full window, counts only after startup grace.
        var hasImmediateSevereEvidence = hasMotionProbeDemand &&
            hasTrustedQueueEstimate &&
            (loss >= 0.2 ||
             (!isWithinStartupGrace &&
              (windowFillRatio >= 1.8 ||
               (pacerQueueMs >= 1000 && hasWindowFillLimit && windowFillRatio >= 0.9))));
        var hasModeratePressureEvidence = hasMotionProbeDemand &&
            hasTrustedQueueEstimate &&
            (loss >= 0.08 ||
             (!isWithinStartupGrace &&
              (windowFillRatio >= 1.25 ||
               (pacerQueueMs >= 350 && hasWindowFillLimit && windowFillRatio >= 0.65))));
        // The moderate counter counts consecutive samples. Three in a row are treated as severe,
        // and one clean sample resets it.
        _severeSamples = hasModeratePressureEvidence
            ? _severeSamples + 1
            : 0;
        var hasSevereInFlightOrQueueEvidence = hasImmediateSevereEvidence ||
            _severeSamples >= SeverePressureSamplesRequired;

        var hasStarvedUnderDeliveryPressure = motionProducerStarved &&
            hasTrustedQueueEstimate &&
            confirmedBitrateBps < EncoderBudgetBps * 0.6 &&
            (windowFillRatio >= 0.75 ||
             (pacerQueueMs >= NadaFilterDelayBoundMs && hasWindowFillLimit));
        // Inside startup grace only 2% loss raises this signal. Afterwards, window fill, filtered
        // queue delay, pacer delay or starved under-delivery can raise it too.
        var hasTransportPressureSignal = hasMotionProbeDemand &&
            hasTrustedQueueEstimate &&
            (loss >= 0.02 ||
             windowFillRatio >= 0.9 ||
             (nadaQueueDelayMs >= NadaSelfQueueBoundMs && hasWindowFillLimit) ||
             (pacerQueueMs >= NadaFilterDelayBoundMs && hasWindowFillLimit) ||
             hasStarvedUnderDeliveryPressure) &&
            (!isWithinStartupGrace || loss >= 0.02);
        var hasStarvedMotionTransportProof = loss <= StarvedMotionMaximumLoss &&
            pacerQueueMs <= AggressiveStartupMaximumPacerQueueMs &&
            windowFillRatio <= 0.3;
        var hasUtilizationNotLimitedByBitrate = !motionProducerStarved ||
            hasStarvedMotionTransportProof ||
            confirmedBitrateBps >= Math.Max(1_500_000.0, EncoderBudgetBps * StarvedMotionConfirmedRatio);
        // Proven headroom needs trusted feedback, delivery that is not bitrate-limited, low
        // attributed queues, window fill at most 55% and loss at most 0.5%. Consecutive samples of
        // it drive increases and recovery.
        var hasProvenTransportHeadroom = hasTrustedFeedback &&
            hasUtilizationNotLimitedByBitrate &&
            nadaQueueDelayMs <= 30 &&
            nadaPacerQueueMs <= 45 &&
            windowFillRatio <= AggressiveStartupMaximumWindowFillRatio &&
            loss <= StarvedMotionMaximumLoss;
        // These drain-clearing thresholds are slightly looser than proven headroom and do not
        // require delivery to be unconstrained.
        var isRecoveryFeedbackClean = hasTrustedFeedback &&
            nadaQueueDelayMs <= 35 &&
            nadaPacerQueueMs <= 60 &&
            windowFillRatio <= 0.45 &&
            loss <= 0.008;
        // A completely silent static source with too few QP samples is treated like low-QP
        // evidence, so an idle session can still be downshifted.
        var isIdleWithoutQpEvidence = !hasEnoughQpSamples &&
            sample.Activity == ContentActivity.Static &&
            sample.SentFrames == 0 &&
            sample.SentBytes == 0 &&
            sample.EncodedFps <= 0 &&
            sample.SourceChangeFps <= 0;
        var hasLowQpEvidence = (hasEnoughQpSamples && lowEncoderQpPressure) || isIdleWithoutQpEvidence;
        var isApplicationLimitedLowQpDownshift = _state == RealtimeNetworkState.Steady &&
            isApplicationLimited &&
            hasLowQpEvidence &&
            !hasAdmissionStarvation &&
            !visualHealthConfirmsInadequateMedia &&
            !hasTransportPressureSignal &&
            !hasSevereInFlightOrQueueEvidence &&
            (!hasMotionProbeDemand || hasProvenTransportHeadroom);
        // The starved probe also requires scene demand above 1.2× the current estimate, so it only
        // raises the rate toward measured demand.
        var canProbeStarvedMotion = hasAdmissionStarvation &&
            hasTrustedQueueEstimate &&
            hasIntraRampRttBaseline &&
            confirmedRatio >= StarvedMotionConfirmedRatio &&
            loss <= StarvedMotionMaximumLoss &&
            windowFillRatio <= StarvedMotionMaximumWindowFillRatio &&
            !hasWindowFillLimit &&
            motionSceneDemand.EstimatedBitrateBps > _networkBitrateBps * 1.2;
        var blindPathLooksClean = BlindFeedbackRampPolicy.PathLooksClean(loss, pacerQueueMs, pacerQueuedBytes, windowFillRatio) ||
            (!hasTrustedFeedback &&
             BlindFeedbackRampPolicy.PathLooksCleanWithRenderedAck(sample.RenderedAckFresh, loss, pacerQueueMs, pacerQueuedBytes));
        var canBlindProbe = motionProducerStarved &&
            BlindFeedbackRampPolicy.ShouldProbe(
                hasTrustedQueueEstimate,
                nowMs - _stateSinceMs,
                hasRecentEncodedMotion,
                blindPathLooksClean,
                _networkBitrateBps);
        // A trusted floor probe needs an RTT within 100 ms with the estimate still at the 2 Mbps
        // floor. A blind probe grant is enough otherwise.
        var isFloorProbeReady = motionProducerStarved &&
            hasRecentEncodedMotion &&
            loss <= StarvedMotionMaximumLoss &&
            (pacerQueueMs <= AggressiveStartupMaximumPacerQueueMs || hasPacedSenderLimit) &&
            windowFillRatio <= (hasPacedSenderLimit ? 0.75 : 0.35) &&
            ((hasTrustedQueueEstimate &&
              rawRttMs <= NadaTargetFeedbackIntervalMs &&
              _networkBitrateBps <= MinimumNetworkBitrateBps) ||
             canBlindProbe);
        // The counter saturates at two and loses one per non-ready sample. Two ready samples are
        // needed, and an isolated miss costs only one step.
        if (isFloorProbeReady)
        {
            _floorProbeSamples = Math.Min(FloorProbeSamplesRequired, _floorProbeSamples + 1);
        }
        else if (_floorProbeSamples > 0)
        {
            _floorProbeSamples--;
        }

        // These snapshots let the decision report whether any target changed during this call.
        var previousNetworkBitrateBps = _networkBitrateBps;
        var previousPacerBitrateBps = _pacerBitrateBps;
        var previousEncoderBudgetBps = _encoderBudgetBps;
        var previousTargetFps = _targetFps;
        var reason = "stable";

        _pressureSamples = hasTransportPressureSignal ? _pressureSamples + 1 : 0;
        _cleanSamples = hasProvenTransportHeadroom
            ? _cleanSamples + 1
            : 0;
        // A reduction normally waits six seconds after the last backoff. After 1.5 s, 8% loss or
        // four moderate samples at 125% window fill allow an earlier cut.
        var sinceReductionMs = Math.Max(0, nowMs - _lastBackoffMs);
        var hasNadaCoupledCooldown = sinceReductionMs >= ReductionCooldownMs;
        var hasEmergencyWindowOrLossEvidence = sinceReductionMs >= EmergencyReductionIntervalMs &&
            (loss >= 0.08 ||
             (_severeSamples >= 4 && windowFillRatio >= 1.25));
        var canChangeTargetForPressure = hasNadaCoupledCooldown || hasEmergencyWindowOrLossEvidence;

        switch (_state)
        {
            case RealtimeNetworkState.Startup:
                // Severe evidence, or pressure on two consecutive samples, reduces the estimate
                // and enters Recovery when the cooldown allows.
                if ((hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2) && canChangeTargetForPressure)
                {
                    EnterDrain(nowMs, confirmedBitrateBps, hasSevereInFlightOrQueueEvidence, hasTransportPressureSignal, ref reason);
                }
                else
                {
                    if (hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2)
                    {
                        reason = "startup-backoff-cooldown";
                    }
                    else if (!hasMotionProbeDemand)
                    {
                        reason = "startup-idle";
                    }
                    else if (!hasTrustedFeedback)
                    {
                        // Before trusted TWCC arrives, the only way up is a blind pacer probe. It
                        // steps by the startup increment because no confirmed rate is passed.
                        if (canBlindProbe && nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                        {
                            IncreaseTarget(nowMs, 0, true, false);
                            _cleanSamples = 0;
                            reason = "startup-blind-pacer-probe";
                        }
                        else
                        {
                            reason = "startup-awaiting-twcc";
                        }
                    }
                    else if (canProbeStarvedMotion &&
                             nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        ProbeStarvedMotion(nowMs, confirmedBitrateBps, motionSceneDemand.EstimatedBitrateBps);
                        _cleanSamples = 0;
                        reason = "startup-admission-starvation-probe";
                    }
                    else if (canAggressivelyIncreaseStartup &&
                             nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        // The aggressive ramp uses the raw confirmed rate from the sample, not the
                        // smoothed value.
                        IncreaseTarget(nowMs, Math.Max(0.0, sample.ConfirmedBitrateBps), true, true);
                        _cleanSamples = 0;
                        reason = hasPacedSenderLimit ? "startup-self-serialization-ramp" : "startup-aggressive-zero-loss-ramp";
                    }
                    else if (hasProvenTransportHeadroom &&
                             motionProducerStarved &&
                             _cleanSamples >= 2 &&
                             nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        IncreaseTarget(nowMs, confirmedBitrateBps, true, false);
                        _cleanSamples = 0;
                        reason = "startup-confirmed-probe";
                    }
                    else
                    {
                        reason = hasProvenTransportHeadroom ? "startup-confirmed" : "startup-observing";
                    }
                }

                // This runs after the branch above, so a sample that just moved to Recovery is not
                // switched to Steady.
                if (_state == RealtimeNetworkState.Startup && nowMs - _stateSinceMs >= StartupMaximumMs)
                {
                    ChangeState(RealtimeNetworkState.Steady, nowMs);
                    reason = "startup-complete";
                }
                break;

            case RealtimeNetworkState.Steady:
                if ((hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2) && canChangeTargetForPressure)
                {
                    EnterDrain(nowMs, confirmedBitrateBps, hasSevereInFlightOrQueueEvidence, hasTransportPressureSignal, ref reason);
                }
                else
                {
                    if (hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2)
                    {
                        if (!canChangeTargetForPressure)
                        {
                            reason = "steady-backoff-cooldown";
                            // This break leaves the switch, skipping the remaining steady
                            // branches. UpdateTransportTargets still runs below.
                            break;
                        }
                    }
                    if (isApplicationLimitedLowQpDownshift &&
                        nowMs - _lastAdjustmentMs >= SteadyIncreaseIntervalMs)
                    {
                        DownshiftApplicationLimited(nowMs, outputBitrateBps);
                        _cleanSamples = 0;
                        reason = "steady-alr-low-qp-downshift";
                    }
                    else if (!hasMotionProbeDemand)
                    {
                        _cleanSamples = 0;
                        reason = "steady-idle";
                    }
                    else if (canProbeStarvedMotion &&
                             nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                    {
                        ProbeStarvedMotion(nowMs, confirmedBitrateBps, motionSceneDemand.EstimatedBitrateBps);
                        _cleanSamples = 0;
                        reason = "steady-admission-starvation-probe";
                    }
                    else if (canBlindProbe &&
                             motionProducerStarved &&
                             nowMs - _lastAdjustmentMs >= (sample.RenderedAckFresh ? 2000 : SteadyIncreaseIntervalMs))
                    {
                        IncreaseTarget(nowMs, 0, false, false);
                        _cleanSamples = 0;
                        reason = "steady-blind-pacer-probe";
                    }
                    else if (hasProvenTransportHeadroom &&
                             motionProducerStarved &&
                             _cleanSamples >= 8 &&
                             nowMs - _lastAdjustmentMs >= SteadyIncreaseIntervalMs)
                    {
                        IncreaseTarget(nowMs, confirmedBitrateBps, false, false);
                        _cleanSamples = 0;
                        reason = "steady-confirmed-increase";
                    }
                    else
                    {
                        reason = hasProvenTransportHeadroom ? "steady-clean" : "steady-observing";
                    }
                }
                break;

            case RealtimeNetworkState.Drain:
                // A ready floor probe takes priority over draining. It lifts the estimate and
                // moves to Recovery.
                if (!hasSevereInFlightOrQueueEvidence && _floorProbeSamples >= FloorProbeSamplesRequired &&
                    nowMs - _lastAdjustmentMs >= FloorProbeIntervalMs)
                {
                    ProbeFromFloor(nowMs, rawRttMs);
                    ChangeState(RealtimeNetworkState.Recovery, nowMs);
                    reason = hasPacedSenderLimit
                        ? "floor-self-serialization-probe"
                        : "floor-confirmed-probe";
                }
                else if (hasSevereInFlightOrQueueEvidence && canChangeTargetForPressure)
                {
                    ReduceTarget(nowMs, confirmedBitrateBps, true);
                    reason = "drain-severe-repeat";
                }
                else if (hasSevereInFlightOrQueueEvidence)
                {
                    reason = "drain-backoff-cooldown";
                }
                else if (isRecoveryFeedbackClean)
                {
                    _recoverySamples++;
                    reason = "drain-clearing";
                    // Three consecutive clean samples finish draining, and any unclean sample
                    // restarts the count.
                    if (_recoverySamples >= 3)
                    {
                        ChangeState(RealtimeNetworkState.Recovery, nowMs);
                        _recoverySamples = 0;
                        reason = "drain-complete";
                    }
                }
                else
                {
                    _recoverySamples = 0;
                    reason = "draining";
                }
                break;

            case RealtimeNetworkState.Recovery:
                // A starved-motion probe is tried first, then a floor probe, before pressure
                // handling.
                if (canProbeStarvedMotion &&
                    !hasSevereInFlightOrQueueEvidence &&
                    nowMs - _lastAdjustmentMs >= MinimumAdjustmentIntervalMs)
                {
                    ProbeStarvedMotion(nowMs, confirmedBitrateBps, motionSceneDemand.EstimatedBitrateBps);
                    reason = "recovery-admission-starvation-probe";
                }
                else if (!hasSevereInFlightOrQueueEvidence &&
                         _floorProbeSamples >= FloorProbeSamplesRequired &&
                         nowMs - _lastAdjustmentMs >= FloorProbeIntervalMs)
                {
                    ProbeFromFloor(nowMs, rawRttMs);
                    reason = hasPacedSenderLimit
                        ? "floor-self-serialization-probe"
                        : "floor-confirmed-probe";
                }
                else if ((hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2) && canChangeTargetForPressure)
                {
                    EnterDrain(nowMs, confirmedBitrateBps, hasSevereInFlightOrQueueEvidence, hasTransportPressureSignal, ref reason);
                }
                else if (hasSevereInFlightOrQueueEvidence || _pressureSamples >= 2)
                {
                    reason = "recovery-backoff-cooldown";
                }
                else if (hasProvenTransportHeadroom)
                {
                    _recoverySamples++;
                    reason = "recovery-clean";
                    // Recovery completes only after ten consecutive clean samples and six seconds
                    // in the state, whichever is reached later.
                    if (_recoverySamples >= 10 && nowMs - _stateSinceMs >= RecoveryMinimumMs)
                    {
                        ChangeState(RealtimeNetworkState.Steady, nowMs);
                        _recoverySamples = 0;
                        reason = "recovery-complete";
                    }
                }
                else
                {
                    _recoverySamples = 0;
                    reason = "recovery-hold";
                }
                break;
        }

        // The estimate-changed flag lets UpdateTransportTargets publish a decrease or increase
        // immediately instead of waiting on its cadence.
        UpdateTransportTargets(
            nowMs,
            networkEstimateChanged: _networkBitrateBps != previousNetworkBitrateBps,
            rawRttMs,
            nadaQueueDelayMs,
            nadaPacerQueueMs,
            loss,
            totalWindowFillBytes,
            hasProvenTransportHeadroom,
            hasTransportPressureSignal,
            hasSevereInFlightOrQueueEvidence,
            protectStartupBurst: protectStartupBurst,
            twccTrusted: hasTrustedQueueEstimate);

        // The target frame rate always follows the normalized maximum. Worker capacity only
        // appears in the decision as a supported frame rate.
        _targetFps = maximumFps;
        _lastReason = reason;

        // Recompute dynamic window with new state
        referenceWindowBytes = Math.Max(4800L, _congestionWindowBytes);
        inFlightRatio = (double)bytesInFlight / Math.Max(1L, referenceWindowBytes);
        windowFillRatio = (double)totalWindowFillBytes / Math.Max(1L, referenceWindowBytes);

        // Pacer and encoder changes count too, so a decision can report a change even when the
        // network estimate did not move.
        var bitrateChanged = _networkBitrateBps != previousNetworkBitrateBps ||
            _pacerBitrateBps != previousPacerBitrateBps ||
            _encoderBudgetBps != previousEncoderBudgetBps;
        var fpsChanged = _targetFps != previousTargetFps;
        return BuildDecision(
            bitrateChanged,
            fpsChanged,
            reason,
            utilization,
            queueDelayMs,
            outputBitrateBps,
            WorkerSupportedFps(maximumFps),
            hasMotionProbeDemand,
            hasTransportPressureSignal && !hasSevereInFlightOrQueueEvidence,
            hasSevereInFlightOrQueueEvidence,
            loss,
            confirmedBitrateBps,
            bytesInFlight,
            referenceWindowBytes,
            inFlightRatio,
            totalWindowFillBytes,
            windowFillRatio);
    }

    /// <summary>
    /// Reduces the estimate and moves straight to Recovery. It clears all pressure counters, and
    /// the reason string names the kind of evidence.
    /// </summary>
    private void EnterDrain(
        long nowMs,
        double confirmedBps,
        bool severe,
        bool pressure,
        ref string reason)
    {
        ReduceTarget(nowMs, confirmedBps, severe);
        ChangeState(RealtimeNetworkState.Recovery, nowMs);
        // Setting this explicitly restarts the recovery timer even when already in Recovery, where
        // ChangeState would do nothing.
        _stateSinceMs = nowMs;
        _recoverySamples = 0;
        _pressureSamples = 0;
        _severeSamples = 0;
        reason = severe
            ? "p2p-recovery-severe"
            : pressure ? "p2p-recovery-pressure" : "p2p-recovery";
    }

    /// <summary>
    /// Takes the larger of a geometric cut and a confirmed-rate target, and never exceeds the
    /// current estimate. At 8 Mbps, a severe cut with 5 Mbps confirmed gives max(6, 5) = 6 Mbps. A
    /// non-severe cut with 7.5 Mbps confirmed gives 8 Mbps, so nothing changes.
    /// </summary>
    private void ReduceTarget(long nowMs, double confirmedBps, bool severe)
    {
        var geometricBasis = severe ? 0.75 : 0.85;
        var geometricFloor = (int)Math.Round(_networkBitrateBps * geometricBasis);
        const double headroom = 0.9;
        var confirmedFloor = geometricFloor;
        if (confirmedBps > 0)
        {
            var outputDerivedTarget = (int)Math.Round(confirmedBps / headroom * (severe ? 0.9 : 0.96));
            confirmedFloor = outputDerivedTarget;
        }

        var reducedTarget = Math.Min(_networkBitrateBps, Math.Max(geometricFloor, confirmedFloor));
        _networkBitrateBps = ClampNetwork(reducedTarget);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
        // Recording the backoff time restarts the six-second reduction cooldown.
        _lastBackoffMs = nowMs;
        _cleanSamples = 0;
    }

    /// <summary>
    /// The aggressive path closes the gap toward confirmed delivery by gamma, capped at (1+gamma)
    /// times the estimate. At 80 ms gamma ≈ 0.167, so 4 Mbps with 3.6 Mbps confirmed rises to 4.2
    /// Mbps.
    /// </summary>
    private void IncreaseTarget(long nowMs, double confirmedBps, bool startup, bool aggressiveStartup)
    {
        int target;
        int ceiling;
        if (startup && aggressiveStartup)
        {
            // NADA uses gamma to close the gap between measured delivery and the advertised
            // rate; gamma shrinks as RTT rises.
            var nadaRttMs = _smoothedRttMs > 0 ? _smoothedRttMs : Math.Max(1.0, _baselineRttMs);
            _lastRampGamma = CalculateNadaRampGamma(nadaRttMs);

            var confirmedBase = Math.Min(Math.Max(0.0, confirmedBps), _networkBitrateBps);
            target = Math.Max(_networkBitrateBps, (int)Math.Round((1.0 + _lastRampGamma) * confirmedBase));
            ceiling = (int)Math.Round(_networkBitrateBps * (1.0 + _lastRampGamma));
        }
        else
        {
            _lastRampGamma = 0;
            // Without a confirmed rate, startup at 4 Mbps steps to 4.32 Mbps. Steady with 3.6 Mbps
            // confirmed targets 4.32 Mbps but is capped at 4.28 Mbps (×1.07).
            var increaseBps = startup
                ? Math.Max(180_000, (int)Math.Round(_networkBitrateBps * 0.08))
                : Math.Max(PacerTargetDeadbandBps, (int)Math.Round(_networkBitrateBps * 0.04));
            target = _networkBitrateBps + increaseBps;
            ceiling = (int)Math.Round(_networkBitrateBps * ((startup ? 1.15 : 1.07)));
            if (confirmedBps > 0)
            {
                const double headroom = 0.9;
                var confirmedCeiling = (int)Math.Round(confirmedBps / headroom * (startup ? 1.14 : 1.08));
                target = Math.Max(target, confirmedCeiling);
            }
        }

        _networkBitrateBps = ClampNetwork(Math.Min(target, ceiling));
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
    }

    /// <summary>
    /// ALR does not prove adaptive overuse. Only explicit low-QP application limitation
    /// creates downshift evidence here.
    /// </summary>
    private void DownshiftApplicationLimited(long nowMs, double outputBps)
    {
        var applicationBasis = outputBps > 0
            ? (int)Math.Ceiling(outputBps / 0.65)
            : MinimumNetworkBitrateBps;
        var geometricBasis = (int)Math.Round(_networkBitrateBps * 0.85);
        var target = Math.Max(
            MinimumNetworkBitrateBps,
            Math.Max(applicationBasis, geometricBasis));
        target = Math.Min(target, _networkBitrateBps);
        if (target >= _networkBitrateBps)
        {
            return;
        }

        _networkBitrateBps = ClampNetwork(target);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _lastAdjustmentMs = nowMs;
    }

    private void ProbeStarvedMotion(long nowMs, double confirmedBps, int sceneDemandBps)
    {
        // At 2 Mbps the step is max(750k, 700k) = 750 kbps. With 1.8 Mbps confirmed the target is
        // max(2.75, 2.34) = 2.75 Mbps, and 2.2 Mbps of scene demand caps it at 2.2/0.9 ≈ 2.445
        // Mbps.
        var probeStepBps = Math.Max(
            StarvedMotionMinimumStepBps,
            (int)Math.Ceiling(_networkBitrateBps * StarvedMotionStepFraction));
        var outputFloorBps = confirmedBps > 0
            ? (int)Math.Ceiling(confirmedBps * 1.3)
            : _networkBitrateBps + probeStepBps;
        var probeTargetBps = Math.Max(_networkBitrateBps + probeStepBps, outputFloorBps);
        if (sceneDemandBps > 0)
        {
            const double sceneHeadroom = 0.9;
            var sceneCeilingBps = (int)Math.Ceiling(sceneDemandBps / Math.Max(0.5, sceneHeadroom));
            probeTargetBps = Math.Min(probeTargetBps, Math.Max(_networkBitrateBps, sceneCeilingBps));
        }

        _networkBitrateBps = ClampNetwork(probeTargetBps);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        // Raising pushback and headroom, and zeroing the publish time, lets the higher estimate
        // reach the pacer and encoder on this same sample.
        _pushbackFactor = Math.Max(_pushbackFactor, 0.9);
        _encoderHeadroom = Math.Max(_encoderHeadroom, 0.82);
        _lastAdjustmentMs = nowMs;
        _lastMediaTargetApplyMs = 0;
        _cleanSamples = 0;
        _pressureSamples = 0;
    }

    private void ProbeFromFloor(long nowMs, double rttMs)
    {
        // Doubles the estimate, stepping at least 2 Mbps. For example, 2 goes to 4 Mbps, 5 to 10
        // Mbps, and 8 to 12 Mbps after clamping.
        var probeStepBps = Math.Max(2_000_000, _networkBitrateBps);
        _networkBitrateBps = ClampNetwork(_networkBitrateBps + probeStepBps);
        _alrDetector.SetEstimatedBitrate(_networkBitrateBps);
        _pushbackFactor = Math.Max(_pushbackFactor, 0.85);
        _encoderHeadroom = Math.Max(_encoderHeadroom, 0.76);
        // The window grows to the bandwidth-delay size for the new rate so the larger burst fits.
        _congestionWindowBytes = Math.Max(_congestionWindowBytes, CalculateReferenceWindowBytes(_networkBitrateBps, rttMs));
        _lastAdjustmentMs = nowMs;
        _lastMediaTargetApplyMs = 0;
        _floorProbeSamples = 0;
        _cleanSamples = 0;
        _pressureSamples = 0;
    }

    private void UpdateRttBaseline(double measuredRttMs)
    {
        if (!double.IsFinite(measuredRttMs) || measuredRttMs <= 0)
        {
            return;
        }

        // Reject nonsensical sample values before storing them.
        var bounded = Math.Clamp(measuredRttMs, 1.0, 2000.0);
        _recentRttSamples[_recentRttSampleIndex] = bounded;
        // The slot index wraps modulo 16. The count saturates at 16, so slots 0 to count−1 always
        // hold valid samples.
        _recentRttSampleIndex = (_recentRttSampleIndex + 1) % RttBaselineWindowSize;
        _recentRttSampleCount = Math.Min(RttBaselineWindowSize, _recentRttSampleCount + 1);

        // NADA's base-delay estimate intentionally discards queueing delay. Interference/capture
        // delay can only add RTT, so the low order population is the cleanest causal baseline.
        Span<double> sorted = stackalloc double[RttBaselineWindowSize];
        for (var i = 0; i < _recentRttSampleCount; i++)
        {
            sorted[i] = _recentRttSamples[i];
        }
        sorted[.._recentRttSampleCount].Sort();

        // Once five samples exist, use the 20th percentile; before that use the minimum.
        var percentileIndex = _recentRttSampleCount >= 5
            ? Math.Max(1, (int)Math.Floor((_recentRttSampleCount - 1) * 0.20))
            : 0;
        _baselineRttMs = sorted[Math.Min(percentileIndex, _recentRttSampleCount - 1)];
        // The smoothed RTT is an exponential average that gives 20% weight to each new sample. The
        // first sample seeds it directly.
        _smoothedRttMs = _smoothedRttMs <= 0
            ? bounded
            : _smoothedRttMs * 0.8 + bounded * 0.2;
    }

    /// <summary>
    /// NADA paper: r_ref^n = r_ref^(n-1) + gamma(r_rec^n - r_ref^(n-1)).
    /// gamma follows the paper's own feedback-interval/RTT shape:
    /// gamma=min(gamma_max,q_max/(RTT+delta_FB+delta))</summary>
    public static double CalculateNadaRampGamma(double rttMs)
    {
        // Non-finite or non-positive RTT counts as 1 ms. For example, 80 ms gives 50/(80+100+120)
        // ≈ 0.167.
        var rtt = Math.Clamp(double.IsFinite(rttMs) && rttMs > 0 ? rttMs : 1.0, 1.0, 2000.0);
        var denominator = rtt + NadaTargetFeedbackIntervalMs + NadaFilterDelayBoundMs;
        return Math.Min(NadaMaximumRampGamma, NadaSelfQueueBoundMs / denominator);
    }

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

        // React quickly to dropping output, but do not let one fast feedback interval erase
        // the recent receive-proven capacity.
        var alpha = confirmedBitrateBps < _smoothedConfirmedBitrateBps ? 0.35 : 0.15;
        _smoothedConfirmedBitrateBps = (1 - alpha) * _smoothedConfirmedBitrateBps + alpha * confirmedBitrateBps;
    }

    private void UpdateWorkerCapacity(double measured, int maximumFps)
    {
        if (!double.IsFinite(measured) || measured <= 0)
        {
            return;
        }

        // Capacity is clamped to [1, max(60, twice the maximum frame rate)] and then averaged with
        // 22% weight per new sample.
        var clamped = Math.Clamp(measured, 1.0, Math.Max(60, maximumFps * 2.0));
        _smoothedWorkerCapacityFps = _smoothedWorkerCapacityFps <= 0
            ? clamped
            : _smoothedWorkerCapacityFps * 0.78 + clamped * 0.22;
    }

    private int WorkerSupportedFps(int maximumFps)
    {
        // At 50 fps smoothed capacity and a 60 fps maximum, 98% gives 49 fps. With no capacity
        // measured, the maximum is used, and the result is at least 1.
        var headroomCapacity = _smoothedWorkerCapacityFps > 0
            ? _smoothedWorkerCapacityFps * 0.98
            : maximumFps;
        return Math.Max(1, (int)Math.Floor(Math.Min(headroomCapacity, maximumFps)));
    }

    private void ChangeState(RealtimeNetworkState state, long nowMs)
    {
        // Re-entering the current state keeps its timer and counters.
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
    /// Project the confirmed network target into the pacer and encoder paths.
    /// The pacer follows the network estimate scaled by the pushback factor; the encoder
    /// budget additionally applies the adaptive encoder headroom. Increases are applied
    /// at a slower cadence than decreases.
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
            return;
        }

        // Update the inflight-byte window BEFORE computing the shared pushback.
        var adaptiveWindowBytes = CalculateAdaptiveWindowBytes(_networkBitrateBps, rttMs, queueDelayMs, false);
        if (_congestionWindowBytes <= 0)
        {
            _congestionWindowBytes = adaptiveWindowBytes;
        }
        else if (adaptiveWindowBytes < _congestionWindowBytes)
        {
            _congestionWindowBytes = adaptiveWindowBytes;
        }
        else if (clean && !pressure &&
                 _congestionWindowBytes - totalWindowFillBytes >= MediaMssBytes * 3L)
        {
            // While congestion is clean and window headroom remains, grow the window by a
            // small MSS-aligned step toward the adaptive target.
            var increaseStep = Math.Max(MediaMssBytes * 2L, _congestionWindowBytes / 20);
            var maxIncrease = Math.Min(adaptiveWindowBytes - _congestionWindowBytes, increaseStep);
            maxIncrease = (maxIncrease / MediaMssBytes) * MediaMssBytes;
            if (maxIncrease >= MediaMssBytes)
            {
                _congestionWindowBytes += maxIncrease;
            }
        }

        _congestionWindowBytes = Math.Clamp(
            _congestionWindowBytes,
            14_400L,
            2_000_000L);
        var fillRatio = (double)totalWindowFillBytes / Math.Max(1L, _congestionWindowBytes);
        // The strictest of the window, queue and loss factors wins. For example, a fill ratio of
        // 0.85 alone gives 1 − 0.15/0.3·0.28 = 0.86.
        var targetPushback = Math.Min(
            WindowPushbackFactor(fillRatio),
            Math.Min(QueuePushbackFactor(queueDelayMs, pacerQueueMs), LossPushbackFactor(loss)));
        targetPushback = Math.Clamp(targetPushback, MinimumPushbackFactor, 1.0);
        if (targetPushback < _pushbackFactor)
        {
            // Pushback falls by a fraction of the gap (75% severe, 58% pressure, 45% otherwise).
            // It rises at 6% of the gap, or 3% in Drain or Recovery, and by no more than 0.02 per
            // sample.
            var backoffRate = severe ? 0.75 : pressure ? 0.58 : 0.45;
            _pushbackFactor += (targetPushback - _pushbackFactor) * backoffRate;
        }
        else
        {
            var recoveryRate = _state == RealtimeNetworkState.Drain || _state == RealtimeNetworkState.Recovery
                ? 0.03
                : 0.06;
            var recoveryTarget = _pushbackFactor + (targetPushback - _pushbackFactor) * recoveryRate;
            _pushbackFactor = Math.Min(recoveryTarget, _pushbackFactor + 0.02);
        }
        _pushbackFactor = Math.Clamp(_pushbackFactor, MinimumPushbackFactor, 1.0);

        var targetHeadroom = CalculateAdaptiveEncoderHeadroom(
            false,
            queueDelayMs,
            fillRatio,
            loss);
        if (targetHeadroom < _encoderHeadroom)
        {
            // Headroom drops by 65% of the gap and recovers by 5%, or 2% in Drain or Recovery. It
            // stays within [0.62, 0.9].
            _encoderHeadroom += (targetHeadroom - _encoderHeadroom) * 0.65;
        }
        else
        {
            var recoveryRate = _state == RealtimeNetworkState.Drain || _state == RealtimeNetworkState.Recovery
                ? 0.02
                : 0.05;
            _encoderHeadroom += (targetHeadroom - _encoderHeadroom) * recoveryRate;
        }
        _encoderHeadroom = Math.Clamp(_encoderHeadroom, MinimumAdaptiveEncoderHeadroom, DefaultEncoderHeadroom(false));

        const int profilePacerFloor = 2_000_000;
        const int profileEncoderFloor = 2_000_000;
        const int profilePacerCeiling = MaximumLanNetworkBitrateBps;
        const int profileEncoderCeiling = MaximumLanNetworkBitrateBps;

        // At 6 Mbps and 0.9 pushback the pacer gets 5.4 Mbps. Trusted with 0.85 headroom, the
        // encoder gets min(5.1, 5.076) = 5.076 Mbps. Untrusted, it gets min(5.88, 5.292) = 5.292
        // Mbps.
        var pacerTarget = (int)Math.Round(_networkBitrateBps * _pushbackFactor);
        pacerTarget = Math.Clamp(pacerTarget, profilePacerFloor, profilePacerCeiling);
        // Encoder headroom adapts separately from pacer headroom; pressure cuts the encoder
        // budget, not only pacing.
        var encoderHeadroomForTarget = twccTrusted ? _encoderHeadroom : 0.98;
        var encoderNetworkTarget = (int)Math.Round(_networkBitrateBps * encoderHeadroomForTarget);
        var encoderPushbackTarget = (int)Math.Round(pacerTarget * (twccTrusted ? 0.94 : 0.98));
        var encoderBudgetTarget = Math.Clamp(
            Math.Min(encoderNetworkTarget, encoderPushbackTarget),
            profileEncoderFloor,
            profileEncoderCeiling);

        // In clean Recovery the pacer may only rise to max(pacer + 250 kbps, pacer × 1.25), so 2
        // Mbps can reach 2.5 Mbps. The encoder stays at 94% of that.
        var shouldLetPacerFollowConfirmedOut = _state == RealtimeNetworkState.Recovery &&
            twccTrusted &&
            clean &&
            !pressure &&
            !severe &&
            loss <= StarvedMotionMaximumLoss &&
            pacerQueueMs <= AggressiveStartupMaximumPacerQueueMs &&
            totalWindowFillBytes <= _congestionWindowBytes * 0.30 &&
            _smoothedConfirmedBitrateBps >= _pacerBitrateBps * AggressiveStartupMinimumConfirmedRatio;
        if (shouldLetPacerFollowConfirmedOut &&
            pacerTarget > _pacerBitrateBps)
        {
            var confirmedCeiling = Math.Max(
                _pacerBitrateBps + 250_000,
                (int)Math.Ceiling(_pacerBitrateBps * 1.25));
            pacerTarget = Math.Min(pacerTarget, confirmedCeiling);
            encoderBudgetTarget = Math.Min(
                encoderBudgetTarget,
                Math.Max(profileEncoderFloor, (int)Math.Round(pacerTarget * 0.94)));
        }

        // A move counts only when the pacer or the encoder target passes its deadband. The
        // decrease and increase checks are made separately.
        var shouldDecreasePacer = pacerTarget <= _pacerBitrateBps - PacerTargetDeadbandBps ||
            encoderBudgetTarget <= _encoderBudgetBps - EncoderTargetDeadbandBps;
        var shouldIncreasePacer = pacerTarget >= _pacerBitrateBps + PacerTargetDeadbandBps ||
            encoderBudgetTarget >= _encoderBudgetBps + EncoderTargetDeadbandBps;
        var windowFillPressure = totalWindowFillBytes >= Math.Max(1L, _congestionWindowBytes) * 5 / 4;
        var mediaTargetAge = Math.Max(0, nowMs - _lastMediaTargetApplyMs);
        // Decreases publish immediately on an estimate change, severe evidence or 125% window
        // fill, or after 1.5 s under pressure. Increases otherwise wait at least four seconds.
        var shouldApplyDecrease = shouldDecreasePacer && (
            networkEstimateChanged ||
            severe ||
            windowFillPressure ||
            (pressure && mediaTargetAge >= 1500));
        var shouldApplyIncrease = shouldIncreasePacer && (
            networkEstimateChanged ||
            (mediaTargetAge >= 4000 &&
             (!twccTrusted ||
              (_state == RealtimeNetworkState.Steady && clean) ||
              shouldLetPacerFollowConfirmedOut)));
        var shouldApplyMediaTargets = shouldApplyDecrease ||
            shouldApplyIncrease;
        if (shouldApplyMediaTargets)
        {
            // Pacer and encoder targets are always published together, so they come from the same
            // estimate.
            _pacerBitrateBps = pacerTarget;
            _encoderBudgetBps = encoderBudgetTarget;
            _lastMediaTargetApplyMs = nowMs;
        }
    }

    /// <summary>
    /// Pushback is 1.0 up to 70% fill, falls to 0.72 at full, and reaches 0.42 at 1.5×. Beyond that
    /// it is the 0.35 minimum.
    /// </summary>
    private static double WindowPushbackFactor(double fillRatio)
    {
        if (fillRatio <= 0.7)
        {
            return 1.0;
        }

        if (fillRatio <= 1.0)
        {
            return 1.0 - ((fillRatio - 0.7) / 0.3 * 0.28);
        }

        if (fillRatio <= 1.5)
        {
            return 0.72 - ((fillRatio - 1.0) / 0.5 * 0.3);
        }

        return MinimumPushbackFactor;
    }

    private static double QueuePushbackFactor(double queueDelayMs, double pacerQueueMs)
    {
        // The pacer queue counts at 75%, so an 80 ms pacer queue acts as 60 ms and gives 0.82.
        var effectiveDelay = Math.Max(Math.Max(0.0, queueDelayMs), Math.Max(0.0, pacerQueueMs) * 0.75);
        if (effectiveDelay <= 18)
        {
            return 1.0;
        }

        // Match NADA's 120 ms filtered queue-delay bound, then ramp further down until 200 ms.
        if (effectiveDelay <= 60)
        {
            return 1.0 - ((effectiveDelay - 18) / 42.0 * 0.18);
        }

        if (effectiveDelay <= NadaFilterDelayBoundMs)
        {
            return 0.82 - ((effectiveDelay - 60) / 60.0 * 0.27);
        }

        if (effectiveDelay < 200)
        {
            return 0.55 - ((effectiveDelay - NadaFilterDelayBoundMs) / 80.0 * 0.15);
        }

        return 0.4;
    }

    /// <summary>
    /// Pushback is 1.0 up to 0.5% loss and 0.95 up to 2%. It then falls linearly from 0.9 to 0.55
    /// at 10%, and is 0.4 beyond. For example, 6% loss gives 0.725.
    /// </summary>
    private static double LossPushbackFactor(double loss)
    {
        loss = Math.Clamp(loss, 0.0, 1.0);
        if (loss <= 0.005)
        {
            return 1.0;
        }

        if (loss <= 0.02)
        {
            return 0.95;
        }

        if (loss <= 0.1)
        {
            return 0.9 - ((loss - 0.02) / 0.08 * 0.35);
        }

        return 0.4;
    }

    private static double CalculateAdaptiveEncoderHeadroom(
        bool isLan,
        double queueDelayMs,
        double fillRatio,
        double loss)
    {
        // The strictest factor scales the 0.9 baseline. A 69 ms queue gives 1 − 51/102·0.25 =
        // 0.875, so headroom is about 0.79, never below 0.62.
        var baseline = DefaultEncoderHeadroom(isLan);
        var queueFactor = queueDelayMs <= 18 ? 1.0 : queueDelayMs >= 120 ? 0.75 : 1.0 - ((queueDelayMs - 18) / 102.0 * 0.25);
        var fillFactor = fillRatio <= 0.75 ? 1.0 : fillRatio >= 1.4 ? 0.78 : 1.0 - ((fillRatio - 0.75) / 0.65 * 0.22);
        var lossFactor = loss <= 0.01 ? 1.0 : loss >= 0.1 ? 0.82 : 0.92;
        return Math.Clamp(baseline * Math.Min(queueFactor, Math.Min(fillFactor, lossFactor)), MinimumAdaptiveEncoderHeadroom, baseline);
    }

    private static double DefaultEncoderHeadroom(bool isLan)
    {
        // Returns 0.9 for both values of isLan, so every mode shares one ceiling.
        return 0.9;
    }


    /// <summary>
    /// The network rate, encoder budget, frame rate, state and smoothed values are read when the
    /// record is built. The remaining recovery time is max(0, 6000 − time in state).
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
        double confirmedBitrateBps = 0,
        long bytesInFlight = 0,
        long referenceWindowBytes = 0,
        double inFlightRatio = 0,
        long totalWindowFillBytes = 0,
        double windowFillRatio = 0)
        => new(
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

    /// <summary>
    /// For example, 10 Mbps gives 9 Mbps, and 15 Mbps clamps to 12 before giving 10.8. At 2 Mbps,
    /// 90% is 1.8 Mbps, so the 2 Mbps budget floor applies.
    /// </summary>
    public static int CalculateEncoderBudget(int networkBitrateBps, bool isLan)
        => Math.Clamp(
            (int)Math.Round(Math.Clamp(networkBitrateBps, MinimumNetworkBitrateBps, MaximumNetworkBitrateBps) * 0.9),
            MinimumEncoderBudgetBps,
            MaximumNetworkBitrateBps);

    public static long CalculateReferenceWindowBytes(int targetBitrateBps, double rttMs)
    {
        // RTT is clamped to [20, 600] ms, with 80 ms when unknown, plus 25 ms. For example, 6 Mbps
        // at 40 ms gives 6e6·65·1.15/8000 ≈ 56,062 bytes.
        var rtt = Math.Clamp(rttMs > 0 ? rttMs : 80.0, 20.0, 600.0) + 25.0;
        var bdp = targetBitrateBps * rtt * 1.15 / 8000.0;
        return Math.Clamp((long)Math.Round(bdp), 16_000L, 2_000_000L);
    }

    public static long CalculateAdaptiveWindowBytes(
        int targetBitrateBps,
        double rttMs,
        double oneWayQueueDelayMs,
        bool isLan)
    {
        var reference = CalculateReferenceWindowBytes(targetBitrateBps, rttMs);
        var queue = Math.Max(0.0, oneWayQueueDelayMs);
        // Queue delay scales the window from 1.0 at 18 ms to 0.85 at 60 ms and 0.65 at 120 ms,
        // then 0.55.
        double factor;
        if (queue <= 18)
        {
            factor = 1.0;
        }
        else if (queue <= 60)
        {
            factor = 1.0 - ((queue - 18) / Math.Max(1.0, 42.0) * 0.15);
        }
        else if (queue <= 120)
        {
            factor = 0.85 - ((queue - 60) / 60.0 * 0.20);
        }
        else
        {
            factor = 0.55;
        }

        // For example, 12 Mbps at 300 ms RTT with no queue gives 560,625 bytes, rounded down to
        // 560,400. Smaller results are raised to the 240,000 floor.
        var adjusted = (long)Math.Round(reference * factor);
        adjusted = Math.Max(MediaMssBytes, (adjusted / MediaMssBytes) * MediaMssBytes);
        return Math.Clamp(adjusted, MinimumP2pCongestionWindowBytes, 2_000_000L);
    }

    private static int ClampNetwork(int bitrateBps)
        => Math.Clamp(
            bitrateBps,
            MinimumNetworkBitrateBps,
            MaximumNetworkBitrateBps);

    /// <summary>
    /// Returns the normalized maximum frame rate unchanged.
    /// </summary>
    private static int InitialTargetFps(bool isLan, int maximumFps)
    {
        return NormalizeMaximumFps(maximumFps);
    }

    /// <summary>
    /// A zero or negative frame rate is treated as 60.
    /// </summary>
    private static int NormalizeMaximumFps(int fps)
        => fps <= 0 ? 60 : fps;
}
