/*
 * Picks a frame scaler mode from the source and canvas sizes and the processor count. The caller
 * can then switch from Bilinear to FastBilinear after repeated slow scale timings, which are
 * counted in a variable the caller holds.
 */
namespace NortaRel.Core;

public static class VideoScalingPolicy
{
    public const double SlowScaleThresholdMs = 20.0;
    public const int SlowSamplesRequired = 2;

    public static VideoScalerMode ChooseInitial(
        int sourceWidth,
        int sourceHeight,
        int canvasWidth,
        int canvasHeight,
        int logicalProcessorCount)
    {
        if (sourceWidth == canvasWidth && sourceHeight == canvasHeight)
            return VideoScalerMode.DirectCopy;

        // A zero or negative processor count is treated as one, so it gets FastBilinear.
        if (Math.Max(1, logicalProcessorCount) <= 4)
            return VideoScalerMode.FastBilinear;

        return VideoScalerMode.Bilinear;
    }

    /// <summary>
    /// Needs two consecutive averages of at least 20 ms once three pipeline frames have run. Any
    /// other mode, early frame or fast sample resets the count, and returning true resets it as
    /// well.
    /// </summary>
    public static bool ShouldEscalateToFast(
        VideoScalerMode current,
        double averageScaleMs,
        long pipelineFrames,
        ref int slowSamples)
    {
        if (current != VideoScalerMode.Bilinear || pipelineFrames < 3)
        {
            slowSamples = 0;
            return false;
        }
        if (averageScaleMs >= SlowScaleThresholdMs)
            slowSamples++;
        else
            slowSamples = 0;

        if (slowSamples < SlowSamplesRequired)
            return false;

        slowSamples = 0;
        return true;
    }
}
