using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Runs cleanup steps so that one failing step is logged and never skips the ones after it.
/// </summary>
internal static class SafeRun
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    public static void Safe(Action action)
    {
        try { action(); }
        catch (Exception ex) { LogHelper.Write(_logFile, $"SafeRun: {ex.GetType().Name}: {ex.Message}"); }
    }

    public static async Task SafeAsync(Func<Task> action)
    {
        try { await action().ConfigureAwait(false); }
        catch (Exception ex) { LogHelper.Write(_logFile, $"SafeRun: {ex.GetType().Name}: {ex.Message}"); }
    }
}
