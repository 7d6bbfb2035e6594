/*
 * Watches a hosted video stream for stalled output. Each Observe call receives a snapshot of
 * session state and frames sent, and it escalates from one recovery-frame request to a disconnect
 * once the frame count stops rising. Observe and StalledForMs share the last-progress time and
 * frame count that Reset writes.
 */
namespace NortaRel.Core;

public readonly record struct HostMediaProgressSample(
    long NowMs,
    long SessionAgeMs,
    bool Established,
    bool VideoPaused,
    bool StreamLoopExited,
    long FramesSent);

public sealed class HostMediaProgressPolicy
{
    public const int StartupGraceMs = 2000;
    public const int RecoveryAfterMs = 6500;
    public const int DisconnectAfterMs = 22000;

    private long _lastProgressMs;
    private long _lastFramesSent = -1;
    private bool _recoveryRequested;

    public HostMediaProgressAction Observe(in HostMediaProgressSample sample)
    {
        if (!sample.Established || sample.VideoPaused)
        {
            Reset(sample.NowMs, sample.FramesSent);
            return HostMediaProgressAction.None;
        }

        // A zero last-progress time means there is no baseline yet, so the first established
        // sample starts the stall clock.
        if (_lastProgressMs <= 0)
            Reset(sample.NowMs, sample.FramesSent);

        if (sample.FramesSent > _lastFramesSent)
        {
            Reset(sample.NowMs, sample.FramesSent);
            return HostMediaProgressAction.None;
        }

        if (sample.StreamLoopExited)
            return HostMediaProgressAction.DisconnectForFreshSession;

        if (sample.SessionAgeMs < StartupGraceMs)
            return HostMediaProgressAction.None;

        // Example: with progress last seen at 1000 and now at 8000, the stall is 7000 ms, which
        // requests one recovery frame. A disconnect follows only from 23000 on.
        var stalledMs = Math.Max(0L, sample.NowMs - _lastProgressMs);
        if (stalledMs >= DisconnectAfterMs)
            return HostMediaProgressAction.DisconnectForFreshSession;

        // The flag allows a single request per stall and is cleared only by Reset.
        if (stalledMs >= RecoveryAfterMs && !_recoveryRequested)
        {
            _recoveryRequested = true;
            return HostMediaProgressAction.RequestRecoveryFrame;
        }

        return HostMediaProgressAction.None;
    }

    public long StalledForMs(long nowMs)
    {
        return _lastProgressMs <= 0 ? 0 : Math.Max(0L, nowMs - _lastProgressMs);
    }

    private void Reset(long nowMs, long framesSent)
    {
        _lastFramesSent = Math.Max(0L, framesSent);
        _lastProgressMs = nowMs;
        _recoveryRequested = false;
    }
}
