/*
 * Tracking continues while recovery priority, pending confirmation or the post-IDR hold is active.
 */
namespace NortaRel.Core;

public static class KeyframeConfirmationPolicy
{
    public static bool ShouldTrack(
        bool recoveryPriority,
        bool awaitingConfirmation,
        bool postIdrHoldActive) =>
        recoveryPriority || awaitingConfirmation || postIdrHoldActive;
}
