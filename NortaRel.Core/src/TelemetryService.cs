namespace NortaRel.Core;

/// <summary>
/// Hands the queued diagnostic evidence on at once when a session is about to be torn down.
/// </summary>
internal static class TelemetryService
{
    private static int _urgentPending;

    /// <summary>
    /// Called just before a stall reconnect or after a peer disconnect: writes the log lines queued
    /// so far (the session-quality and anomaly evidence of the teardown) to disk off the caller's
    /// thread, so they are not left in memory when the session goes. A request made while one
    /// runs joins it.
    /// </summary>
    public static void RequestUrgentUpload()
    {
        if (Interlocked.Exchange(ref _urgentPending, 1) != 0)
            return;
        _ = Task.Run(() =>
        {
            try { LogHelper.Flush(); }
            finally { Volatile.Write(ref _urgentPending, 0); }
        });
    }
}
