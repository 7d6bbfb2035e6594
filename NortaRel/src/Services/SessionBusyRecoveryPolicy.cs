namespace NortaRel.Services;

/// <summary>
/// Decides whether a viewer whose busy reservation the server reported as orphaned recovers its
/// transport: only while the session is alive and neither its generation nor the peer's session
/// epoch moved since the request was sent, so a late answer never tears down a replacement.
/// </summary>
internal static class SessionBusyRecoveryPolicy
{
    public static bool ShouldRecover(
        bool disposed,
        int requestGeneration,
        int currentGeneration,
        int requestEpoch,
        int currentEpoch)
        => !disposed && requestGeneration == currentGeneration && requestEpoch == currentEpoch;
}
