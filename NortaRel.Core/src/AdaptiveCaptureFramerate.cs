namespace NortaRel.Core;

/// <summary>The only capture actions whose result can be judged with a new frame timestamp.</summary>
public enum CaptureRecoveryAction
{
    /// <summary>
    /// Only these two actions can be judged, because their result shows up as a new frame
    /// timestamp.
    /// </summary>
    RecoverCurrentBackend,
    ForceBackendSwitch,
}

/// <summary>Class-level change evidence used to keep static screens on the idle floor.</summary>
public enum ContentActivity
{
    /// <summary>
    /// Static lets the capture stay at the idle frame-rate floor.
    /// </summary>
    Static,
    LocalChange,
    Scroll,
    FullMotion,
}
