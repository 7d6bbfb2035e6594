/*
 * Writes one log line per event, tagged with role, session id and milliseconds since construction,
 * but only when detailed telemetry is enabled.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

/// <summary>
/// Emits stable, structured evidence for objective media metrics without changing
/// session policy.
/// </summary>
internal sealed partial class SessionQualityTelemetry
{
    private readonly string _role;
    private readonly string _sessionId;
    /// <summary>
    /// Started at construction, so elapsed_ms counts from when this telemetry object was created.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();

    public SessionQualityTelemetry(string role, string sessionId)
    {
        _role = Normalize(role, "unknown");
        // The fallback passed for the session id is a new GUID in 32-hex-digit "N" form.
        _sessionId = Normalize(sessionId, Guid.NewGuid().ToString("N"));
    }

    public string SessionId => _sessionId;

    public void Event(string name, string? details = null)
    {
        // Checked before any string is built, so disabled telemetry costs no formatting.
        if (!RuntimeDiagnostics.DetailedTelemetryEnabled) return;
        var suffix = string.IsNullOrWhiteSpace(details) ? string.Empty : " " + details.Trim();
        LogHelper.Write(LogFile, FormattableString.Invariant(
            $"role={_role} session={_sessionId} elapsed_ms={_elapsed.ElapsedMilliseconds} event={Normalize(name, "event")}{suffix}"));
    }

    /// <summary>
    /// F(1234.56) gives "1234.6" whatever the current culture is.
    /// </summary>
    public static string F(double value, string format = "F1") => value.ToString(format, CultureInfo.InvariantCulture);

    private static readonly string LogFile = LogHelper.GetPath("session-quality.log");
}
