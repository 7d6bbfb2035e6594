namespace NortaRel.Core;

/// <summary>
/// Dispara o callback apenas UMA vez, <paramref name="quietMs"/> após o ÚLTIMO
/// <see cref="Poke"/> — classic debounce. Thread-safe (System.Threading.Timer interno).
/// Algoritmo: <c>poke → timer.Change(quietMs, Infinite)</c>; cada poke cancela o anterior.
/// </summary>
public sealed class Debouncer : IDisposable
{
    private readonly System.Threading.Timer _timer;
    private readonly int _quietMs;
    private int _disposed;

    public Debouncer(int quietMs, Action callback, Action<Exception>? onError = null)
    {
        ArgumentNullException.ThrowIfNull(callback);
        _quietMs = quietMs;
        _timer = new System.Threading.Timer(_ =>
        {
            // Exceptions are routed to onError (or dropped) so a failing callback never escapes
            // onto the timer thread.
            try { callback(); } catch (Exception ex) { onError?.Invoke(ex); }
        }, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
    }

    /// <summary>Sinaliza um novo evento. Cancela qualquer disparo agendado e reconta
    /// o quieto a partir de agora. Thread-safe (encapsulamento de Timer.Change).</summary>
    public void Poke()
    {
        // After Dispose the timer may already be released; this early exit avoids most calls into
        // it, and the catch below covers the remaining race.
        if (Volatile.Read(ref _disposed) != 0) return;
        // Infinite period makes the timer one-shot: each poke pushes the single firing to quietMs
        // from now, so a steady stream of pokes delays the callback indefinitely.
        try { _timer.Change(_quietMs, System.Threading.Timeout.Infinite); }
        catch (ObjectDisposedException) { /* corrida com Dispose — ignorar */ }
    }

    public void Dispose()
    {
        // Exchange makes Dispose idempotent; only the first caller disposes the timer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _timer.Dispose();
    }
}
