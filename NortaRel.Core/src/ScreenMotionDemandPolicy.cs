namespace NortaRel.Core;

/// <summary>
/// One window of sender-side capture counters; non-finite or negative rates are treated as zero by
/// the policy.
/// </summary>
public readonly record struct ScreenMotionDemandSample(
    double SourcePresentationFps,
    double VisualChangeFps,
    double AverageDirtyPercent,
    long VisualChangeFrames,
    long SourcePresentations,
    long PresentationWithoutMetadataFrames,
    long AsyncRawReplacements,
    long FpsGateDrops,
    ContentActivity Activity,
    bool RecentRemoteInput);

public readonly record struct ScreenMotionDemandDecision(
    ScreenMotionDemandLevel Level,
    int LoopDelayMs,
    int AcquireTimeoutMs,
    string Reason,
    bool StateChanged);

/// <summary>
/// Converts the senderside desktop activity signals into one explicit demand level.
/// This does not decide encoder quality; it only prevents an avoidable
/// <c>Idle -> Continuous -> fallback</c> sequence when the desktop is moving.
/// The state is process-local and intentionally small so the DXGI loop can consult it
/// every cycle without allocating or touching the network.
/// </summary>
public sealed class ScreenMotionDemandPolicy
{
    public const int ContinuousHoldMs = 1500;
    public const int InteractiveHoldMs = 800;
    public const int ContinuousLoopDelayMs = 1;
    public const int InteractiveLoopDelayMs = 2;
    public const int IdleLoopDelayMs = 8;
    public const int ContinuousAcquireTimeoutMs = 8;
    public const int InteractiveAcquireTimeoutMs = 12;

    private readonly object _sync = new();
    private long _continuousUntilMs;
    private long _interactiveUntilMs;
    private ScreenMotionDemandLevel _level = ScreenMotionDemandLevel.Idle;

    public ScreenMotionDemandDecision Observe(ScreenMotionDemandSample sample, long nowMs)
    {
        lock (_sync) return ObserveCore(sample, nowMs);
    }

    private ScreenMotionDemandDecision ObserveCore(ScreenMotionDemandSample sample, long nowMs)
    {
        var presentationFps = Safe(sample.SourcePresentationFps);
        var visualFps = Safe(sample.VisualChangeFps);
        var dirty = Math.Clamp(Safe(sample.AverageDirtyPercent), 0, 100);
        // Presentations running ahead of visual changes by two frames or 4 fps mean DXGI is
        // presenting faster than the loop records changes, so the loop should speed up.
        var activePresentations = sample.SourcePresentations >= sample.VisualChangeFrames + 2 ||
                                  presentationFps >= visualFps + 4;
        // Gate drops only count as demand when no raw frame was replaced asynchronously in the
        // same window.
        var pipelineDemand = sample.FpsGateDrops > 0 && sample.AsyncRawReplacements == 0;
        var continuousCapable = sample.Activity is ContentActivity.Scroll or ContentActivity.FullMotion;
        var continuousSignal = continuousCapable || presentationFps >= 32 || sample.PresentationWithoutMetadataFrames > 0 ||
                               activePresentations || pipelineDemand;
        var interactiveSignal = sample.RecentRemoteInput || presentationFps >= 8 ||
                                visualFps >= 8 ||
                                dirty >= 2 ||
                                sample.Activity is ContentActivity.LocalChange;
        string reason;
        if (continuousSignal)
        {
            // Hold deadlines only move forward, so a weaker signal never shortens an active hold;
            // continuous also extends the interactive hold so decay steps down through
            // Interactive.
            _continuousUntilMs = Math.Max(_continuousUntilMs, nowMs + ContinuousHoldMs);
            _interactiveUntilMs = Math.Max(_interactiveUntilMs, nowMs + InteractiveHoldMs);
            // Reason order follows signal priority; presentation debt wins even when the activity
            // is Scroll or FullMotion.
            reason = activePresentations ? "dxgi-presentation-debt" :
                pipelineDemand ? "pipeline-demand" :
                sample.PresentationWithoutMetadataFrames > 0 ? "presentation-without-metadata" :
                sample.Activity is ContentActivity.Scroll ? "scroll" :
                sample.Activity is ContentActivity.FullMotion ? "full-motion" : "high-presentation-rate";
        }
        else if (interactiveSignal)
        {
            _interactiveUntilMs = Math.Max(_interactiveUntilMs, nowMs + InteractiveHoldMs);
            reason = sample.RecentRemoteInput ? "remote-input" :
                sample.Activity is ContentActivity.LocalChange ? "local-change" : "visual-activity";
        }
        else reason = "idle";
        // The level comes from the hold deadlines, not the current signal, so Continuous lasts
        // 1500 ms after the last continuous signal, then Interactive until 800 ms, then Idle.
        var level = nowMs < _continuousUntilMs
            ? ScreenMotionDemandLevel.Continuous
            : nowMs < _interactiveUntilMs ? ScreenMotionDemandLevel.Interactive : ScreenMotionDemandLevel.Idle;
        // StateChanged is true only on the first decision at a new level; callers can use it to
        // log transitions once.
        var changed = level != _level;
        _level = level;
        return level switch
        {
            ScreenMotionDemandLevel.Continuous => new(level, ContinuousLoopDelayMs, ContinuousAcquireTimeoutMs, reason, changed),
            ScreenMotionDemandLevel.Interactive => new(level, InteractiveLoopDelayMs, InteractiveAcquireTimeoutMs, reason, changed),
            _ => new(level, IdleLoopDelayMs, 0, reason, changed),
        };
    }

    /// <summary>
    /// Shortens the next idle cycle when a remote navigation event that has not reached the GPU
    /// is already known. This raises the inner DXGI frame control loop, but does not change
    /// WebRTC, receiver decode, RTO, or the encoder’s steady-state frame limit.
    /// </summary>
    public ScreenMotionDemandDecision NotifyRemoteInput(long nowMs) =>
        Observe(new ScreenMotionDemandSample(0, 0, 0, 0, 0, 0, 0, 0, ContentActivity.Static, true), nowMs);

    /// <summary>
    /// Clears both holds so the next Observe starts from Idle regardless of earlier motion.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            _continuousUntilMs = 0;
            _interactiveUntilMs = 0;
            _level = ScreenMotionDemandLevel.Idle;
        }
    }

    private static double Safe(double value) =>
        double.IsFinite(value) && value > 0 ? value : 0;
}
