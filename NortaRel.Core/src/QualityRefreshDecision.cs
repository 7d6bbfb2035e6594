namespace NortaRel.Core;

/// <summary>
/// Outcome of classifying an observed JPEG-quality change within the current
/// refinement episode.
/// </summary>
public readonly record struct QualityRefreshDecision(
    bool ForceKeyframe,
    bool EpisodeSatisfied,
    string Reason);
