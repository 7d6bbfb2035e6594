/*
 * Keeps the system and display awake for as long as a scope lives, using the Win32
 * SetThreadExecutionState call. Enter always returns a scope, even when the call fails or cannot
 * be loaded. Only a scope whose request succeeded clears the state, on its first Dispose.
 */
using System.Runtime.InteropServices;

namespace NortaRel.Media.Video;

public sealed class DisplayAwakeScope : IDisposable
{
    private readonly Action<string>? _log;
    private bool _acquired;
    private bool _disposed;

    private DisplayAwakeScope(Action<string>? log)
    {
        _log = log;
    }

    public static DisplayAwakeScope Enter(Action<string>? log = null)
    {
        var scope = new DisplayAwakeScope(log);
        try
        {
            var state = SetThreadExecutionState(
                ExecutionState.Continuous |
                ExecutionState.SystemRequired |
                ExecutionState.DisplayRequired);
            // The call returns the previous state, or zero on failure.
            scope._acquired = state != 0;
            if (!scope._acquired)
                log?.Invoke($"DisplayAwakeScope: SetThreadExecutionState falhou (LastError={Marshal.GetLastWin32Error()})");
        }
        catch (DllNotFoundException exception)
        {
            // The scope stays unacquired here, so its Dispose only marks it disposed.
            log?.Invoke($"DisplayAwakeScope indisponivel: {exception.Message}");
        }
        catch (EntryPointNotFoundException exception)
        {
            log?.Invoke($"DisplayAwakeScope indisponivel: {exception.Message}");
        }
        return scope;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (!_acquired)
            return;
        try
        {
            // Continuous alone clears the system and display requirements. The state is per
            // thread, so this affects the thread that calls Dispose.
            SetThreadExecutionState(ExecutionState.Continuous);
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }
        _log?.Invoke("DisplayAwakeScope: requisito de energia liberado");
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState flags);

    [Flags]
    private enum ExecutionState : uint
    {
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
        Continuous = 0x80000000,
    }
}
