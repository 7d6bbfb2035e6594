namespace NortaRel.Core;

/// <summary>
/// The blind-TCP write-side congestion governor.
/// </summary>
// Pure decision state: a congestion gate (local write stall | queue age under
// pressure | drop streak, after the startup window), 0.7 multiplicative cut
// floored at 500 kbps with a 1 s hold between cuts, and additive 150 kbps per
// 3 s clean interval until the contract floor releases the governor. The caller
// reports the evidence it already sampled.
public sealed class TcpBlindBitratePolicy
{
    /// <summary>
    /// Zero means the governor is idle and the controller budget passes through.
    /// </summary>
    public int BudgetBps { get; private set; }
    public bool Active => BudgetBps > 0;

    private long _cleanSinceMs = -1;
    /// <summary>
    /// Half of long.MinValue keeps nowMs minus it from overflowing, so the first cut is never held.
    /// </summary>
    private const long NeverDecreasedMs = long.MinValue / 2;
    private long _lastDecreaseMs = NeverDecreasedMs;

    public const int StartupWindowMs = 10_000;
    public const int FloorBps = 500_000;
    public const int ContractFloorBps = 2_000_000;
    public const double DecreaseFactor = 0.7;
    public const int IncreaseStepBps = 150_000;
    public const int CleanBeforeIncreaseMs = 3_000;

    public const double CongestedQueueMs = 40.0;
    public const int CongestedPDropStreak = 3;
    public const int DecreaseHoldMs = 1_000;

    /// <summary>
    /// The congestion disjunction; the transport gate stays with the caller.
    /// </summary>
    public static bool IsCongested(long newStalls, double tcpQueueAgeMs, int pDropStreak) =>
        newStalls > 0 ||
        tcpQueueAgeMs >= CongestedQueueMs ||
        pDropStreak >= CongestedPDropStreak;

    /// <summary>
    /// One governor step. <paramref name="controllerBudgetBps"/> is the
    /// controller budget the caller owns; the result is the effective send
    /// cap. Deactivation returns the budget unchanged.
    /// </summary>
    public int Observe(
        bool blindTcp,
        int controllerBudgetBps,
        long newStalls,
        double tcpQueueAgeMs,
        int pDropStreak,
        long sessionAgeMs,
        long nowMs)
    {
        // Leaving blind TCP clears all state so a later return starts fresh.
        if (!blindTcp)
        {
            Reset();
            return controllerBudgetBps;
        }

        // Congestion inside the first 10 s is ignored and counts as a clean interval.
        if (sessionAgeMs >= StartupWindowMs
            && IsCongested(newStalls, tcpQueueAgeMs, pDropStreak))
        {
            _cleanSinceMs = -1;
            // Within 1 s of the last cut the budget is held, not cut again.
            if (BudgetBps > 0 && nowMs - _lastDecreaseMs < DecreaseHoldMs)
                return Math.Min(BudgetBps, Math.Max(controllerBudgetBps, FloorBps));
            // The first cut starts from at least the 2 Mbps contract floor, e.g. a 1.2 Mbps
            // controller budget gives 2 Mbps times 0.7 = 1.4 Mbps.
            var basis = BudgetBps > 0
                ? BudgetBps
                : Math.Max(ContractFloorBps, controllerBudgetBps);
            BudgetBps = Math.Max(FloorBps, (int)Math.Round(basis * DecreaseFactor));
            _lastDecreaseMs = nowMs;
            // The result never exceeds the governor budget and never falls below 500 kbps, even if
            // the controller asks for less.
            return Math.Min(BudgetBps, Math.Max(controllerBudgetBps, FloorBps));
        }

        if (BudgetBps <= 0)
            return controllerBudgetBps;

        if (_cleanSinceMs < 0)
            _cleanSinceMs = nowMs;
        // Each 3 s clean run adds 150 kbps and restarts the clean clock.
        if (nowMs - _cleanSinceMs >= CleanBeforeIncreaseMs)
        {
            _cleanSinceMs = nowMs;
            BudgetBps += IncreaseStepBps;
            // Reaching 2 Mbps releases the governor and hands control back to the controller.
            if (BudgetBps >= ContractFloorBps)
            {
                Reset();
                return controllerBudgetBps;
            }
        }

        return Math.Min(BudgetBps, Math.Max(controllerBudgetBps, FloorBps));
    }

    public void Reset()
    {
        BudgetBps = 0;
        _cleanSinceMs = -1;
        _lastDecreaseMs = NeverDecreasedMs;
    }
}
