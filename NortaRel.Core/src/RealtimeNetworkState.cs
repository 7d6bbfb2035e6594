namespace NortaRel.Core;

/// <summary>
/// Network recovery phases.
/// </summary>
public enum RealtimeNetworkState
{
    /// <summary>
    /// Phases used for network recovery, with Startup as the first value.
    /// </summary>
    Startup,
    Steady,
    Drain,
    Recovery,
}
