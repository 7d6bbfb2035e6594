/*
 * Decides which input commands get matched to a rendered frame, and whether an applied command is
 * still recent enough to bind to one.
 */
namespace NortaRel.Core;

public static class InputRenderCorrelationPolicy
{
    public const int MaximumPendingAgeMs = 3_000;
    public const int MaximumPendingCommands = 32;

    public static bool ShouldCorrelate(string action, long sequence)
    {
        // key_down is sampled: only positive sequences divisible by 5 are counted.
        return action switch
        {
            "left_up" or "right_up" or "middle_up" or "x1_up" or "x2_up" or
                "scroll" or "ctrl_alt_del" => true,
            "key_down" => sequence > 0 && sequence % 5 == 0,
            _ => false,
        };
    }

    public static bool CanBindToFrame(
        long appliedTicks,
        long frameCaptureTicks,
        long nowTicks,
        long stopwatchFrequency)
    {
        if (appliedTicks <= 0 ||
            frameCaptureTicks < appliedTicks ||
            nowTicks < appliedTicks ||
            stopwatchFrequency <= 0)
        {
            return false;
        }

        // With a frequency of 10,000,000 and a gap of 25,000,000 ticks, elapsed is 2,500 ms, which
        // is within the 3,000 ms limit.
        var elapsedMilliseconds =
            (nowTicks - appliedTicks) * 1000.0 / stopwatchFrequency;
        return elapsedMilliseconds <= MaximumPendingAgeMs;
    }

    public static bool IsRtpAtOrAfter(uint candidate, uint baseline)
    {
        unchecked
        {
            // Wrapping subtraction keeps the order across RTP rollover: candidate 5 against
            // baseline 0xFFFFFFF0 gives 21, so the result is true.
            return (int)(candidate - baseline) >= 0;
        }
    }
}
