namespace NortaRel.Core;

internal sealed partial class SessionQualityTelemetry
{
    /// <summary>
    /// Makes a value safe as one key=value token: blank gives the fallback, white space becomes
    /// '_'.
    /// </summary>
    private static string Normalize(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value)) return fallback;
        return string.Join('_', value.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
    }
}
