namespace NortaRel.Core;

public static class VideoScalingPolicy
{
    public const double SlowScaleThresholdMs = 20.0;
    public const int SlowSamplesRequired = 2;

    public static VideoScalerMode ChooseInitial(int sourceWidth, int sourceHeight, int canvasWidth, int canvasHeight, int logicalProcessorCount)
    {
        if (sourceWidth == canvasWidth && sourceHeight == canvasHeight)
        {
            return VideoScalerMode.DirectCopy;
        }

        // A non-positive core count is treated as one core, which selects FastBilinear.
        var cores = Math.Max(1, logicalProcessorCount);

        // FastBilinear can preserve enough readability while being much cheaper on
        // weak CPUs. Normal desktops keep the higher-quality Bilinear default; the
        // guarded auto-fallback below still handles machines that become too slow.
        if (cores <= 4)
        {
            return VideoScalerMode.FastBilinear;
        }

        return VideoScalerMode.Bilinear;
    }

    public static bool ShouldEscalateToFast(
        VideoScalerMode current,
        double averageScaleMs,
        long pipelineFrames,
        ref int slowSamples)
    {
        // Only Bilinear escalates, and the first frames are ignored; leaving this state always
        // resets the streak.
        if (current is not VideoScalerMode.Bilinear || pipelineFrames < 3)
        {
            slowSamples = 0;
            return false;
        }

        if (averageScaleMs >= SlowScaleThresholdMs)
        {
            slowSamples++;
        }
        else
        {
            // One fast sample breaks the streak, so two consecutive slow samples are needed.
            slowSamples = 0;
        }

        if (slowSamples < SlowSamplesRequired)
        {
            return false;
        }

        // Reset after escalating so a later return to Bilinear starts a fresh count.
        slowSamples = 0;
        return true;
    }
}
