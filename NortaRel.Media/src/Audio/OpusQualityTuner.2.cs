using System.Reflection;

using SIPSorcery.Media;

using NortaRel.Core;

namespace NortaRel.Media.Audio;

/// <summary>
/// Aplica ajustes específicos no encoder Opus da SIPSorcery.
///
/// - SignalType AUTO (-1000): para de assumir "é voz", detecta dinamicamente.
///
/// Wrapper only: lê/escreve reflection no campo privado _opusEncoder once + cache.
/// </summary>
internal static class OpusQualityTuner
{
    private static readonly string _logFile = LogHelper.GetPath("audioquality.log");
    private static FieldInfo? _encoderField;

    public const int BITRATE_BPS = 64000;
    public const int COMPLEXITY = 10;
    public const int EXPECTED_PACKET_LOSS_PCT = 0;

    /// <summary>
    /// Aplica defaults do projeto no encoder SIPSorcery dado.
    /// </summary>
    public static void TryApplyToEncoder(AudioEncoder encoder, string contextName)
    {
        try
        {
            // The field lookup runs once and is cached; concurrent first calls can both run it,
            // but they find the same field.
            _encoderField ??= typeof(AudioEncoder).GetField(
                "_opusEncoder",
                BindingFlags.NonPublic | BindingFlags.Instance);

            if (_encoderField is null)
            {
                Log($"[{contextName}] WARN: campo _opusEncoder nao encontrado " +
                    "(SIPSorcery mudou API?)");
                return;
            }

            // A null field value or an encoder that is not Concentus leaves SIPSorcery's own
            // settings in place.
            if (_encoderField.GetValue(encoder) is not Concentus.IOpusEncoder concentusEncoder)
            {
                return; // sem encoder Opus disponível — fica em defaults
            }

            concentusEncoder.Bitrate = BITRATE_BPS;
            concentusEncoder.Complexity = COMPLEXITY;
            concentusEncoder.PacketLossPercent = EXPECTED_PACKET_LOSS_PCT;
            // AUTO lets the encoder detect speech or music per frame instead of assuming voice.
            concentusEncoder.SignalType = Concentus.Enums.OpusSignal.OPUS_SIGNAL_AUTO;
            // In-band FEC is off, matching the expected packet loss of zero.
            concentusEncoder.UseInbandFEC = false;
            concentusEncoder.UseVBR = true;

            Log($"[{contextName}] OPUS tuning APPLIED: " +
                $"bitrate={BITRATE_BPS / 1000}kbps complexity={COMPLEXITY} " +
                $"fec={EXPECTED_PACKET_LOSS_PCT}% signal=AUTO vbr=true");
        }
        catch (Exception ex)
        {
            Log($"[{contextName}] WARN: erro aplicando tuning: " +
                ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void Log(string message)
    {
        LogHelper.Write(_logFile, message);
    }
}
