/*
 * Classifies each captured frame's change as Static, LocalChange, Scroll or FullMotion, keeping
 * state between calls so brief spikes do not flip the result. Observe takes the changed-area
 * fraction, merged region count and move-rect count, while ObserveNoChange handles frames with no
 * change at all. Entering FullMotion needs consecutive qualifying samples and leaving it needs
 * consecutive exit samples. LocalChange decays to Static only after a run of static samples, and
 * other transitions apply at once.
 */
namespace NortaRel.Core;

public readonly record struct ContentActivityDecision(
    ContentActivity Activity,
    bool StateChanged,
    string Reason);

/// <summary>
/// Hysteretic scene classifier. A tiny hover/caret change is LocalChange, not Static and
/// not Scroll. An isolated error or menu animation must not turn the encoder into
/// continuous fullscreen HFR.
/// </summary>
public sealed class ContentActivityClassifier
{
    /// <summary>
    /// Entry and exit thresholds differ, so a fraction between 0.28 and 0.38 neither enters nor
    /// leaves full motion.
    /// </summary>
    private const double FullMotionEnterFraction = 0.38;
    private const double FullMotionExitFraction = 0.28;
    private const int FullMotionEnterSamples = 3;
    private const int FullMotionExitSamples = 4;
    private const int LocalToStaticSamples = 6;
    private const int MaxContiguousRegions = 6;

    private ContentActivity _activity;
    private int _fullMotionSamples;
    private int _exitFullMotionSamples;
    private int _localToStaticSamples;

    public ContentActivity Activity => _activity;

    public ContentActivityDecision Observe(double changedFraction, int mergedRegionCount, int moveRectCount)
    {
        changedFraction = Math.Clamp(changedFraction, 0, 1);
        mergedRegionCount = Math.Max(0, mergedRegionCount);
        moveRectCount = Math.Max(0, moveRectCount);

        if (_activity == ContentActivity.FullMotion)
        {
            // Counts consecutive samples that have move rects or a changed fraction below the exit
            // threshold. Any other sample resets the count, so it takes 4 in a row to leave.
            var continuingMotion = moveRectCount > 0 || changedFraction < FullMotionExitFraction;
            _exitFullMotionSamples = continuingMotion ? _exitFullMotionSamples + 1 : 0;
            if (_exitFullMotionSamples < FullMotionExitSamples)
                return new ContentActivityDecision(_activity, false, "full-motion-hold");

            _exitFullMotionSamples = 0;
            _fullMotionSamples = 0;
            var next = moveRectCount > 0
                ? ContentActivity.Scroll
                : changedFraction <= 0.002
                    ? ContentActivity.Static
                    : ContentActivity.LocalChange;
            return ChangeTo(next, "full-motion-exit");
        }

        // Full motion needs no move rects, at least 38% changed and between 1 and 6 merged regions
        // for three samples in a row. A sample that fails any of these restarts the count.
        var fullMotionCandidate =
            moveRectCount == 0
            && changedFraction >= FullMotionEnterFraction
            && mergedRegionCount > 0
            && mergedRegionCount <= MaxContiguousRegions;
        _fullMotionSamples = fullMotionCandidate ? _fullMotionSamples + 1 : 0;
        if (_fullMotionSamples >= FullMotionEnterSamples)
        {
            _fullMotionSamples = 0;
            _exitFullMotionSamples = 0;
            return ChangeTo(ContentActivity.FullMotion, "sustained-full-motion");
        }

        // 0.002 is the static cutoff: a fraction of 0.001 counts as Static, while 0.01 counts as
        // LocalChange.
        var immediate =
            moveRectCount > 0
                ? ContentActivity.Scroll
                : changedFraction <= 0.002
                    ? ContentActivity.Static
                    : ContentActivity.LocalChange;
        // Only LocalChange to Static is delayed: six consecutive static samples are needed, and
        // any other sample clears the run.
        if (_activity == ContentActivity.LocalChange && immediate == ContentActivity.Static)
        {
            _localToStaticSamples++;
            if (_localToStaticSamples < LocalToStaticSamples)
                return new ContentActivityDecision(_activity, false, "local-change-hold");
        }
        else
        {
            _localToStaticSamples = 0;
        }

        if (immediate != _activity)
            return ChangeTo(immediate, immediate == ContentActivity.Scroll ? "move-rect" : "activity-change");

        return new ContentActivityDecision(_activity, false, "stable");
    }

    public ContentActivityDecision ObserveNoChange()
    {
        _fullMotionSamples = 0;
        if (_activity == ContentActivity.FullMotion)
        {
            _exitFullMotionSamples++;
            if (_exitFullMotionSamples < FullMotionExitSamples)
                return new ContentActivityDecision(_activity, false, "full-motion-hold");
            // An unchanged frame counts as an exit sample. Once enough accumulate, it goes
            // straight to Static, whereas Observe may choose Scroll or LocalChange.
            return ChangeTo(ContentActivity.Static, "no-change");
        }

        if (_activity == ContentActivity.LocalChange)
        {
            _localToStaticSamples++;
            if (_localToStaticSamples < LocalToStaticSamples)
                return new ContentActivityDecision(_activity, false, "local-change-hold");
        }

        return _activity == ContentActivity.Static
            ? new ContentActivityDecision(_activity, false, "stable")
            : ChangeTo(ContentActivity.Static, "no-change");
    }

    /// <summary>
    /// Every transition clears the LocalChange-to-Static run, and StateChanged is false when the
    /// target equals the current activity.
    /// </summary>
    private ContentActivityDecision ChangeTo(ContentActivity next, string reason)
    {
        var changed = next != _activity;
        _activity = next;
        _localToStaticSamples = 0;
        return new ContentActivityDecision(_activity, changed, reason);
    }
}
