namespace NortaRel.Core;

/// <summary>
/// Decides whether a terminal ICE/peer-connection state seen while waiting for the data channel may
/// be held back for a TCP punch rescue. Only a failure can be rescued: a UDP path that failed may
/// still come up over the punched TCP socket. A closed connection or a refused relay path ends the
/// attempt at once.
/// </summary>
public static class TransportTerminalRescuePolicy
{
    /// <summary>
    /// True when <paramref name="terminalState"/> is a failure ("ICE failed", "PC failed") and a
    /// TCP punch is still running or has already succeeded.
    /// </summary>
    public static bool ShouldDeferTerminal(string? terminalState, bool tcpPunchActive, long tcpPunchSuccesses)
    {
        if (string.IsNullOrEmpty(terminalState)
            || !terminalState.EndsWith("failed", StringComparison.OrdinalIgnoreCase))
            return false;
        return tcpPunchActive || tcpPunchSuccesses > 0;
    }
}
