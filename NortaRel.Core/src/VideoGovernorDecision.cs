/*
 * One immutable result of a video governor step: chosen frame rate and encoder threads, change
 * flags, reason, budget, overload state and capacity estimates.
 */
namespace NortaRel.Core;

public readonly record struct VideoGovernorDecision(
    int TargetFps,
    int EncoderThreads,
    bool FpsChanged,
    bool ThreadsChanged,
    string Reason,
    double FrameBudgetMs,
    bool Overloaded,
    bool Severe,
    double MeasuredCapacityFps,
    double SafeCapacityFps,
    int SupportedFps,
    double SmoothedCapacityFps,
    double LowCapacityFps,
    int CapacitySamples);
