namespace NortaRel.Core;

/// <summary>
/// Escalação só TCP após dois UDP mortos cedo (mesmo peer em 30 min).
/// UDP estável (&gt;25s de mídia) reduz o score — NAT simétrico não é altenjato por morte tardia.
/// </summary>
public static class TransportEscalationPolicy
{
    /// <summary>Janela em que duas mortes precoces UDP consecutivas acionam só TCP.</summary>
    public const int RedialWindowSeconds = 30 * 60;

    /// <summary>Morte até este tempo após onRun+RTP = trava do caminho UDP (ex.: 25s = 2x nps 12s).</summary>
    public const int EarlyUdpDeathMaxMs = 25_000;

    /// <summary>UDP estável autoriza novos dials UDP (uma falha tardia avulsa nunca escala).</summary>
    public const int StableUdpResetMs = 60_000;

    /// <summary>Score adicionado por morte cedo no UDP (2 mortes cedas = 2 falhas).</summary>
    public const int EarlyUdpFailureScoreIncrement = 2;

    /// <summary>Pontos removidos a cada UDP estável (quebra simétrico sem dois sucessos).</summary>
    public const int StableUdpScoreDecrement = 1;

    /// <summary>Score mínimo para só TCP após falhas UDP cedo consecutivas.</summary>
    public const int UdpInstabilityTcpFirstThreshold = 2;

    /// <summary>Teto de pontos de instabilidade por peer.</summary>
    public const int UdpInstabilityMaxScore = 8;

    /// <summary>Score volta a 0 se não houver falha UDP cedo há 10 min.</summary>
    public const int UdpInstabilityDecaySeconds = 600;

