/*
 * Immutable record struct reporting an ICE restart's success, generation, role, reason and elapsed
 * time.
 */
namespace NortaRel.Services;

internal readonly record struct IceRestartOutcome(
    bool Success,
    int Generation,
    string Role,
    string Reason,
    int ElapsedMs);
