/*
 * Converts raw integer masks into fallback component sets, names them for display, and chooses
 * which components to fall back when the runtime stalls. FromWire and Describe both go through
 * Normalize, so bits above the low four never reach callers.
 */
namespace NortaRel.Core;

/// <summary>Normalização e descrição dos componentes do fallback por sessão de vídeo.</summary>
public static class SessionVideoFallbackProfile
{
    /// <summary>
    /// Only the four low bits survive, so a wire value with higher bits set loses them silently.
    /// </summary>
    public static SessionVideoFallbackComponents Normalize(int raw) => (SessionVideoFallbackComponents)(raw & 0b1111);
    public static bool Includes(SessionVideoFallbackComponents value, SessionVideoFallbackComponents component) => (value & component) == component;
    public static SessionVideoFallbackComponents FromWire(int? raw)
    {
        if (raw is not { } value) return SessionVideoFallbackComponents.All;
        var normalized = Normalize(value);
        // An absent value, or one whose low four bits are all zero (for example 16), yields All
        // rather than None, so the wire cannot request an empty fallback.
        return normalized == SessionVideoFallbackComponents.None ? SessionVideoFallbackComponents.All : normalized;
    }
    /// <summary>
    /// None and All get fixed words; any other mix lists its components in a fixed order joined by
    /// '+', so Decoder|Presenter reads "decoder+presenter".
    /// </summary>
    public static string Describe(SessionVideoFallbackComponents value)
    {
        value = Normalize((int)value);
        if (value == SessionVideoFallbackComponents.None) return "none";
        if (value == SessionVideoFallbackComponents.All) return "all";
        var parts = new List<string>(4);
        if (Includes(value, SessionVideoFallbackComponents.Capture)) parts.Add("capture");
        if (Includes(value, SessionVideoFallbackComponents.Transport)) parts.Add("transport");
        if (Includes(value, SessionVideoFallbackComponents.Decoder)) parts.Add("decoder");
        if (Includes(value, SessionVideoFallbackComponents.Presenter)) parts.Add("presenter");
        return string.Join('+', parts);
    }
    /// <summary>
    /// Active RTP wins over controlFresh. When RTP flows only decoder and presenter fall back, when
    /// only control is fresh only capture does, and with neither every component does.
    /// </summary>
    public static SessionVideoFallbackComponents ForRuntimeStall(bool activeRtp, bool controlFresh)
    {
        if (activeRtp) return SessionVideoFallbackComponents.Decoder | SessionVideoFallbackComponents.Presenter;
        if (controlFresh) return SessionVideoFallbackComponents.Capture;
        return SessionVideoFallbackComponents.All;
    }
}
