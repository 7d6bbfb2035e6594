namespace NortaRel.Core;

public static class MappingExternalPortPolicy
{
    /// <summary>
    /// External port suggested first for a mapping of any valid local port.
    /// </summary>
    public const int WellKnownExternalPort = 443;

    /// <summary>
    /// Any positive local port gets 443 first; zero or negative yields 0. There is no upper bound
    /// check.
    /// </summary>
    public static int SuggestedExternalPort(int localPort)
        => localPort <= 0 ? 0 : WellKnownExternalPort;

    /// <summary>
    /// When the failed preferred port equals the local port, the fallback is one
    /// above it; otherwise the local port itself is used.
    /// </summary>
    public static int FallbackExternalPort(int localPort, int preferredThatFailed)
        => preferredThatFailed == localPort ? preferredThatFailed + 1 : localPort;
}
