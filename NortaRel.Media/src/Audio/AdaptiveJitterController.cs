using System;
using System.Diagnostics;

namespace NortaRel.Media.Audio;

/// <summary>
/// Controlador adaptativo de jitter buffer baseado na variancia do inter-arrival
/// de pacotes. Mede P95 do delta entre chegadas de pacotes consecutivos numa
/// janela deslizante de 200 amostras (~25s) e ajusta o target dinamicamente.
///
/// Inspirado no NetEq (WebRTC, Google): fast-attack (sobe rapido quando a rede
/// piora, evita underrun) + slow-decay (desce devagar quando a rede melhora,
/// economiza latencia sem oscilar).
///
/// Range: 80-400ms. Update apenas a cada 5s.
/// Atencao: 80ms no piso pode causar micro-underruns em rede muito estavel;
/// jitter buffer serve como absorvente — risco aceito pra reducionar latencia.
/// </summary>
internal sealed class AdaptiveJitterController
{
    private const int WINDOW_SIZE = 200;
    private const int MIN_SAMPLE_COUNT = 30;
    public const int MIN_MS = 80;
    public const int MAX_MS = 400;
    public const int INITIAL_TARGET_MS = 150;
    private const int SAFETY_MARGIN_MS = 20;
    private const int UPDATE_INTERVAL_MS = 5000;

    /// <summary>
    /// Alpha da media movel exponencial (EMA) aplicada quando o target sobe.
    /// Valor mais alto = sobe mais rapido, mas fica mais sensivel a oscilacao do P95.
    /// 0.30 equilibra seguranca de fast-attack com transicao mais suave de 30-50ms.
    /// </summary>
    private const double RISE_SMOOTH_ALPHA = 0.30;

    /// <summary>
    /// Depois de underrun confirmado pelo buffer principal, mantem um piso mais
    /// alto por alguns minutos. Sem este hold, queda curta de pacote faz o
    /// target desabar na mesma hora, cava o buffer de novo e cria ciclo.
    /// </summary>
    public const int UNDERRUN_FLOOR_HOLD_MS = 120000;
    public const int SLOW_DECAY_INTERVAL_MS = 12000;
    public const int SLOW_DECAY_STEP_MS = 1;

    private readonly object _lock = new();
    /// <summary>
    /// A ring of the last 200 deltas; once it is full, each new sample overwrites the oldest one.
    /// </summary>
    private readonly int[] _interArrivals = new int[WINDOW_SIZE];
    private int _windowIdx;
    private int _windowCount;
    private long _lastArrivalTicks;

    private int _currentTargetMs = INITIAL_TARGET_MS;
    private int _learnedFloorMs = MIN_MS;
    private long _lastUpdateTicks;
    private long _lastTargetDecayTicks;
    private long _lastFloorDecayTicks;
    private long _lastConfirmedUnderrunTicks;

    // Telemetria
    private int _statSamples;
    private int _statUpdates;
    private int _statForcedIncreases;
    private int _statLastP95;

    public void Reset()
    {
        Reset(Stopwatch.GetTimestamp());
    }

    internal void Reset(long nowTicks)
    {
        lock (_lock)
        {
            Array.Clear(_interArrivals);
            _windowIdx = 0;
            _windowCount = 0;
            _lastArrivalTicks = 0;
            _currentTargetMs = INITIAL_TARGET_MS;
            _learnedFloorMs = MIN_MS;
            _lastUpdateTicks = nowTicks;
            _lastTargetDecayTicks = nowTicks;
            _lastFloorDecayTicks = 0;
            _lastConfirmedUnderrunTicks = 0;
            _statSamples = 0;
            _statUpdates = 0;
            _statForcedIncreases = 0;
            _statLastP95 = 0;
        }
    }

    /// <summary>
    /// Chamado toda vez que um pacote de audio e' recebido na thread do socket.
    /// Registra o delta entre esta chegada e a anterior — piora na rede aparece
    /// como spike no inter-arrival antes de causar underrun no FallingEdge.
    /// </summary>
    public void OnPacketArrived()
    {
        OnPacketArrived(Stopwatch.GetTimestamp());
    }

    internal void OnPacketArrived(long nowTicks)
    {
        lock (_lock)
        {
            if (_lastArrivalTicks != 0)
            {
                int deltaMs = ElapsedMilliseconds(nowTicks, _lastArrivalTicks);
                // delta < 0 = clock skew (raro em stopwatch)
                // delta > UPDATE_INTERVAL_MS = gap forcado por idle, fora da estatistica util
                if (deltaMs >= 0 && deltaMs < UPDATE_INTERVAL_MS)
                {
                    _interArrivals[_windowIdx] = deltaMs;
                    _windowIdx = (_windowIdx + 1) % WINDOW_SIZE;
                    if (_windowCount < WINDOW_SIZE) _windowCount++;
                    _statSamples++;
                }
            }
            _lastArrivalTicks = nowTicks;
        }
    }

