using System.Runtime.InteropServices;

namespace NortaRel.Core;

/// <summary>
/// Registers the calling thread with the Windows multimedia class scheduler (MMCSS) under a
/// <see cref="RealtimeThreadTask"/> name for the scope's lifetime. The priority tokens are the
/// AVRT_PRIORITY values. Elsewhere, or when registration fails, the scope does nothing.
/// </summary>
public sealed class RealtimeThreadScope : IDisposable
{
    private IntPtr _handle;

    private RealtimeThreadScope(IntPtr handle) => _handle = handle;

    public static IDisposable Enter(string task, RealtimeThreadPriority priority, Action<string>? log = null)
    {
        if (!OperatingSystem.IsWindows()) return new RealtimeThreadScope(IntPtr.Zero);
        try
        {
            uint taskIndex = 0;
            var handle = AvSetMmThreadCharacteristics(task, ref taskIndex);
            if (handle == IntPtr.Zero)
            {
                log?.Invoke($"MMCSS {task} register failed err={Marshal.GetLastWin32Error()}");
                return new RealtimeThreadScope(IntPtr.Zero);
            }
            if (!AvSetMmThreadPriority(handle, (int)priority))
                log?.Invoke($"MMCSS {task} priority={priority} failed err={Marshal.GetLastWin32Error()}");
            return new RealtimeThreadScope(handle);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            log?.Invoke($"MMCSS unavailable: {ex.Message}");
            return new RealtimeThreadScope(IntPtr.Zero);
        }
    }

    public void Dispose()
    {
        var handle = _handle;
        _handle = IntPtr.Zero;
        if (handle != IntPtr.Zero) AvRevertMmThreadCharacteristics(handle);
    }

    [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", SetLastError = true)]
    private static extern bool AvSetMmThreadPriority(IntPtr avrtHandle, int priority);

    [DllImport("avrt.dll")]
    private static extern bool AvRevertMmThreadCharacteristics(IntPtr avrtHandle);
}
