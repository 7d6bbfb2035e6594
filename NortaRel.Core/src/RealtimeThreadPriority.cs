namespace NortaRel.Core;

/// <summary>Abstract priority tokens used by the Windows executor and pure tests.</summary>
public enum RealtimeThreadPriority
{
    /// <summary>
    /// Explicit values keep the tokens stable across the executor and tests; Normal is 0.
    /// </summary>
    Low = -1,
    Normal = 0,
    High = 1,
    Critical = 2
}

/// <summary>Stable lifetime names accepted by the native executor.</summary>
public static class RealtimeThreadTask
{
    /// <summary>
    /// The values are names accepted by the native executor, so the string text matters.
    /// </summary>
    public const string Capture = "Capture";
    public const string Playback = "Playback";
    public const string Games = "Games";
}
