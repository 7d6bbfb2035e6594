/*
 * Central H.264 encoder settings: libx264rgb codec constants, an x264 parameter string builder,
 * thread-count selection and bitrate and VBV sizing helpers. Most bitrate helpers first pass the
 * network target through EffectiveBitrateBps, which clamps it between the contract floor and
 * MaximumBitrateBps. The results are then scaled or divided into frame budgets, VBV buffer sizes
 * or boosted rate-control rates that are capped at MaximumRateControlBitrateBps.
 */
namespace NortaRel.Media.Video;

public static class H264EncoderProfile
{
    public const string CodecName                  = "libx264rgb";
    public const string PixelFormatName            = "bgr0";
    public const string Profile                    = "high444";
    public const string Preset                     = "veryfast";
    public const string Tune                       = "zerolatency";
    public const string ForcedIdr                  = "1";
    public const int BestQualityQp = 18;
    public const int MinimumQp                     = 18;
    public const int MaximumQp                     = 37;
    public const int DefaultThreadCount            = 4;
    public const int MaximumThreadCount            = 6;
    public const bool DirtyRegionRoiEnabled        = false;
    public const int Refs                          = 1;
    public const int MaxBFrames                    = 0;
    /// <summary>
    /// With keyint and min-keyint both set to this value and scenecut=0 in the x264 string,
    /// periodic and scene-cut keyframes are effectively suppressed.
    /// </summary>
    public const int GopSize                       = 9999;
    public const int DefaultBitrateBps = 2000000;
    public const int MinimumBitrateBps             = 2000000;
    public const int MaximumBitrateBps             = 12000000;
    public const int DefaultNominalFps             = 60;
    public const int MaximumRateControlBitrateBps  = 48000000;
    public const int VbvFrameBudgetMultiplier      = 15;

    public const int VisualRefreshVbvFrameBudgetMultiplier = 30;
    public const int VisualRefreshRateControlMultiplier = 24;
    public const int StartupRefinementVbvFrameBudgetMultiplier = 42;
    public const int StartupRefinementRateControlMultiplier = 30;
    public const int RoiBackgroundQOffsetNumerator = 1;
    public const int RoiBackgroundQOffsetDenominator = 5;
    public const int RoiQualityPaddingPixels = 16;
    public const int TcpCompactVisualRefreshVbvFrameBudgetMultiplier = 12;

    public static bool AutomaticStaticRefinementEnabled => true;
    public static bool StartupVisualRefinementEnabled => true;
    public static bool SettledTransitionRefreshEnabled => true;
    /// <summary>
    /// The thread count is clamped to 1..MaximumThreadCount, so 0 becomes threads=1 and 12 becomes
    /// threads=6.
    /// </summary>
    public static string BuildX264Params(int threadCount) =>
                      $"repeat-headers=1:aq-mode=3:aq-strength=0.80:qpmin={MinimumQp}:"
                    + $"qpmax={MaximumQp}:ipratio=1.10:pbratio=1:vbv-init=0.90:"
                    + $"threads={Math.Clamp(threadCount, 1, MaximumThreadCount)}:"
                    + "sliced-threads=1:cabac=1:8x8dct=1:scenecut=0:"
                    + $"keyint={GopSize}:min-keyint={GopSize}:"
                    + "rc-lookahead=0:sync-lookahead=0:mbtree=0";
    /// <summary>
    /// Negative and zero counts are treated as 1. Examples: 3 logical processors give 3 threads, 8
    /// give 6, and 32 also give 6.
    /// </summary>
    public static int RecommendedThreadCount(int logicalProcessorCount) =>
        Math.Max(1, logicalProcessorCount) switch
        {
            <= 1 => 1,
            2 => 2,
            <= 4 => 3,
            <= 6 => 4,
            <= 8 => 6,
            _ => 6
        };

