using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace NortaRel.Media.Rtp;

/// <summary>
/// Timed wait on the pacer's wake event. On Windows a high-resolution waitable timer bounds the
/// wait, so short drain delays are not rounded up to the 15.6 ms system tick; elsewhere, or when
/// the timer cannot be created, it is a plain timed wait on the event.
/// </summary>
internal sealed class RtpPacerWakeWait : IDisposable
{
    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    private const uint TIMER_ALL_ACCESS = 0x001F0003;

    private readonly AutoResetEvent _wake;
    private readonly TimerWaitHandle? _timer;
    private readonly WaitHandle[]? _handles;

    public RtpPacerWakeWait(AutoResetEvent wake)
    {
        _wake = wake;
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var handle = CreateWaitableTimerExW(IntPtr.Zero, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
            if (handle.IsInvalid)
            {
                handle.Dispose();
                return;
            }
            _timer = new TimerWaitHandle(handle);
            _handles = new WaitHandle[] { _wake, _timer };
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
    }

    public bool HighResolutionAvailable => _timer != null;

    /// <summary>True when the wake event was signalled; false when the timeout ran out.</summary>
    public bool Wait(int timeoutMs)
    {
        if (_timer is null || _handles is null) return _wake.WaitOne(timeoutMs);

        // A negative due time is relative, in 100 ns units. Setting the timer also clears an
        // expiry left over from an earlier wait that the event ended first.
        long dueTime = -(long)timeoutMs * 10_000;
        if (!SetWaitableTimer(_timer.SafeWaitHandle, ref dueTime, 0, IntPtr.Zero, IntPtr.Zero, false))
            return _wake.WaitOne(timeoutMs);
        return WaitHandle.WaitAny(_handles) == 0;
    }

    public void Dispose() => _timer?.Dispose();

    private sealed class TimerWaitHandle : WaitHandle
    {
        public TimerWaitHandle(SafeWaitHandle handle) => SafeWaitHandle = handle;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeWaitHandle CreateWaitableTimerExW(IntPtr attributes, string? name, uint flags, uint desiredAccess);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        IntPtr completionRoutine, IntPtr completionArg, bool resume);
}
