using System;
using System.Threading;
using System.Windows.Threading;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Lets another process (a second launch of the program, the helper) bring the running main window
/// up: it sets the named event "NortaRel_ShowWindow", and the callback given to Start runs on the
/// UI thread.
/// </summary>
internal static class ShowWindowTriggerService
{
    internal const string EventName = "NortaRel_ShowWindow";
    private static EventWaitHandle? _event;

    /// <summary>Call once, on the UI thread; a second call is ignored.</summary>
    public static void Start(Action showWindow)
    {
        if (_event != null) return;
        var dispatcher = Dispatcher.CurrentDispatcher;
        try
        {
            _event = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or WaitHandleCannotBeOpenedException or System.IO.IOException)
        {
            LogHelper.Write(LogHelper.GetPath("nortarel-p2p.log"), "Show-window trigger unavailable: " + ex.Message);
            return;
        }

        var handle = _event;
        var thread = new Thread(() =>
        {
            while (handle.WaitOne())
            {
                try { dispatcher.BeginInvoke(() => SafeRun.Safe(showWindow)); }
                catch (InvalidOperationException) { return; }
            }
        })
        {
            IsBackground = true,
            Name = "ShowWindowTrigger",
        };
        thread.Start();
    }
}
