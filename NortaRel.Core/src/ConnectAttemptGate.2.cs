namespace NortaRel.Core;

/// <summary>
/// Viewer connect requests can overlap: a stale/candidate peerId (from GET /api/agents or
/// deeplink) may arrive after the user clicked a currently-online device. Overlapping agent
/// connects for different peers interleave on the named pipe and corrupt the wire.
/// </summary>
public static class ConnectAttemptGate
{
    public enum Decision
    {
        Proceed,
        IgnoreDuplicate,
        TakeOver,
        RejectBusy,
    }

    /// <param name="asViewer">Viewer agents replace the in-flight peerId (last click wins).</param>
    public static Decision Decide(bool connecting, string? currentPeerId, string newPeerId, bool asViewer)
    {
        // Only an in-flight connect can conflict; otherwise always proceed.
        if (!connecting)
            return Decision.Proceed;
        // Non-viewer connects never pre-empt an in-flight one.
        if (!asViewer)
            return Decision.RejectBusy;
        // Ordinal compare; a null current peer never matches, so it is taken over.
        if (string.Equals(currentPeerId, newPeerId, StringComparison.Ordinal))
            return Decision.IgnoreDuplicate;
        return Decision.TakeOver;
    }
}
