using System.Reflection;
using Concentus.Enums;
using SIPSorcery.Media;
using NortaRel.Core;

namespace NortaRel.Media.Audio;

/// <summary>
/// Encoder OPUS do SIPSorcery vem com defaults conservadores voltados pra
/// reduzir banda, nao pra qualidade de voz de alta fidelidade.
///
/// Aqui aplicamos:
///
///   bitrate:           64kbps
///   complexity:        10
///   packet loss pct:   0%
///   inband FEC:        desligado
///   signal type:       AUTO    (o encoder decide entre voz e musica)
///   VBR:               true
/// </summary>
internal static class OpusQualityTuner
{
    private static readonly string _logFile = NortaRel.Core.LogHelper.GetPath("audioquality.log");

    public const int BITRATE_BPS = 64_000;
    public const int COMPLEXITY = 10;
    /// <summary>
    /// Telling the encoder to expect no loss fits inband FEC being switched off below.
    /// </summary>
    public const int EXPECTED_PACKET_LOSS_PCT = 0;

    private static FieldInfo? _encoderField;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <summary>
    /// Aplica o tuning no encoder opus interno do SIPSorcery AudioEncoder.
    /// Se reflection falhar (API mudou em release futura do SIPSorcery), nao trava -
    /// so loga e segue com os defaults.
    /// </summary>
    public static void TryApplyToEncoder(AudioEncoder encoder, string contextName)
    {
        // Any failure, including a setter rejecting a value, is logged and swallowed, so tuning
        // never aborts encoder setup.
        try
        {
            // The reflected field is looked up once and cached. A failed lookup leaves it null, so
            // the next call searches again.
            _encoderField ??= typeof(AudioEncoder).GetField(
                "_opusEncoder", BindingFlags.NonPublic | BindingFlags.Instance);

            if (_encoderField is null)
            {
                Log($"[{contextName}] WARN: campo _opusEncoder nao encontrado (SIPSorcery mudou API?)");
                return;
            }

            // If the field is unset or holds another type, `as` yields null and nothing is
            // applied.
            var inner = _encoderField.GetValue(encoder) as Concentus.IOpusEncoder;
            if (inner is null)
            {
                // encoder nao foi criado ainda; nada a aplicar.
                return;
            }

            Apply(inner);

            Log($"[{contextName}] OPUS tuning APPLIED: bitrate={BITRATE_BPS/1000}kbps " +
                $"complexity={COMPLEXITY} fec={EXPECTED_PACKET_LOSS_PCT}% signal=AUTO vbr=true");
        }
        catch (Exception ex)
        {
            // SIPSorcery pode mudar a API interna em release futura. Nunca trava.
            Log($"[{contextName}] WARN: erro aplicando tuning: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Sets the tuning above on an Opus encoder.</summary>
    internal static void Apply(Concentus.IOpusEncoder inner)
    {
        // These setters act on the live encoder instance, so every packet it encodes
        // afterwards uses these values.
        inner.Bitrate = BITRATE_BPS;
        inner.Complexity = COMPLEXITY;
        inner.PacketLossPercent = EXPECTED_PACKET_LOSS_PCT;
        inner.SignalType = OpusSignal.OPUS_SIGNAL_AUTO;
        inner.UseInbandFEC = false;
        inner.UseVBR = true;
    }
}
