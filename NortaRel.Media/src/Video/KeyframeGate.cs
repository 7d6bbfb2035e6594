using NortaRel.Media.Video;

namespace NortaRel.Media.Video;

// ─────────────────────────────────────────────────────────────────────────────
// KeyframeGate
// ─────────────────────────────────────────────────────────────────────────────
// Regra canónica: após iniciar ou recuperar um decoder H.264, NENHUM delta é
// entregue ao decoder até ao próximo keyframe REAL (IDR completo de recuperação).
//
// Este núcleo é puro: sem PerfCounter, sem FFmpeg, sem rede, sem estado global.
// O consumidor é o único que decide como reagir a (entregar / descartar / pedir
// recuperação) com base no resultado do ShouldFeed.
// ─────────────────────────────────────────────────────────────────────────────

sealed class KeyframeGate
{
    // Null quando não há desbloqueio novo a reportar (evita que o consumidor
    // precise de distinguir “não aconteceu nada” de “aconteceu com 0 skips”).
    private long? _pendingUnlockSkipCount;

    public bool WaitingForKeyframe { get; private set; }
    public long SkippedWhileWaiting { get; private set; }

    // true exatamente no primeiro skip após armar o gate.
    public bool ShouldLogFirstSkip => SkippedWhileWaiting == 1;

    // Consome o resultado do desbloqueio: null se nada mudou; caso contrário,
    // quantos frames foram descartados antes do keyframe de recuperação.
    public long? ConsumeUnlockedSkipCount()
    {
        long? counted = _pendingUnlockSkipCount;
        _pendingUnlockSkipCount = null;
        return counted;
    }

    public void OnDecoderInitialized() => Arm();

    public void OnFlushed() => Arm();

    // Centraliza o invariante: NENHUM delta é entregue antes do próximo keyframe
    // real. Invocado por OnDecoderInitialized e OnFlushed.
    private void Arm()
    {
        WaitingForKeyframe = true;
        SkippedWhileWaiting = 0;
        _pendingUnlockSkipCount = null;
    }

    public bool ShouldFeed(byte[] data, int offset, int length)
    {
        // Desbloqueado: tudo passa (continuação normal do stream).
        if (!WaitingForKeyframe) return true;

        // Bloqueado à espera de IDR: só um IDR REAL pode desbloquear.
        if (!H264AnnexB.ContainsCompleteRecoveryIdr(data, offset, length))
        {
            SkippedWhileWaiting++;
            return false;
        }

        WaitingForKeyframe = false;
        // The count is saved for one read through ConsumeUnlockedSkipCount. An unlock with zero
        // skips reports 0, not null.
        _pendingUnlockSkipCount = SkippedWhileWaiting;
        SkippedWhileWaiting = 0;
        return true;
    }
}