    /// <summary>
    /// Because the clamp raises any target to at least MinimumBitrateBps, a 500,000 bps target
    /// becomes 2,000,000 and gives 40 ms. A 2,500,000 target gives 35 ms, and anything above
    /// 3,000,000 gives 30 ms.
    /// </summary>
    public static int VisualRefreshProtectionDurationMs(int networkTargetBps) =>
        EffectiveBitrateBps(networkTargetBps, false, MinimumBitrateBps) switch
        {
            <= 1000000 => 50,
            <= 2000000 => 40,
            <= 3000000 => 35,
            _ => 30
        };

    /// <summary>
    /// Math.Clamp throws if the computed floor exceeds MaximumBitrateBps, so floorBps must stay at
    /// or below 12,000,000. Example: a 20,000,000 target with the default floor returns 12,000,000.
    /// </summary>
    public static int EffectiveBitrateBps(
        int networkTargetBps,
        bool isLanPath = false,
        int floorBps = MinimumBitrateBps) =>
        Math.Clamp(networkTargetBps, ContractFloor(floorBps), MaximumBitrateBps);

    /// <summary>
    /// Exactly 500,000 passes through unchanged; any other floor is raised to at least
    /// MinimumBitrateBps. For example, 1,000,000 becomes 2,000,000 and 3,000,000 stays 3,000,000.
    /// </summary>
    public static int ContractFloor(int floorBps) =>
        floorBps == 500000
            ? floorBps
            : Math.Max(MinimumBitrateBps, floorBps);

    /// <summary>
    /// ContractFloor gives the same value when applied twice, so the result equals
    /// EffectiveBitrateBps(networkTargetBps, false, floorBps).
    /// </summary>
    public static int EncoderRateControlBitrateBps(
        int networkTargetBps,
        int targetFps,
        int floorBps = MinimumBitrateBps)
    {
        int floor = ContractFloor(floorBps);
        return EffectiveBitrateBps(networkTargetBps, false, floor);
    }

    /// <summary>
    /// Integer division per frame, with the rate guarded against a zero or negative fps. Example:
    /// 2,000,000 bps at 60 fps gives 33,333 bits.
    /// </summary>
    public static int FrameBudgetBits(long bitratePerSecond, int nominalFps = DefaultNominalFps) =>
        (int)(bitratePerSecond / Math.Max(1, nominalFps));

    /// <summary>
    /// A quarter second of bitrate, for example 500,000 bits at 2,000,000 bps. The sibling helpers
    /// below use a half, a fifth and seven tenths of a second.
    /// </summary>
    public static int VbvBufferBits(long bitratePerSecond) =>
        (int)(bitratePerSecond / 4L);

    public static int VisualRefreshVbvBufferBits(long bitratePerSecond) =>
        (int)(bitratePerSecond / 2L);

    public static int TcpCompactVisualRefreshVbvBufferBits(long bitratePerSecond) =>
        (int)(bitratePerSecond / 5L);

    public static int StartupRefinementVbvBufferBits(long bitratePerSecond) =>
        (int)(bitratePerSecond * 7L / 10L);

    /// <summary>
    /// The smallest effective rate, 2,000,000, times 24 already gives 48,000,000, so the result
    /// sits at the MaximumRateControlBitrateBps cap.
    /// </summary>
    public static int VisualRefreshRateControlBitrateBps(int networkTargetBps) =>
        (int)Math.Clamp(
            EffectiveBitrateBps(networkTargetBps, false, MinimumBitrateBps)
                * (long)VisualRefreshRateControlMultiplier,
            (long)MinimumBitrateBps,
            (long)MaximumRateControlBitrateBps);

    /// <summary>
    /// With a multiplier of 30, even 2,000,000 bps gives 60,000,000, which clamps to 48,000,000.
    /// </summary>
    public static int StartupRefinementRateControlBitrateBps(int networkTargetBps) =>
        (int)Math.Clamp(
            EffectiveBitrateBps(networkTargetBps, false, MinimumBitrateBps)
                * (long)StartupRefinementRateControlMultiplier,
            (long)MinimumBitrateBps,
            (long)MaximumRateControlBitrateBps);
}
