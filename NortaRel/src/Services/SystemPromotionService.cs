using System;
using System.Security.Principal;
using System.Windows.Threading;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Moves a program running as the user over to a SYSTEM instance (through the helper agent) while
/// nobody is using it: no session, no connect, main window hidden or minimized. Running as SYSTEM
/// lets the host side keep working on the secure desktop. Once the agent accepted, this instance
/// shuts down, as the remote restart does; while a promotion is pending no connect starts
/// (MainWindow checks <see cref="IsPromotionPending"/>).
/// </summary>
internal static class SystemPromotionService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>After a refused or unanswered promotion the next try waits this long.</summary>
    private static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(10);
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private static DispatcherTimer? _timer;
    private static DateTime _nextAttemptUtc;
    private static volatile bool _pending;

    public static bool IsPromotionPending => _pending;

    /// <summary>Call once, on the UI thread: both callbacks read the window.</summary>
    public static void Start(Func<bool> isIdle, Func<bool> isMinimized)
    {
        if (_timer != null || !OperatingSystem.IsWindows() || IsSystem()) return;
        _timer = new DispatcherTimer { Interval = CheckInterval };
        _timer.Tick += (_, _) => SafeRun.Safe(() => Tick(isIdle, isMinimized));
        _timer.Start();
    }

    private static void Tick(Func<bool> isIdle, Func<bool> isMinimized)
    {
        var now = DateTime.UtcNow;
        if (_pending || now < _nextAttemptUtc || !isIdle() || !isMinimized()) return;

        _pending = true;
        StartupOptions.MarkForNextStart();
        if (Program.RequestRelaunchAsSystem())
        {
            LogHelper.Write(_logFile, "SYSTEM promotion accepted by the helper agent; shutting down this instance");
            _timer?.Stop();
            System.Windows.Application.Current?.Shutdown();
            return;
        }
        _pending = false;
        _nextAttemptUtc = now + RetryAfterFailure;
        // The mark was for the SYSTEM instance; with no relaunch it must not linger.
        StartupOptions.ShouldStartMinimized();
    }

    private static bool IsSystem()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return identity.IsSystem;
    }
}