    public static bool IsEarlyUdpMediaDeath(string protocol, long mediaAliveMs, long receivedFrames)
    {
        if (!string.Equals(protocol, "udp", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // A UDP session that never received a frame is not counted as an early death, whatever its
        // age.
        if (receivedFrames <= 0)
        {
            return false;
        }

        // Only 0 through 25_000 ms inclusive counts as early. A negative age is rejected.
        return mediaAliveMs >= 0 && mediaAliveMs <= EarlyUdpDeathMaxMs;
    }

    public static bool IsVideoDeadTeardown(string? reason)
    {
        if (string.IsNullOrEmpty(reason))
        {
            return false;
        }

        if (reason.Contains("video stalled", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (reason.Contains("startup video RTP timeout", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("startup video frame timeout", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (reason.Contains("startup video", StringComparison.OrdinalIgnoreCase)
            && reason.Contains("timeout", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (reason.Contains("no rtp", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("no_rtp", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (reason.Contains("early dead path", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("tcp black hole", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Underscores become spaces from here on, so "ACK_retries_exhausted" also matches. The
        // earlier checks use the raw reason and list both spellings themselves.
        var normalized = reason.Replace('_', ' ');
        if (normalized.Contains("input channel unresponsive", StringComparison.OrdinalIgnoreCase)
            && normalized.Contains("ACK retries exhausted", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (normalized.Contains("terminal path silent after recovery", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("terminal path recovery failed", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // All three parts must appear: the state prefix, "after ICE restart", and either
        // disconnected or failed.
        if (normalized.Contains("connection state:", StringComparison.OrdinalIgnoreCase)
            && normalized.Contains("after ICE restart", StringComparison.OrdinalIgnoreCase)
            && (normalized.Contains("disconnected", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("failed", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (reason.Contains("ice failed", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("ice_failed", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("connect attempt failed", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    public static bool IsStartupNoRtpTeardown(string? reason)
    {
        // A whitespace-only reason counts as no reason.
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        if (reason.Contains("startup video RTP timeout", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return reason.Contains("no rtp", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("no_rtp", StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldRetryPreferredTcpAfterStartupNoRtp(
        string? reason,
        string? activeProtocol,
        bool wasTcpPreferred,
        bool retryAlreadyConsumed)
    {
        // This is a one-shot retry. It applies only when TCP was already preferred, the active
        // path is TCP, and startup failed with no RTP.
        return wasTcpPreferred
            && !retryAlreadyConsumed
            && TcpPathAdaptationPolicy.IsTcpProtocol(activeProtocol)
            && IsStartupNoRtpTeardown(reason);
    }

    /// <summary>
    /// Fechamento manual (não minimizado) de sessão UDP com RTP recente cujo vídeo está morto:
    /// nenhum frame renderizado, ou frames parados há 10s com pacotes perdidos.
    /// </summary>
    public static bool IsManualCloseOfDeadUdpVideo(
        string protocol,
        bool minimized,
        long sessionAgeMs,
        long receivedRtpPackets,
        long renderedFrames,
        long lastRenderedAgeMs,
        long lastReconstructedAgeMs,
        long missingPackets,
        long inboundRtpAgeMs)
    {
        // The close is only considered for a non-minimized UDP session that is at least 5 s old,
        // has at least 100 RTP packets, and received RTP within the last 0–5000 ms.
        if (!string.Equals(protocol, "udp", StringComparison.OrdinalIgnoreCase)
            || minimized
            || sessionAgeMs < 5000
            || receivedRtpPackets < 100
            || inboundRtpAgeMs < 0
            || inboundRtpAgeMs > 5000)
        {
            return false;
        }

        if (renderedFrames == 0)
        {
            // With nothing rendered, either 10 s of age or 200 packets is enough. At 7 s, 150
            // packets gives false, while 7 s with 200 packets gives true.
            return sessionAgeMs >= 10000 || receivedRtpPackets >= 200;
        }

        // Once something has rendered, there must be loss, and both rendering and reconstruction
        // must have been stalled for at least 10 s.
        return missingPackets > 0
               && lastRenderedAgeMs >= 10000
               && lastReconstructedAgeMs >= 10000;
    }

    /// <summary>
    /// Simmetric NAT trava o socket UDP enviando, quando o so recebe: tcp sempre.
    /// </summary>
    public static bool ShouldPreferTcpForLocalNat(
        bool isSymmetric,
        bool restrictiveFiltering) =>
        // NAT restritivo para outbound UDP ficou transitório em -- service remoto
        // de destino responde quando recebe um packet, e a sessão pode ser
        // established pelo próprio danco na sequência do keepalive armado na
        // escuta. Sómente símétrico trava o socket UDP inbound.
        isSymmetric;

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime FinalizedAtUtc)? lastVideoDeadTeardown,
        DateTime nowUtc)
        => ShouldPreferTcp(targetPeerId, lastVideoDeadTeardown, nowUtc, lastPathProtocol: null);

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime FinalizedAtUtc, string? PathProtocol)? lastVideoDeadTeardown,
        DateTime nowUtc)
    {
        if (lastVideoDeadTeardown is null)
        {
            // A null record always yields false here, because the four-argument overload returns
            // false when there is no teardown. The cast only gives the null literal the two-field
            // tuple type.
            return ShouldPreferTcp(targetPeerId, (((string PeerId, DateTime FinalizedAtUtc)?)null), nowUtc, lastPathProtocol: null);
        }

        var value = lastVideoDeadTeardown.Value;
        return ShouldPreferTcp(
            targetPeerId,
            (value.PeerId, value.FinalizedAtUtc),
            nowUtc,
            value.PathProtocol);
    }

    public static bool ShouldPreferTcp(
        string? targetPeerId,
        (string PeerId, DateTime FinalizedAtUtc)? lastVideoDeadTeardown,
        DateTime nowUtc,
        string? lastPathProtocol)
    {
        // A path that was already TCP never escalates again, so a TCP session that dies does not
        // keep the next dial pinned to TCP.
        if (TcpPathAdaptationPolicy.IsTcpProtocol(lastPathProtocol))
        {
            return false;
        }

        // Same peer, compared ordinally and case-sensitively, inside the 30-minute window. Both
        // bounds are inclusive: a teardown at 10:00 still escalates at 10:30:00 but not at
        // 10:30:01. A teardown stamped later than nowUtc gives a negative gap and is rejected.
        return lastVideoDeadTeardown is not null
               && !string.IsNullOrEmpty(targetPeerId)
               && string.Equals(lastVideoDeadTeardown.Value.PeerId, targetPeerId, StringComparison.Ordinal)
               && nowUtc - lastVideoDeadTeardown.Value.FinalizedAtUtc <= TimeSpan.FromSeconds(RedialWindowSeconds)
               && nowUtc - lastVideoDeadTeardown.Value.FinalizedAtUtc >= TimeSpan.Zero;
    }
}

/// <summary>
/// Hedge dinâmico TCP fallback (ms). Teto inicial 600ms; learned delay ajustando até
/// convergir para 0 em kernel confirmado como caminho preferido.
/// </summary>
public static class TransportRacePolicy
{
    /// <summary>
    /// Delay inicial antes do race TCP quando UDP é o path original e não há learned delay.
    /// </summary>
    public const int InitialConnectTcpDelayMs = 600;

    /// <summary>
    /// Delay de redial escalado para TCP-first (estabilizado, sem race UDP competindo).
    /// </summary>
    public const int EscalatedRedialTcpDelayMs = 0;

    /// <summary>
    /// Delay fixo de race → lógica legada. Use <see cref="TcpFallbackDelayMs(bool, int)"/> para adaptativo.
    /// </summary>
    public static int TcpFallbackDelayMs(bool preferTcpTransport)
    {
        if (preferTcpTransport)
        {
            return 0;
        }

        return InitialConnectTcpDelayMs;
    }

    /// <summary>
    /// Delay de hedge TCP a partir de <paramref name="learnedDelayMs"/>. Teto 600 ms e disparo imediato
    /// só se UDP permanecer stale no boundary do delay (session/transports.js).
    /// </summary>
    public static int TcpFallbackDelayMs(bool preferTcpTransport, int learnedDelayMs)
    {
        if (preferTcpTransport)
        {
            return 0;
        }

        // A negative learned delay means nothing has been learned yet, so the fixed 600 ms start
        // applies.
        if (learnedDelayMs < 0)
        {
            return InitialConnectTcpDelayMs;
        }

        return AdaptiveTransportHedgePolicy.NormalizeDelayMs(preferTcpTransport, learnedDelayMs);
    }
}

/// <summary>
/// Grace disconnected e detecção de caminho UDP terminal silencioso.
/// </summary>
public static class TransportRecoveryPolicy
{
    /// <summary>Grace inicial no disconnected (5s → 1.5s).</summary>
    public const int InitialGraceMs = 1_500;

    /// <summary>Teto absoluto do grace (extensões por RTP param aqui).</summary>
    public const int MaximumGraceMs = 6_000;

    /// <summary>Frequência de probe de recuperação do path terminal.</summary>
    public const int ProbeIntervalMs = 500;

    /// <summary>Atividade recente de data/input channel (~3–5 probes de 500 ms).</summary>
    public const int RecentInboundActivityMs = 1_500;

    /// <summary>Período mínimo conectado sem atividade para disparar recovery.</summary>
    public const int TerminalSilenceMs = 8_000;

    /// <summary>
    /// Activity is recent for ages 0 through 7999 ms. A negative age counts as no activity.
    /// </summary>
    public static bool HasRecentActivity(long ageMs) =>
        ageMs >= 0 && ageMs < TerminalSilenceMs;

    /// <summary>
    /// Connected enganoso: peer vê vídeo mas inbound data/input e RTP estão mortos.
    /// </summary>
    public static bool ShouldRecoverTerminal(
        long connectedAgeMs,
        long inboundDataAgeMs,
        long inboundRtpAgeMs,
        bool restartInProgress)
    {
        // The connection must have been up for at least 8 s, and no restart may be running, before
        // silence can trigger recovery.
        if (restartInProgress || connectedAgeMs < TerminalSilenceMs)
        {
            return false;
        }

        // Both data and RTP must be silent. Either one being recent keeps the connection.
        return !HasRecentActivity(inboundDataAgeMs) && !HasRecentActivity(inboundRtpAgeMs);
    }

    /// <summary>
    /// Estende o grace em disconnected enquanto RTP/data ainda indicam atividade.
    /// </summary>
    public static bool ShouldExtendGrace(
        long disconnectedElapsedMs,
        long freshestInboundAgeMs,
        bool controlChannelOpen)
    {
        // The grace extension stops at 6000 ms even while traffic is still fresh.
        if (!controlChannelOpen || disconnectedElapsedMs >= MaximumGraceMs)
        {
            return false;
        }

        // Inbound traffic aged 0 through 1500 ms inclusive extends the grace period.
        return freshestInboundAgeMs >= 0 && freshestInboundAgeMs <= RecentInboundActivityMs;
    }
}

internal sealed class TransportRouteHistoryEntry
{
    public DateTime WhenUtc { get; set; }
    public string? Protocol { get; set; }
    public int EarlyUdpFailures { get; set; }
    public DateTime? EarlyUdpFailureUtc { get; set; }
    /// <summary>Soma de falhas UDP cedo; UDP estável subtrai 1.</summary>
    public int UdpInstabilityScore { get; set; }

    /// <summary>Última alteração do score (decay de 10 min).</summary>
    public DateTime? UdpScoreUpdatedUtc { get; set; }
}
