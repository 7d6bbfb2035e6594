/*
 * Tracks episodes of intense content activity and decides when to ask for a quality refresh
 * keyframe after one ends. Observe is called on each update with the current time. It opens an
 * episode when activity turns intense, and counts a recent large-transition keyframe or a pending
 * encoder keyframe as already satisfying it. Once activity settles, it waits out a stabilization
 * delay and the keyframe cooldown before asking for a refresh. NotifyVisualRefreshScheduled lets
 * callers report any scheduled refresh so the open episode stops asking.
 */
namespace NortaRel.Core;

public sealed class QualityRefreshPolicy
{
    public const long StabilizationDelayMs = 300;
    public const long AutomaticKeyframeCooldownMs = 8000;
    public const long RecentLargeTransitionAssociationMs = 3000;
    /// <summary>
    /// -1 means no stabilization timer is running; otherwise this is the time activity left the
    /// intense state.
    /// </summary>
    private long _stableSinceMs = -1;
    /// <summary>
    /// IsRecentLargeTransition checks for this sentinel first, so the subtraction never runs on
    /// long.MinValue.
    /// </summary>
    private long _lastLargeTransitionMs = long.MinValue;
    private long _episodeSatisfactionUntilMs = long.MinValue;
    private bool _episodeOpen;
    private bool _episodeSatisfied;
    private bool _refreshPending;

    public QualityRefreshDecision Observe(
        ContentActivity previousActivity,
        ContentActivityDecision activityDecision,
        bool largeTransitionKeyframeScheduled,
        bool encoderHasPendingKeyframe,
        bool automaticKeyframeCooldownReady,
        long nowMs)
    {
        if (largeTransitionKeyframeScheduled)
        {
            NotifyVisualRefreshScheduled(nowMs, associateWithFutureEpisode: true);
        }

        if (!IsIntenseActivity(previousActivity) && IsIntenseActivity(activityDecision.Activity))
        {
            // An open but unsatisfied episode carries over into the new intense period, so an
            // unmet refresh is kept; a satisfied one is replaced.
            if (!_episodeOpen || _episodeSatisfied)
            {
                _episodeOpen = true;
                // A recent large transition keyframe still counts when the
                // classifier marks the same update as intense.
                _episodeSatisfied = IsRecentLargeTransition(nowMs) || encoderHasPendingKeyframe;
                _episodeSatisfactionUntilMs = _episodeSatisfied
                    ? nowMs + RecentLargeTransitionAssociationMs
                    : long.MinValue;
            }
            _refreshPending = false;
            _stableSinceMs = -1;
            return new QualityRefreshDecision(
                false,
                _episodeSatisfied,
                _episodeSatisfied ? "recent-visual-anchor" : "intense-activity-enter");
        }

        if (IsIntenseActivity(activityDecision.Activity))
        {
            // During a long intense period an anchor only covers 3000 ms: an anchor at 1000
            // satisfies until 4000, and an update at 4001 clears it.
            if (_episodeSatisfied && nowMs > _episodeSatisfactionUntilMs)
                _episodeSatisfied = false;
            _refreshPending = false;
            _stableSinceMs = -1;
            return new QualityRefreshDecision(false, _episodeSatisfied, "intense-activity-active");
        }

        if (IsIntenseActivity(previousActivity)
            && activityDecision.StateChanged
            && !IsIntenseActivity(activityDecision.Activity))
        {
            // Reached when the switch into intense activity was never observed, so no episode was
            // opened on entry.
            if (!_episodeOpen)
            {
                _episodeOpen = true;
                _episodeSatisfied = IsRecentLargeTransition(nowMs) || encoderHasPendingKeyframe;
            }
            if (!_episodeSatisfied)
            {
                _refreshPending = true;
                _stableSinceMs = nowMs;
            }
        }

        if (largeTransitionKeyframeScheduled)
            return new QualityRefreshDecision(false, true, "large-transition-satisfied");

        if (encoderHasPendingKeyframe && _episodeOpen)
        {
            _episodeSatisfied = true;
            _refreshPending = false;
            _stableSinceMs = -1;
            return new QualityRefreshDecision(false, true, "existing-keyframe-satisfied");
        }

        if (!_episodeOpen || _episodeSatisfied || !_refreshPending)
            return new QualityRefreshDecision(false, _episodeSatisfied, "no-refresh-pending");
        // Example: activity settles at 1000; an update at 1200 reports stabilizing, and one at
        // 1300 moves on to the cooldown check.
        if (nowMs - _stableSinceMs < StabilizationDelayMs)
            return new QualityRefreshDecision(false, false, "stabilizing");
        if (!automaticKeyframeCooldownReady)
            return new QualityRefreshDecision(false, false, "automatic-keyframe-cooldown");
        // Returning a refresh changes no state, so the request repeats on later calls until
        // NotifyVisualRefreshScheduled or a new intense period clears it.
        return new QualityRefreshDecision(true, false, "stable-after-intense-activity");
    }

    public void NotifyVisualRefreshScheduled(
        long nowMs,
        bool associateWithFutureEpisode = false)
    {
        if (associateWithFutureEpisode)
            _lastLargeTransitionMs = nowMs;
        if (!_episodeOpen)
            return;
        _episodeSatisfied = true;
        _episodeSatisfactionUntilMs = nowMs + RecentLargeTransitionAssociationMs;
        _refreshPending = false;
        _stableSinceMs = -1;
    }

    private static bool IsIntenseActivity(ContentActivity activity) =>
        activity is ContentActivity.GeneralInteraction
            or ContentActivity.Locomotion;

    private bool IsRecentLargeTransition(long nowMs) =>
        _lastLargeTransitionMs != long.MinValue
        && nowMs - _lastLargeTransitionMs <= RecentLargeTransitionAssociationMs;
}
