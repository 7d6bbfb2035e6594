/*
 * An ICE restart is allowed freely until video has been shown or control or fresh media is seen.
 * After that, only a failed connection with both control and inbound media quiet qualifies.
 */
namespace NortaRel.Core;

public static class IceRestartAdmissionPolicy
{
    public static bool ShouldAttempt(bool videoHasBeenPresented, string? selectedProtocol,
        bool connectionFailed, bool controlAlive = false, bool inboundMediaFresh = false)
    {
        if (controlAlive || inboundMediaFresh || videoHasBeenPresented)
            return connectionFailed && !controlAlive && !inboundMediaFresh;
        return true;
    }
}
