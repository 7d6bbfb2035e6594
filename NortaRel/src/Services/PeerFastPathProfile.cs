/*
 * Chooses an ICE gathering budget for a remote peer from what the history stores remember about
 * it, and keeps those inputs alongside the budget. Build runs four lookups keyed by the remote id
 * and then tests cases in a fixed order: same LAN, then a well-proven path, then any warm sign,
 * then a slow past connect, otherwise a default. The first matching case wins, so a peer that is
 * both warm and historically slow gets the warm budget.
 */
namespace NortaRel.Services;

internal readonly record struct PeerFastPathProfile(
    bool SameLan,
    bool HasRememberedEndpoint,
    bool HasRememberedPath,
    int PathSuccesses,
    long LastConnectMs,
    int GatheringBudgetMs)
{
    public static PeerFastPathProfile Build(string remoteId, bool sameLan)
    {
        // Only whether an endpoint is remembered matters here; the stored value itself is not
        // used.
        var hasEndpoint = PeerEndpointHistory.Get(remoteId).HasValue;
        var hasPath = NetworkPathHistory.Get(remoteId) is not null;
        var successes = NetworkPathHistory.GetSuccesses(remoteId);
        // A lastMs of zero or less counts as no recent connect, since it fails both the 3500 and
        // 8000 tests below.
        var lastMs = PeerConnectHistory.Get(remoteId);

        if (sameLan)
        {
            // Same LAN: shortest gathering budget.
            return new PeerFastPathProfile(
                SameLan: true,
                HasRememberedEndpoint: hasEndpoint,
                HasRememberedPath: hasPath,
                PathSuccesses: successes,
                LastConnectMs: lastMs,
                GatheringBudgetMs: 50);
        }

        // All three signals are needed; a single prior success only reaches the 220 budget below.
        if (hasEndpoint && hasPath && successes >= 2)
        {
            // Reliable well-known remote: skip as much of gathering as
            // possible.
            return new PeerFastPathProfile(
                SameLan: false,
                HasRememberedEndpoint: true,
                HasRememberedPath: true,
                PathSuccesses: successes,
                LastConnectMs: lastMs,
                GatheringBudgetMs: 120);
        }

        if (hasEndpoint || (hasPath && successes > 0) || (lastMs > 0 && lastMs <= 3500))
        {
            // Somewhat warm: we have a prior path or a recent connect, so
            // start sooner than the cold-path ICE gathering budget.
            return new PeerFastPathProfile(
                SameLan: false,
                HasRememberedEndpoint: hasEndpoint,
                HasRememberedPath: hasPath,
                PathSuccesses: successes,
                LastConnectMs: lastMs,
                GatheringBudgetMs: 220);
        }

        // Reached only when no warm sign applied, so lastMs 9000 with no endpoint and no
        // successful path gives 600.
        if (lastMs >= 8000)
        {
            // Historically slow peer: give gathering more headroom.
            return new PeerFastPathProfile(
                SameLan: false,
                HasRememberedEndpoint: hasEndpoint,
                HasRememberedPath: hasPath,
                PathSuccesses: successes,
                LastConnectMs: lastMs,
                GatheringBudgetMs: 600);
        }

        // Cold default, for example no endpoint, no path successes, and lastMs either 0 or between
        // 3501 and 7999.
        return new PeerFastPathProfile(
            SameLan: false,
            HasRememberedEndpoint: hasEndpoint,
            HasRememberedPath: hasPath,
            PathSuccesses: successes,
            LastConnectMs: lastMs,
            GatheringBudgetMs: 400);
    }
}