    /// <summary>
    /// Retorna o target atual em ms. Re-calcula P95 a cada 5s.
    /// Fast-attack: aplica deteccao de underrun na thread do output (not here —
    /// so olha inter-arrival recvthread-side).
    /// </summary>
    public int GetTargetMs()
    {
        return GetTargetMs(Stopwatch.GetTimestamp());
    }

    internal int GetTargetMs(long nowTicks)
    {
        lock (_lock)
        {
            // A zero mark only starts the timer here, so the first P95 is computed at least 5 s
            // later.
            if (_lastUpdateTicks == 0)
            {
                _lastUpdateTicks = nowTicks;
                _lastTargetDecayTicks = nowTicks;
                return _currentTargetMs;
            }

            if (ElapsedMilliseconds(nowTicks, _lastUpdateTicks) < UPDATE_INTERVAL_MS)
                return _currentTargetMs;

            // Below 30 samples no P95 is computed and the timer is not restarted, so every later
            // call checks again.
            if (_windowCount < MIN_SAMPLE_COUNT)
                return _currentTargetMs;

            int count = _windowCount;
            var sorted = new int[count];
            Array.Copy(_interArrivals, 0, sorted, 0, count);
            Array.Sort(sorted);

            // For 200 samples the index is 190, the 191st smallest delta; count - 1 guards the
            // index for small counts.
            int p95Idx = Math.Min(count - 1, (int)(count * 0.95));
            int p95 = sorted[p95Idx];
            _statLastP95 = p95;

            // The margin is added and subtracted, so this equals P95 + 80 clamped to 80..400; a
            // P95 of 20 gives 100.
            int newTarget = Math.Clamp(p95 - SAFETY_MARGIN_MS + SAFETY_MARGIN_MS + MIN_MS, MIN_MS, MAX_MS);
            // Formula: target = P95 + MIN_MS, clampado em [MIN, MAX].
            // Para rede estavel (P95 ~20ms): target = 100ms.
            // Para rede ruim (P95 ~100ms): target = 180 -> dynamic aumenta.
            // O piso aprendido preserva target mais alto apos underrun ate a rede
            // provar estabilidade de novo.
            DecayLearnedFloorLocked(nowTicks);
            int floorTargetMs = Math.Max(newTarget, _learnedFloorMs);

            if (floorTargetMs > _currentTargetMs)
            {
                // Fast-attack suavizado: nunca pula de ~80 para 180ms em um tick so.
                // EMA local com peso baixo evita "tranco" no delay percebido.
                int smoothed = (int)Math.Ceiling(RISE_SMOOTH_ALPHA * floorTargetMs
                                                 + (1.0 - RISE_SMOOTH_ALPHA) * _currentTargetMs);
                // The rise is at least 1 ms per update, so rounding can never leave the target
                // stuck below the goal.
                _currentTargetMs = Math.Clamp(Math.Max(_currentTargetMs + 1, smoothed), MIN_MS, MAX_MS);
            }
            else if (floorTargetMs < _currentTargetMs && CanLowerTargetLocked(nowTicks))
            {
                // Decaimento explicito: como _windowCount < WINDOW_SIZE na
                // maior parte dos ticks, a janela deslizante NAO compacta
                // entradas antigas. Se o P95 ja caiu, forca o decaimento
                // gradual aqui. Step de 1ms a cada 12s evita micro-flutuacao;
                // apos a histerese o ritmo e o mesmo de slow-converge original.
                _currentTargetMs = Math.Max(floorTargetMs, _currentTargetMs - SLOW_DECAY_STEP_MS);
                _lastTargetDecayTicks = nowTicks;
            }
            _lastUpdateTicks = nowTicks;
            _statUpdates++;
            return _currentTargetMs;
        }
    }

    /// <summary>
    /// Chamado pelo CompositeAudioOutput FallingEdge detection quando detecta underrun confirmado
    /// (buffer order caiu abaixo do target e os recovery attempts falharam).
    /// Forca o target para cima so quando a queda veio da PROPRIA rede/jitter.
    /// </summary>
    public int OnConfirmedUnderrun()
    {
        return OnConfirmedUnderrun(Stopwatch.GetTimestamp());
    }

    internal int OnConfirmedUnderrun(long nowTicks)
    {
        lock (_lock)
        {
            // Salto mais agressivo que o fast-attack da janela: depois de um
            // underrun comprovado o target nao pode recuar na mesma hora.
            int jumped = Math.Max(_currentTargetMs + SAFETY_MARGIN_MS,
                                  (int)Math.Ceiling(_currentTargetMs * 1.2));
            _currentTargetMs = Math.Clamp(jumped, MIN_MS, MAX_MS);
            // The learned floor rises to the new target and is held for 120 s before it decays.
            _learnedFloorMs = Math.Max(_learnedFloorMs, _currentTargetMs);
            _lastConfirmedUnderrunTicks = nowTicks;
            _lastFloorDecayTicks = nowTicks;
            _lastTargetDecayTicks = nowTicks;
            // Reinicia _lastUpdateTicks: o proximo recalculo so ocorre apos
            // um novo intervalo de 5s.
            _lastUpdateTicks = nowTicks;
            _statForcedIncreases++;
            return _currentTargetMs;
        }
    }

