namespace NortaRel.Core;

/// <summary>
/// Scopes the dedicated high lane with the dedicated move lane. Once the dedicated
/// path is enabled for a viewer session, ordinary-control sockets must not keep
/// receiving interleaved input only because the dedicated lanes were unavailable.
/// </summary>
public static class InputPathIsolationPolicy
{
    /// <summary>
    /// None means input has nowhere to go; callers must not fall back to another lane.
    /// </summary>
    public enum SendTarget { Dedicated, Control, None }

    public static SendTarget SelectSendTarget(
        bool dedicatedEnabled,
        bool dedicatedOpen,
        bool controlOpen)
    {
        if (dedicatedEnabled)
        {
            // With the dedicated path enabled, a closed dedicated lane yields None rather than
            // Control, keeping input off the control socket.
            return dedicatedOpen ? SendTarget.Dedicated : SendTarget.None;
        }

        return controlOpen ? SendTarget.Control : SendTarget.None;
    }

    /// <summary>
    /// Dedicated mode counts as open only when both the high and move lanes are open.
    /// </summary>
    public static bool InputPathIsOpen(
        bool dedicatedEnabled,
        bool dedicatedHighOpen,
        bool dedicatedMoveOpen,
        bool controlOpen)
        => dedicatedEnabled
            ? dedicatedHighOpen && dedicatedMoveOpen
            : controlOpen;
}
