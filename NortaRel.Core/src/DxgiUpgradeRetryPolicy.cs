namespace NortaRel.Core;

/// <summary>
/// Delay before the host's next DXGI reinitialisation while it streams without DXGI (or has sent
/// no frame yet): 5 s, doubling per attempt up to 30 s. The stream loop's synchronous startup and
/// stall paths push the delay out by the same rule (max(5000, delay * 2), at most 30000).
/// </summary>
public static class DxgiUpgradeRetryPolicy
{
    public const int InitialDelayMs = 5_000;
    public const int MaximumDelayMs = 30_000;

    /// <summary>
    /// Attempts made so far → delay: 0 → 5000, 1 → 10000, 2 → 20000, 3 and later → 30000. A
    /// negative count is taken as 0.
    /// </summary>
    public static int DelayMs(int attempts)
    {
        int doublings = Math.Clamp(attempts, 0, 3);
        return Math.Min(MaximumDelayMs, InitialDelayMs << doublings);
    }
}
