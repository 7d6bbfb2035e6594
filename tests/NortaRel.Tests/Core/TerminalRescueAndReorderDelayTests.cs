using NortaRel.Core;

namespace NortaRel.Tests.Core;

public class TerminalRescueAndReorderDelayTests
{
    /// <summary>
    /// Only a "failed" terminal is deferred, and only while a punch runs or has succeeded at least
    /// once. "closed" is never deferred.
    /// </summary>
    [Theory]
    [InlineData("ICE failed", true, 0, true)]
    [InlineData("PC failed", false, 1, true)]
    [InlineData("PC failed", false, 0, false)]
    [InlineData("ICE closed", true, 1, false)]
    public void OnlyAFailureWithARunningOrWonPunchIsHeldBack(string terminal, bool punchActive, long successes, bool deferred)
        => Assert.Equal(deferred, TransportTerminalRescuePolicy.ShouldDeferTerminal(terminal, punchActive, successes));

    [Fact]
    public void ReorderDelayRisesAtOnceForLossAndFallsInSteps()
    {
        var controller = new AdaptiveReorderDelayController();
        var quiet = new AdaptiveReorderDelaySample(RttMs: 100, JitterMs: 5, MissingCount: 0, NewGaps: 0);
        var lossy = quiet with { NewGaps = 3 };

        var first = controller.Observe(ref quiet);
        Assert.Equal((true, 180, 55, "jitter"), (first.Changed, first.DelayMs, first.TargetDelayMs, first.Reason));

        var loss = controller.Observe(ref lossy);
        // 1.5 × 100 + 2 × 5 + 40 = 200 ms. Loss raises the delay within a single sample.
        Assert.Equal((true, 200, "loss"), (loss.Changed, loss.DelayMs, loss.Reason));   // 1.5 RTT + 2 jitter + 40

        // The NACK allowance is held for ten quiet samples, then the delay steps down 20 ms at a time.
        for (int i = 0; i < 9; i++) Assert.False(controller.Observe(ref quiet).Changed);
        // The tenth quiet sample takes one 20 ms step, from 200 down to 180.
        var after = controller.Observe(ref quiet);
        Assert.Equal((180, "jitter"), (after.DelayMs, after.Reason));

        // Reset drops the learned allowance, so a quiet sample gives 180 again.
        controller.Reset();
        Assert.Equal(180, controller.Observe(ref quiet).DelayMs);
    }
}
