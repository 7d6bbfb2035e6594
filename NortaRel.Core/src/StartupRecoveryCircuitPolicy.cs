namespace NortaRel.Core;

/// <summary>
/// Circuito de reconexões silenciosas da abertura de sessão: só sessões estabelecidas
/// reconectam. A primeira reconexão é livre; as seguintes, até o limite, exigem canal de
/// controle aberto há pelo menos 10 s e controle e RTP de entrada parados.
/// </summary>
public static class StartupRecoveryCircuitPolicy
{
    public const int MaxSilentReconnects = 6;

    public static bool CanReconnect(int reconnectsUsed, StartupVideoRecoverySample sample)
    {
        // An unestablished session never reconnects, not even the first time.
        if (!sample.Established) return false;

        // The first reconnect skips the age and freshness checks.
        if (reconnectsUsed < 1) return true;

        // An open time later than the elapsed time counts as age 0. Example: 25000-12000 gives
        // 13000, which passes the 10 s check.
        var controlAge = Math.Max(0L, sample.AttemptElapsedMs - sample.ControlChannelOpenedMs);
        // A negative age means no data and counts as not fresh. The limits are inclusive: 8 s for
        // control and 5 s for RTP.
        var inboundControlFresh = sample.InboundControlAgeMs >= 0 && sample.InboundControlAgeMs <= 8_000;
        var inboundRtpFresh = sample.InboundRtpAgeMs >= 0 && sample.InboundRtpAgeMs <= 5_000;

        // Reconecta apenas quando nem o controle nem o RTP de entrada estão frescos.
        return sample.Established
            && controlAge >= 10_000
            && !inboundControlFresh
            && !inboundRtpFresh
            && reconnectsUsed < MaxSilentReconnects;
    }
}
