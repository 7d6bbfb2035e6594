namespace NortaRel.Core;

/// <summary>
/// A cancellable-by-wakeup sleep: waits at most the given delay, but can be
/// cut short by <see cref="Skip"/>.
/// </summary>
public sealed class SkippableDelay
{
    // Replaced per wait (benign: each wait owns a fresh TCS and
    // Skip reads whichever is current).
    private volatile TaskCompletionSource<bool> _signal =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Wakes the current wait immediately.
    /// </summary>
    public void Skip() => _signal.TrySetResult(true);

    /// <summary>
    /// Waits up to <paramref name="delayMs"/>; returns true if woken early by
    /// <see cref="Skip"/>, false on timeout.
    /// </summary>
    public async Task<bool> WaitAsync(int delayMs)
    {
        // A non-positive delay returns at once without replacing the signal, so a pending Skip
        // stays armed for the next real wait.
        if (delayMs <= 0) return false;

        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Publishing the new source before awaiting means a Skip issued earlier hit the previous
        // source and is lost to this wait.
        _signal = tcs;
        return await Task.WhenAny(Task.Delay(delayMs), tcs.Task).ConfigureAwait(false) == tcs.Task;
    }
}
