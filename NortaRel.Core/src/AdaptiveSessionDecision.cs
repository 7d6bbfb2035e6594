/*
 * Carries one adaptive-control result as an immutable value: the chosen network bitrate, encoder
 * budget and frame rate, whether each changed, a reason string, and the measurements and counters
 * behind that choice.
 */
namespace NortaRel.Core;

/// <summary>
/// A caller may pass only the first twenty-two values; the remaining ten then default to zero, and
/// ControlState to "Legacy".
/// </summary>
public readonly record struct AdaptiveSessionDecision(
    int NetworkBitrateBps,
    int EncoderBudgetBps,
    int TargetFps,
    bool BitrateChanged,
    bool FpsChanged,
    string Reason,
    double Utilization,
    double QueueDelayMs,
    double OutputBitrateBps,
    double BaselineRttMs,
    double SmoothedWorkerCapacityFps,
    int WorkerSupportedFps,
    bool ActiveTraffic,
    bool ModeratePressure,
    bool SeverePressure,
    double ControlLossFraction,
    int QualityPlateauSamples,
    bool QualityPlateau,
    int CleanNetworkSamples,
    int CleanFpsSamples,
    int ModerateSamples,
    long HoldRemainingMs,
    double ConfirmedBitrateBps = 0,
    long BytesInFlight = 0,
    long ReferenceWindowBytes = 0,
    double InFlightRatio = 0,
    string ControlState = "Legacy",
    int PacerBitrateBps = 0,
    long CongestionWindowBytes = 0,
    long TotalWindowFillBytes = 0,
    double WindowFillRatio = 0,
    double EncoderHeadroom = 0);
