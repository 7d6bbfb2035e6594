/*
 * Keeps one device instance of type T alive through caller-supplied create, prepare, start, health
 * and detach callbacks. Start enables supervision, creates a periodic timer that runs
 * CheckForRecovery, subscribes an optional watcher and makes a first build attempt. Work on the
 * current device runs under one lock, while RequestRecovery only sets a flag and reschedules the
 * timer, so a watcher callback never blocks on that lock. After Dispose, Start throws.
 */
namespace NortaRel.Media.Audio;

/// <summary>
/// The supervisor owns native lifetime and bounded reconstruction. A platform
/// watcher can request recovery immediately, while a retry timer provides the
/// same protection when a device backend omits or delays notifications.
/// </summary>
internal sealed class RecoveringAudioDevice<T> : IDisposable
    where T : class, IDisposable
{
    private readonly Func<T?> _create;
    private readonly Func<T, bool> _start;
    private readonly Func<T, bool> _healthy;
    private readonly Action<T> _prepare;
    private readonly Action<T> _detach;
    private readonly Func<Action, IDisposable?>? _watch;
    private readonly Action<string>? _log;
    private readonly int _retryMs;
    private readonly int _debounceMs;
    private readonly object _gate = new();
    private T? _current;
    private Timer? _timer;
    private IDisposable? _watcher;
    private volatile bool _enabled;
    private bool _disposed;
    /// <summary>
    /// RequestRecovery sets this to 1 and CheckForRecovery swaps it back to 0, so several
    /// notifications before one timer tick collapse into a single forced rebuild.
    /// </summary>
    private int _restartRequested;

    internal RecoveringAudioDevice(
        Func<T?> create, Func<T, bool> start, Func<T, bool> healthy,
        Action<T> prepare, Action<T> detach, Func<Action, IDisposable?>? watch = null,
        Action<string>? log = null, int retryMs = 2000, int debounceMs = 400)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(retryMs);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(debounceMs);
        _create = create;
        _start = start;
        _healthy = healthy;
        _prepare = prepare;
        _detach = detach;
        _watch = watch;
        _log = log;
        _retryMs = retryMs;
        _debounceMs = debounceMs;
    }

    internal T? Current => Volatile.Read(ref _current);

    internal void Start()
    {
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _enabled = true;
            // The ??= keeps repeated Start calls from creating a second timer; its first tick
            // comes one retry interval later.
            _timer ??= new Timer(_ => CheckForRecovery(), null, _retryMs, _retryMs);
            EnsureWatcherLocked();
            RecoverLocked(force: false);
        }
    }

    internal void Update(Action<T> update)
    {
        lock (_gate)
            if (_enabled && !_disposed && _current is { } device)
                update(device);
    }

    internal void RequestRecovery()
    {
        if (!_enabled) return;
        Interlocked.Exchange(ref _restartRequested, 1);
        // Pulling the next tick forward to debounceMs debounces bursts, because each request
        // resets the delay. With the defaults, the rebuild runs about 400 ms after the last
        // request and then every 2000 ms. A concurrent Dispose may already have disposed the
        // timer, hence the catch.
        try { Volatile.Read(ref _timer)?.Change(_debounceMs, _retryMs); }
        catch (ObjectDisposedException) { }
    }

    internal void CheckForRecovery()
    {
        lock (_gate)
        {
            if (!_enabled || _disposed) return;
            EnsureWatcherLocked();
            RecoverLocked(Interlocked.Exchange(ref _restartRequested, 0) != 0);
        }
    }

    private void EnsureWatcherLocked()
    {
        if (_watcher is not null || _watch is null) return;
        try { _watcher = _watch(RequestRecovery); }
        catch (Exception ex) { _log?.Invoke($"Audio device watcher unavailable: {ex.Message}"); }
    }

    private void RecoverLocked(bool force)
    {
        try
        {
            // A healthy device is kept unless the rebuild is forced; a missing device, an
            // unhealthy one or a forced request leads to teardown and rebuild.
            if (!force && _current is not null && _healthy(_current)) return;
            DropCurrentLocked();
            var replacement = _create();
            Volatile.Write(ref _current, replacement);
            _prepare(replacement!);
            if (_start(replacement!)) return;
            _log?.Invoke("Audio device start failed; waiting for device recovery.");
        }
        catch (Exception ex) { _log?.Invoke($"Audio device recovery failed: {ex.Message}"); }
        // Reached only when start returned false or a step threw. The half-built device is
        // detached and disposed, and the next timer tick tries again.
        DropCurrentLocked();
    }

    private void DropCurrentLocked()
    {
        var device = Interlocked.Exchange(ref _current, null);
        if (device is null) return;
        try { _detach(device); }
        catch (Exception ex) { _log?.Invoke($"Audio device detach failed: {ex.Message}"); }
        try { device.Dispose(); }
        catch (Exception ex) { _log?.Invoke($"Audio device cleanup failed: {ex.Message}"); }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _enabled = false;
            Interlocked.Exchange(ref _restartRequested, 0);
            // Swapping the timer to null first makes a concurrent RequestRecovery read null and
            // skip rescheduling.
            Interlocked.Exchange(ref _timer, null)?.Dispose();
            try { _watcher?.Dispose(); }
            catch (Exception ex) { _log?.Invoke($"Audio watcher cleanup failed: {ex.Message}"); }
            _watcher = null;
            DropCurrentLocked();
        }
    }
}
