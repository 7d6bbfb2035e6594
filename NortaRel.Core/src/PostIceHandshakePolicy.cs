/*
 * Abort once 6 s have passed since ICE connected and the control channel is still not open. A
 * negative elapsed time never aborts.
 */
namespace NortaRel.Core;

public static class PostIceHandshakePolicy
{
    public const int HandshakeTimeoutMs = 6_000;

    public static bool ShouldAbort(long msSinceIceConnected, bool controlChannelOpen)
        => !controlChannelOpen && msSinceIceConnected >= 0 && msSinceIceConnected >= HandshakeTimeoutMs;
}
