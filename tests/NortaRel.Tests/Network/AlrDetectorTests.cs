using NortaRel.Network.Congestion;

namespace NortaRel.Tests.Network;

public class AlrDetectorTests
{
    // At 1 Mbps, 12,188 bytes take 97.5 ms, which drains 97.5 / 0.65 = 150 ms of budget.
    private const int Drain150Ms = 12_188;

    [Fact]
    public void AlrStartsAbove400MsAndStopsBelow250Ms()
    {
        var alr = new AlrDetector();
        alr.SetEstimatedBitrate(1_000_000);
        alr.OnBytesSent(0, 1_000);
        // Idle time adds to the budget: 300 ms is below the 400 ms start threshold.
        alr.OnBytesSent(0, 1_300);          // 300 ms idle
        Assert.False(alr.IsApplicationLimited());
        alr.OnBytesSent(0, 1_450);          // 450 ms
        Assert.True(alr.IsApplicationLimited());
        // Detection stops only below 250 ms, so 300 ms keeps it application limited.
        alr.OnBytesSent(Drain150Ms, 1_450); // 300 ms
        Assert.True(alr.IsApplicationLimited());
        alr.OnBytesSent(Drain150Ms, 1_450); // 150 ms
        Assert.False(alr.IsApplicationLimited());
    }

    [Fact]
    public void AlrBudgetIsCappedAt500Ms()
    {
        var alr = new AlrDetector();
        alr.SetEstimatedBitrate(1_000_000);
        alr.OnBytesSent(0, 1_000);
        // Two 150 ms drains from the 500 ms cap leave 200 ms, which is below the 250 ms stop
        // threshold. Uncapped, the 10 s would keep it limited.
        alr.OnBytesSent(0, 11_000);         // 10 s idle, capped to 500 ms
        alr.OnBytesSent(2 * Drain150Ms, 11_000);
        Assert.False(alr.IsApplicationLimited());
    }

    [Fact]
    public void AlrIdleTimeBeforeAnEstimateIsNotCredited()
    {
        var alr = new AlrDetector();
        alr.OnBytesSent(0, 1_000);
        // If this second before the estimate were credited, the budget would pass 400 ms.
        alr.OnBytesSent(0, 2_000);
        alr.SetEstimatedBitrate(1_000_000);
        alr.OnBytesSent(0, 2_100);
        Assert.False(alr.IsApplicationLimited());
    }
}
