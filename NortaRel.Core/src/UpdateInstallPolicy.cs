namespace NortaRel.Core;

/// <summary>
/// When an update may install without asking: only while this PC has no remote activity at all.
/// </summary>
public static class UpdateInstallPolicy
{
    public static bool CanInstallSilently(
        bool connecting,
        bool peerEstablished,
        bool hostSessionActive,
        bool hasViewerSessions)
        => !connecting && !peerEstablished && !hostSessionActive && !hasViewerSessions;
}
