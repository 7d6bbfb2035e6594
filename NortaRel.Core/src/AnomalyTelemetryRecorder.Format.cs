namespace NortaRel.Core;

internal static partial class AnomalyTelemetryRecorder
{
    /// <summary>
    /// A category, trigger or session as one log token: blank gives "unknown", white space and '='
    /// become '_', and the token is capped at 64 characters.
    /// </summary>
    private static string Safe(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        var chars = value.Trim().ToCharArray();
        for (int i = 0; i < chars.Length; i++)
            if (char.IsWhiteSpace(chars[i]) || chars[i] == '=') chars[i] = '_';
        return chars.Length <= 64 ? new string(chars) : new string(chars, 0, 64);
    }
}
