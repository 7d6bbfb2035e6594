/*
 * Disposes a live session only when inbound data is 90 s old or older, or its age is negative, and
 * idleness has also been observed for 90 s.
 */
namespace NortaRel.Core;

public static class HostSessionReaperPolicy
{
    public const int PeerIdleTimeoutMs = 90000;

    public static bool ShouldDispose(bool hostSessionAlive, long inboundDataAgeMs, long msSinceIdleObserved)
    {
        if (!hostSessionAlive)
            return false;

        if (inboundDataAgeMs >= 0 && inboundDataAgeMs < PeerIdleTimeoutMs)
            return false;

        return msSinceIdleObserved >= 0 && msSinceIdleObserved >= PeerIdleTimeoutMs;
    }
}
