namespace NortaRel.Core;

/// <summary>
/// Delay assíncrono cancelável por sinal. Usado em vez de `Task.Delay` para que
/// um evento novo possa interromper a espera e acelerar o ciclo, sem esperar o
/// delay fixo terminar.
/// </summary>
public sealed class SkippableDelay
{
    /// <summary>
    /// Volatile, so a Skip on another thread sees the latest wait's source. Asynchronous
    /// continuations keep the waiter from running inline inside Skip.
    /// </summary>
    private volatile TaskCompletionSource<bool> _signal
        = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Espera `delayMs` ou retorna antes disso assim que <see cref="Skip"/> for
    /// chamado. Retorna true se foi pulado pelo sinal, false se expirou o prazo.
    /// Se o delay já é zero ou negativo, retorna false na hora.
    /// </summary>
    public async Task<bool> WaitAsync(int delayMs)
    {
        if (delayMs <= 0)
            return false;

        // Each wait gets a fresh source, so a Skip made before this point does not end it. With
        // overlapping waits, Skip only reaches the most recent one.
        var signal = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _signal = signal;

        // After a skip, this timer still runs until delayMs elapses.
        var timeout = Task.Delay(delayMs);
        var completed = await Task.WhenAny(timeout, signal.Task).ConfigureAwait(false);
        return completed == signal.Task;
    }

    /// <summary>Interrompe o WaitAsync atual como se o prazo já tivesse passado.</summary>
    public void Skip() => _signal.TrySetResult(true);
}
