/*
 * Allows a decoder restart after a failed complete IDR, unless one happened under 5 s ago; a
 * negative age means none.
 */
namespace NortaRel.Core;

public static class DecoderIdrFailurePolicy
{
    public const int RestartCooldownMs = 5_000;

    public static bool ShouldRestart(bool completeIdrFailed, long lastRestartAgeMs)
        => completeIdrFailed && (lastRestartAgeMs < 0 || lastRestartAgeMs >= RestartCooldownMs);
}