    public AdaptiveJitterSnapshot GetSnapshot()
    {
        return GetSnapshot(Stopwatch.GetTimestamp());
    }

    internal AdaptiveJitterSnapshot GetSnapshot(long nowTicks)
    {
        lock (_lock)
        {
            long lastUnderrunAgeMs = _lastConfirmedUnderrunTicks > 0
                ? ElapsedMilliseconds(nowTicks, _lastConfirmedUnderrunTicks)
                : -1;
            // The snapshot reports -1 as the age when no underrun has happened, and a hold time of
            // 0.
            long floorHoldRemainingMs = lastUnderrunAgeMs >= 0
                ? Math.Max(0, UNDERRUN_FLOOR_HOLD_MS - lastUnderrunAgeMs)
                : 0;

            return new AdaptiveJitterSnapshot(
                _currentTargetMs,
                _statLastP95,
                _windowCount,
                _statSamples,
                _statUpdates,
                _statForcedIncreases,
                _learnedFloorMs,
                lastUnderrunAgeMs,
                floorHoldRemainingMs);
        }
    }

    public string GetStatsString()
    {
        var s = GetSnapshot();
        return $"adaptive: target={s.TargetMs}ms floor={s.LearnedFloorMs}ms " +
               $"p95={s.P95Ms}ms samples={s.TotalSamples} updates={s.Updates} " +
               $"forced={s.ForcedIncreases} window={s.WindowCount} " +
               $"underrun_age_ms={s.LastUnderrunAgeMs} hold_ms={s.FloorHoldRemainingMs}";
    }

    private bool CanLowerTargetLocked(long nowTicks)
    {
        // While the hold after an underrun lasts, the target never goes down, even if P95 has
        // improved.
        if (_lastConfirmedUnderrunTicks > 0 &&
            ElapsedMilliseconds(nowTicks, _lastConfirmedUnderrunTicks) < UNDERRUN_FLOOR_HOLD_MS)
        {
            return false;
        }

        return ElapsedMilliseconds(nowTicks, _lastTargetDecayTicks) >= SLOW_DECAY_INTERVAL_MS;
    }

    private void DecayLearnedFloorLocked(long nowTicks)
    {
        if (_learnedFloorMs <= MIN_MS || _lastConfirmedUnderrunTicks <= 0)
            return;

        long holdEndTicks = _lastConfirmedUnderrunTicks + MillisecondsToTicks(UNDERRUN_FLOOR_HOLD_MS);
        if (nowTicks < holdEndTicks)
            return;

        // Decay counts from the later of the hold end and the last step, so each 12 s interval is
        // applied only once.
        long decayAnchorTicks = Math.Max(holdEndTicks, _lastFloorDecayTicks);
        long elapsedTicks = nowTicks - decayAnchorTicks;
        long intervalTicks = MillisecondsToTicks(SLOW_DECAY_INTERVAL_MS);
        if (elapsedTicks < intervalTicks)
            return;

        // Each missed interval lowers the floor by 1 ms, so after a long idle the steps are
        // applied all at once; any leftover ticks carry over to the next call.
        long stepsLong = elapsedTicks / intervalTicks;
        int steps = stepsLong > int.MaxValue ? int.MaxValue : (int)stepsLong;
        _learnedFloorMs = Math.Max(MIN_MS, _learnedFloorMs - steps);
        _lastFloorDecayTicks = decayAnchorTicks + stepsLong * intervalTicks;
    }

    private static int ElapsedMilliseconds(long nowTicks, long previousTicks)
    {
        // A zero or future mark gives 0 elapsed, so an unset tick never looks like a long gap.
        if (previousTicks <= 0 || nowTicks < previousTicks) return 0;

        // Multiplying before dividing keeps the sub-second precision; long overflow needs spans
        // far longer than any session.
        long elapsedMs = (nowTicks - previousTicks) * 1000L / Stopwatch.Frequency;
        return elapsedMs <= int.MaxValue ? (int)elapsedMs : int.MaxValue;
    }

    internal static long MillisecondsToTicks(long milliseconds)
    {
        return milliseconds * Stopwatch.Frequency / 1000;
    }
}

internal readonly record struct AdaptiveJitterSnapshot(
    int TargetMs,
    int P95Ms,
    int WindowCount,
    int TotalSamples,
    int Updates,
    int ForcedIncreases,
    int LearnedFloorMs,
    long LastUnderrunAgeMs,
    long FloorHoldRemainingMs);
