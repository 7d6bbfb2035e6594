namespace NortaRel.Core;

/// <summary>
/// Tells a JPEG host to apply a final whole-screen refinement after fast-start transition tiles.
/// Keep observing dense small tiles until the visual activity appears settled.
/// </summary>
public sealed class PostTransitionRefinementPolicy
{
    // A change no larger than this leaves most of the screen already matching the previous
    // keyframe.  Treat this as visually light even if many tiles are included by the grid.
    public const double SmallChangeMaximumFraction = 0.20;

    // A programmatic one-tile move, such as a clock digit changing, must not trigger an endless
    // whole-screen refresh.  Genuine large updates are handled by ROI/keyframe paths.
    public const long MinimumFinalRefreshDelayMs = 260;
    /// <summary>
    /// A poll with no change must follow the last change by at least this long before the final
    /// refresh fires.
    /// </summary>
    public const long QuietDelayMs = 120;
    /// <summary>
    /// Hard cap measured from Start; once reached, the window closes on the next observation
    /// whether or not activity settled.
    /// </summary>
    public const long MaximumWindowMs = 1800;

    private bool _active;
    private bool _smallChangesSeen;
    private long _startedMs;
    private long _lastChangeMs;

    public bool Active => _active;

    public void Start(long nowMs)
    {
        _active = true;
        _smallChangesSeen = false;
        _startedMs = nowMs;
        _lastChangeMs = nowMs;
    }

    /// <summary>
    /// Records one update and returns what the host should do next. A fraction outside 0..1 is
    /// clamped, and zero counts as no activity.
    /// </summary>
    public PostTransitionRefinementDecision ObserveChange(
        double changedFraction,
        bool keyframePending,
        long nowMs)
    {
        if (!_active)
        {
            return Idle();
        }

        // The deadline check runs before the change is recorded, so an update arriving at or past
        // the cap never extends the window.
        if (Math.Max(0, nowMs - _startedMs) >= MaximumWindowMs)
        {
            return Finish(keyframePending, nowMs, "deadline");
        }

        // Only changes of 20% or less arm the final refresh; larger ones still reset the quiet
        // timer.
        changedFraction = Math.Clamp(changedFraction, 0.0, 1.0);
        if (changedFraction > 0.0)
        {
            _lastChangeMs = nowMs;
            if (changedFraction <= SmallChangeMaximumFraction)
            {
                _smallChangesSeen = true;
            }
        }

        return Evaluate(keyframePending, nowMs, "activity");
    }

    /// <summary>Called on low-rate polls that completed without already producing an update.</summary>
    public PostTransitionRefinementDecision ObserveNoChange(bool keyframePending, long nowMs)
    {
        if (!_active)
        {
            return Idle();
        }

        if (nowMs - _startedMs >= MaximumWindowMs)
        {
            return Finish(keyframePending, nowMs, "deadline");
        }

        return Evaluate(keyframePending, nowMs, "quiet");
    }

    public void Reset()
    {
        _active = false;
        _smallChangesSeen = false;
        _startedMs = 0;
        _lastChangeMs = 0;
    }

    private PostTransitionRefinementDecision Evaluate(
        bool keyframePending,
        long nowMs,
        string reason)
    {
        // Both spans are floored at zero, so a clock that steps backwards reads as "just started"
        // rather than negative.
        var age = Math.Max(0, nowMs - _startedMs);
        var quiet = Math.Max(0, nowMs - _lastChangeMs);

        // ROI stays disabled while waiting, so dense small tiles keep flowing and can be observed.
        if (!_smallChangesSeen)
        {
            return new PostTransitionRefinementDecision(
                Active: true,
                DisableRoi: true,
                ForceFinalRefresh: false,
                Reason: "waiting-small-updates",
                AgeMs: age,
                QuietMs: quiet);
        }

        // A pending keyframe preempts the refinement; do not spend an extra whole-screen pass first.
        if (keyframePending)
        {
            return new PostTransitionRefinementDecision(
                Active: true,
                DisableRoi: true,
                ForceFinalRefresh: false,
                Reason: "keyframe-pending",
                AgeMs: age,
                QuietMs: quiet);
        }

        // Both gates must pass. Started at 0 with the last change at 200, a poll at 300 has age
        // 300 but quiet 100, so it keeps waiting until 320.
        if (age < MinimumFinalRefreshDelayMs || quiet < QuietDelayMs)
        {
            return new PostTransitionRefinementDecision(
                Active: true,
                DisableRoi: true,
                ForceFinalRefresh: false,
                Reason: reason,
                AgeMs: age,
                QuietMs: quiet);
        }

        // Reset before returning, so the refresh is forced once per Start and later observations
        // return idle.
        Reset();
        return new PostTransitionRefinementDecision(
            Active: false,
            DisableRoi: false,
            ForceFinalRefresh: true,
            Reason: "small-updates-settled",
            AgeMs: age,
            QuietMs: quiet);
    }

    /// <summary>
    /// Closes the window at the deadline. A final refresh is forced only if small changes were seen
    /// and no keyframe is coming to cover the screen.
    /// </summary>
    private PostTransitionRefinementDecision Finish(bool keyframePending, long nowMs, string reason)
    {
        var age = Math.Max(0, nowMs - _startedMs);
        var quiet = Math.Max(0, nowMs - _lastChangeMs);
        // Captured before Reset clears the flag.
        var smallSeen = _smallChangesSeen;
        Reset();
        if (keyframePending || !smallSeen)
        {
            return new PostTransitionRefinementDecision(
                Active: false,
                DisableRoi: false,
                ForceFinalRefresh: false,
                Reason: smallSeen ? reason + "-covered" : "expired-no-small-updates",
                AgeMs: age,
                QuietMs: quiet);
        }

        return new PostTransitionRefinementDecision(
            Active: false,
            DisableRoi: false,
            ForceFinalRefresh: true,
            Reason: reason + "-final",
            AgeMs: age,
            QuietMs: quiet);
    }

    private static PostTransitionRefinementDecision Idle() =>
        new(
            Active: false,
            DisableRoi: false,
            ForceFinalRefresh: false,
            Reason: "idle",
            AgeMs: 0,
            QuietMs: 0);
}

public readonly record struct PostTransitionRefinementDecision(
    bool Active,
    bool DisableRoi,
    bool ForceFinalRefresh,
    string Reason,
    long AgeMs,
    long QuietMs);
