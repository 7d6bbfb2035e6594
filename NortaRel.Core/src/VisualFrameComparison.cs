namespace NortaRel.Core;

/// <summary>Structured signature comparison for production diagnostics.</summary>
public readonly record struct VisualFrameComparison(
    string Health,
    double LumaMeanAbsoluteDifference,
    double SaturationMeanAbsoluteDifference,
    int MaximumLumaDifference,
    int MaximumSaturationDifference,
    int MismatchedCells,
    int DarkPercentDifference,
    int GrayPercentDifference,
    int EdgeEnergyDifference);
