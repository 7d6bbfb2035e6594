/*
 * Decides when a period of intense activity (scroll or full motion) should end with a forced
 * keyframe, and when an existing or scheduled keyframe already covers that period. Observe is
 * called for each activity sample with the current time. On entry into intense activity it opens
 * an episode, and marks the episode satisfied if a recent large transition or a pending encoder
 * keyframe is present. On leaving intense activity it arms a refresh, which fires only after 300
 * ms of stability and once the cooldown is ready. NotifyVisualRefreshScheduled lets other refresh
 * sources satisfy the open episode, and it records the large-transition time that Observe checks.
 */
namespace NortaRel.Core;

public readonly record struct QualityRefreshDecision(
    bool ForceKeyframe,
    bool EpisodeSatisfied,
    string Reason);

public sealed class QualityRefreshPolicy
{
    public const long StabilizationDelayMs = 300;
    public const long AutomaticKeyframeCooldownMs = 8000;
    public const long RecentLargeTransitionAssociationMs = 3000;

    private bool _episodeOpen;
    private bool _episodeSatisfied;
    private bool _refreshPending;
    /// <summary>
    /// -1 means no stabilization timer is running; it is set to the exit time when a refresh is
    /// armed.
    /// </summary>
    private long _stableSinceMs = -1;
    /// <summary>
    /// long.MinValue marks that no large transition has been seen; IsRecentLargeTransition checks
    /// for it before subtracting, so nowMs minus the sentinel never overflows.
    /// </summary>
    private long _lastLargeTransitionMs = long.MinValue;
    private long _episodeSatisfactionUntilMs = long.MinValue;

    public QualityRefreshDecision Observe(
        ContentActivity previousActivity,
        ContentActivityDecision activityDecision,
        bool largeTransitionKeyframeScheduled,
        bool encoderHasPendingKeyframe,
        bool automaticKeyframeCooldownReady,
        long nowMs)
    {
        // This runs before the entry check so that a large transition scheduled in this same call
        // already counts as recent for a newly opened episode.
        if (largeTransitionKeyframeScheduled)
            NotifyVisualRefreshScheduled(nowMs, associateWithFutureEpisode: true);

        bool intensePrevious = IsIntenseActivity(previousActivity);
        bool intenseNext = IsIntenseActivity(activityDecision.Activity);

        if (!intensePrevious && intenseNext)
        {
            if (!_episodeOpen || _episodeSatisfied)
            {
                _episodeOpen = true;
                _episodeSatisfied = IsRecentLargeTransition(nowMs) || encoderHasPendingKeyframe;
                _episodeSatisfactionUntilMs = _episodeSatisfied
                    ? nowMs + RecentLargeTransitionAssociationMs
                    : long.MinValue;
            }
            _refreshPending = false;
            _stableSinceMs = -1;
            return new(false, _episodeSatisfied, _episodeSatisfied
                ? "recent-visual-anchor"
                : "intense-activity-enter");
        }

        if (intenseNext)
        {
            // Satisfaction lasts only for the association window: an episode satisfied at 1000 ms
            // stays satisfied until 4000 ms, so still being intense at 4500 ms clears it and the
            // later exit will arm a refresh.
            if (_episodeSatisfied && nowMs > _episodeSatisfactionUntilMs)
                _episodeSatisfied = false;
            _refreshPending = false;
            _stableSinceMs = -1;
            return new(false, _episodeSatisfied, "intense-activity-active");
        }

        if (intensePrevious && activityDecision.StateChanged && !intenseNext)
        {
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
            return new(false, true, "large-transition-satisfied");
        if (encoderHasPendingKeyframe && _episodeOpen)
        {
            _episodeSatisfied = true;
            _refreshPending = false;
            _stableSinceMs = -1;
            return new(false, true, "existing-keyframe-satisfied");
        }
        if (!_episodeOpen || _episodeSatisfied || !_refreshPending)
            return new(false, _episodeSatisfied, "no-refresh-pending");
        // With the exit at 1000 ms, calls at 1200 ms return stabilizing, and the call at 1300 ms
        // passes on to the cooldown check.
        if (nowMs - _stableSinceMs < StabilizationDelayMs)
            return new(false, false, "stabilizing");
        if (!automaticKeyframeCooldownReady)
            return new(false, false, "automatic-keyframe-cooldown");

        return new(true, false, "stable-after-intense-activity");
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

    private static bool IsIntenseActivity(ContentActivity activity)
        => activity is ContentActivity.Scroll or ContentActivity.FullMotion;

    private bool IsRecentLargeTransition(long nowMs)
        => _lastLargeTransitionMs != long.MinValue
            && nowMs - _lastLargeTransitionMs <= RecentLargeTransitionAssociationMs;
}
