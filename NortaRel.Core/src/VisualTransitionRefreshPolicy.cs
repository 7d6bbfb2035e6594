namespace NortaRel.Core;

/// <summary>Immutable snapshot returned after each sender capture observation.</summary>
public readonly record struct VisualTransitionRefreshDecision(
    bool Pending,
    bool Started,
    bool ForceKeyframe,
    string Reason,
    long AgeMs,
    long QuietMs);

/// <summary>
/// Primer visual de repouso perdido no emissor com temporizacao adaptativa.
///
/// Durante o warm-up o host transmite tiles exatos. Se um scroll ainda estiver em andamento
/// quando aquele primer termina, o receptor fica renderizado, mas borrado: o dirty-rect e exato
/// para o scroll median absoluto, enquanto as areas de repouso ainda nao foram atualizadas.
/// Este helper fica entre "pronto para pedir keyframe" e "cooldown do lease expirou": detecta
/// o inicio de uma transicao grande, observa a quietude da captura, e libera um keyframe unico
/// somente apos silencio ou apos um teto de espera pequeno. Nao adiciona tempo fixo. Estado puro,
/// sem dependencia de encoder, captura ou rede, para execucao determinística nos testes.
/// </summary>
public sealed class VisualTransitionRefreshPolicy
{
    /// <summary>Mais que cursor e icones isolados, menos que uma nova frase densa completa.</summary>
    public const double OngoingActivityThreshold = 0.32;

    /// <summary>Silencio necessario antes de qualquer follow-up, nunca qualquer delay base.</summary>
    public const long SettleDelayMs = 120;

    /// <summary>Teto para quando o proprio jogo/aplicativo mantem animacao longa sem silencio.</summary>
    public const long MaximumWaitMs = 350;

    /// <summary>
    /// _startedMs and _lastActivityMs are meaningful only while _pending is true.
    /// </summary>
    bool _pending;
    long _startedMs;
    long _lastActivityMs;

    public bool Pending => _pending;

    /// <summary>
    /// Avalia um frame capturado. Uma transicao grande so inicia o estado pendente quando o
    /// cooldown esta pronto. A presenca de keyframe pendente, porem, e um
    /// bloqueio positivo: o intra refresh em curso ja cobre o mesmo conteudo.
    /// </summary>
    public VisualTransitionRefreshDecision Observe(
        bool largeTransitionDetected,
        double changedFraction,
        bool encoderHasPendingKeyframe,
        bool cooldownReady,
        long nowMs)
    {
        changedFraction = Math.Clamp(changedFraction, 0, 1);
        bool started = false;

        // With no transition in flight, a keyframe the encoder already has pending covers the
        // change, so no new wait is opened.
        if (!_pending && largeTransitionDetected
            && cooldownReady && encoderHasPendingKeyframe)
        {
            return new VisualTransitionRefreshDecision(false, false, false,
                "covered-by-pending-keyframe", 0, 0);
        }

        // A large transition without a ready cooldown is ignored entirely, not queued for later.
        if (!_pending && largeTransitionDetected && cooldownReady)
        {
            _pending = true;
            _startedMs = nowMs;
            _lastActivityMs = nowMs;
            started = true;
        }

        if (!_pending)
            return new VisualTransitionRefreshDecision(false, false, false, "idle", 0, 0);

        // Small changes below 32% of the frame do not extend the quiet timer, so cursor activity
        // cannot postpone the keyframe.
        if (changedFraction >= OngoingActivityThreshold)
            _lastActivityMs = nowMs;
        return Evaluate(started, encoderHasPendingKeyframe, nowMs);
    }

    /// <summary>
    /// Continua uma transicao ja pendente mesmo quando a captura retornou um frame identico.
    /// Isso evita que a alteracao que mesclou uma scene cut em uma desacelaracao de scroll seja
    /// esquecida assim que a proxima captura fica quieta.
    /// </summary>
    public VisualTransitionRefreshDecision ObserveNoChange(
        bool encoderHasPendingKeyframe,
        long nowMs)
    {
        if (!_pending)
            return new VisualTransitionRefreshDecision(false, false, false, "idle", 0, 0);
        return Evaluate(false, encoderHasPendingKeyframe, nowMs);
    }

    public void Reset()
    {
        _pending = false;
        _startedMs = 0;
        _lastActivityMs = 0;
    }

    VisualTransitionRefreshDecision Evaluate(
        bool started,
        bool encoderHasPendingKeyframe,
        long nowMs)
    {
        // Clamping to zero keeps a clock that goes backwards from giving a negative age or quiet
        // span.
        long age = Math.Max(0, nowMs - _startedMs);
        long quiet = Math.Max(0, nowMs - _lastActivityMs);
        if (encoderHasPendingKeyframe)
        {
            // A keyframe pending in the encoder closes the transition with no forced keyframe, so
            // two are not sent.
            _pending = false;
            return new VisualTransitionRefreshDecision(
                false, started, false, "covered-by-pending-keyframe", age, quiet);
        }

        // The keyframe fires after 120 ms of quiet or 350 ms in total, whichever comes first; for
        // example continuous motion forces it at 350 ms.
        bool settled = quiet >= SettleDelayMs;
        bool deadline = age >= MaximumWaitMs;
        if (!settled && !deadline)
        {
            return new VisualTransitionRefreshDecision(
                true, started, false, started ? "transition-started" : "transition-active",
                age, quiet);
        }

        // Clearing pending here means each transition yields at most one ForceKeyframe.
        _pending = false;
        return new VisualTransitionRefreshDecision(
            false, started, true, settled ? "transition-settled" : "transition-deadline",
            age, quiet);
    }
}
