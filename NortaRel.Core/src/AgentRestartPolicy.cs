namespace NortaRel.Core;

/// <summary>
/// Pure backoff/stability logic for restarting the SYSTEM-context virtual display
/// agent when it exits unexpectedly. Kept free of Win32/WTS dependencies so the
/// decision (and in particular the run-stability threshold) is unit-testable on
/// any machine.
/// </summary>
public sealed class AgentRestartPolicy
{
    private readonly long _baseBackoffMs;
    private readonly long _maxBackoffMs;
    private readonly long _stableRunMs;

    private long _backoffMs;
    private long _nextAllowedAt;
    private long _lastLaunchAt;
    private bool _launchedOnce;

    /// <param name="stableRunMs">An agent process that survives at least this long is
    /// considered "stable": the backoff resets to zero, so one long-lived run never
    /// bleeds a large (up to <paramref name="maxBackoffMs"/>) backoff into a later,
    /// unrelated crash. Shorter lived exits escalate the backoff instead.</param>
    public AgentRestartPolicy(long baseBackoffMs = 1000, long maxBackoffMs = 30000,
        long stableRunMs = 30000)
    {
        _baseBackoffMs = baseBackoffMs;
        _maxBackoffMs = maxBackoffMs;
        _stableRunMs = stableRunMs;
    }

    public long NextBackoffMs => _backoffMs;

    /// <summary>True when a (re)launch is currently permitted by the backoff timer.</summary>
    public bool CanLaunch(long nowMs) => nowMs >= _nextAllowedAt;

    /// <summary>Records that the agent process was just launched.</summary>
    public void OnLaunched(long nowMs)
    {
        _lastLaunchAt = nowMs;
        _launchedOnce = true;
    }

    /// <summary>Records that the agent process exited unexpectedly while it should have
    /// stayed running. Returns the previous run duration so callers can log it.</summary>
    public long OnExited(long nowMs)
    {
        // Without a recorded launch the run counts as zero, which is never stable while
        // stableRunMs is positive.
        long runMs = _launchedOnce ? nowMs - _lastLaunchAt : 0;
        // A run reaching the threshold exactly counts as stable.
        if (runMs >= _stableRunMs)
        {
            // It was a normal, stable run: clear any backoff so a future crash does not
            // inherit a stale value accumulated from an old event.
            _backoffMs = 0;
            // Stable exit permits relaunch now; backoff restarts from zero, so the next crash
            // again retries immediately.
            _nextAllowedAt = nowMs;
        }
        else
        {
            // Unstable/early crash: back off before the next relaunch attempt.
            ArmBackoff(nowMs);
        }
        return runMs;
    }

    /// <summary>Records that a launch attempt itself failed (e.g. command line could
    /// not be built). Escalates the backoff so a persistently broken agent does not
    /// get hammered every tick.</summary>
    public void OnLaunchFailed(long nowMs) => ArmBackoff(nowMs);

    /// <summary>Clears any pending backoff and allows the next launch immediately.
    /// Used when a deliberate stop/restart is requested.</summary>
    public void Reset(long nowMs)
    {
        // Clearing backoff here means the next failure is treated as the first one.
        _backoffMs = 0;
        _nextAllowedAt = nowMs;
    }

    private void ArmBackoff(long nowMs)
    {
        long previous = _backoffMs;
        // Doubles on each failure up to the cap: with defaults 1000, 2000, 4000, 8000, 16000, then
        // 30000.
        _backoffMs = previous == 0 ? _baseBackoffMs : Math.Min(previous * 2, _maxBackoffMs);
        // The wait uses the previous value, so the first failure relaunches immediately and the
        // second waits 1000 ms.
        _nextAllowedAt = previous == 0 ? nowMs : nowMs + previous;
    }
}
