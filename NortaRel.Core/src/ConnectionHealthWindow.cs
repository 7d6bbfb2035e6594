using System.Threading;

namespace NortaRel.Core;

/// <summary>
/// Classifies one stats window worth of connection data for the viewer's
/// passive connection-quality indicator.
///
/// Only a fresh *event* degrades the window (a dead transport, a stale-packet
/// teardown, or a full send queue), not a level, so a past event does not
/// keep coloring later healthy windows.
/// </summary>
public sealed class ConnectionHealthWindow
{
    private long _lastStale;
    private long _lastFull;

    /// <summary>
    /// <paramref name="staleTotal"/> and <paramref name="fullTotal"/> are
    /// cumulative counters; the window compares against the previous reading to
    /// detect a *new* event rather than a historical one. Returns "good",
    /// "warn", or "bad".
    /// </summary>
    public string Observe(
        bool transportBroken,
        double rttMs,
        double pacerMs,
        long staleTotal,
        long fullTotal)
    {
        // Exchange stores the new total and returns the previous one. A counter that goes
        // backwards yields 0, and the first call compares against 0.
        long newStale = Math.Max(
            0,
            staleTotal - Interlocked.Exchange(ref _lastStale, staleTotal));
        long newFull = Math.Max(
            0,
            fullTotal - Interlocked.Exchange(ref _lastFull, fullTotal));

        // A pacer queue of 200 ms or more is bad, 75–199 ms is warn, and RTT only ever warns.
        if (transportBroken || newStale > 0 || newFull > 0 || pacerMs >= 200)
            return "bad";

        if (rttMs >= 150 || pacerMs >= 75)
            return "warn";

        return "good";
    }
}
