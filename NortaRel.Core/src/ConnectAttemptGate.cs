namespace NortaRel.Core;

/// <summary>
/// Pure decision logic for the native_connect command, kept platform-free so
/// it stays under test without a P/Invoke host.
/// </summary>
public static class ConnectAttemptGate
{
    public enum Decision
    {
        /// <summary>No current attempt; run this command normally.</summary>
        Proceed,

        /// <summary>
        /// Same peer already being attempted; ignore.
        /// </summary>
        IgnoreDuplicate,

        /// <summary>
        /// A different peer's attempt is in flight; the newest intent wins, so
        /// that attempt is superseded instead of rejecting the user's new
        /// request.
        /// </summary>
        TakeOver,

        /// <summary>
        /// A non-viewer connect is already in progress; the new command is
        /// rejected.
        /// </summary>
        RejectBusy,
    }

    public static Decision Decide(
        bool connecting,
        string currentPeerId,
        string newPeerId,
        bool asViewer)
    {
        // With nothing in flight, peer ids and role are not compared.
        if (!connecting)
            return Decision.Proceed;

        // This check runs before the peer comparison, so a non-viewer command is rejected even for
        // the same peer.
        if (!asViewer)
            return Decision.RejectBusy;

        // The comparison is ordinal and case-sensitive; two null ids count as the same peer.
        return string.Equals(currentPeerId, newPeerId, StringComparison.Ordinal)
            ? Decision.IgnoreDuplicate
            : Decision.TakeOver;
    }
}
