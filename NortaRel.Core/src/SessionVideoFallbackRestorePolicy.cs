namespace NortaRel.Core;

/// <summary>Política concreta de restauração do fallback por sessão de vídeo.</summary>
public static class SessionVideoFallbackRestorePolicy
{
    public const int HealthyDurationMs = 30_000;
    public const int FastHealthyDurationMs = 5_000;
    public const int FastMinimumFrames = 30;
    public const int FastMaxFrameAgeMs = 500;
    public const int MaxRenderAgeMs = 6_000;
    public const int MaxDecodedAgeMs = 6_000;

    public static bool ShouldRestore(
        bool sessionFallbackActive,
        bool persistentSafeMode,
        long healthyForMs,
        long renderAgeMs,
        long decodedAgeMs,
        SessionFallbackRecoveryEvidence evidence = default)
    {
        if (!sessionFallbackActive) return false;
        // A negative age means nothing has been rendered or decoded yet. It blocks both restore
        // paths, as does an age over 6 s.
        if (renderAgeMs is < 0 or > MaxRenderAgeMs) return false;
        if (decodedAgeMs is < 0 or > MaxDecodedAgeMs) return false;
        // The slow path needs 30 s healthy and ignores evidence. The fast path needs a clean
        // probe, 5 s healthy, both ages ≤500 ms, ≥30 rendered and decoded frames, and queue depth
        // 0–4.
        if (healthyForMs >= HealthyDurationMs) return true;

        // Restauração rápida: exige sonda limpa, frames recentes renderizados e
        // decodificados em quantidade suficiente e fila de decodificação curta.
        return evidence.ProbeAvailable
            && evidence.Clean
            && healthyForMs >= FastHealthyDurationMs
            && renderAgeMs <= FastMaxFrameAgeMs
            && decodedAgeMs <= FastMaxFrameAgeMs
            && evidence.RenderedFrames >= FastMinimumFrames
            && evidence.DecodedFrames >= FastMinimumFrames
            && evidence.DecodeQueueDepth >= 0
            && evidence.DecodeQueueDepth <= 4;
    }
}
