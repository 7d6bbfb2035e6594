namespace NortaRel.Services;

/// <summary>
/// The app version a peer reported, cleaned for version gates: trimmed, without a leading "v";
/// null when blank or not a dotted number.
/// </summary>
internal static class PeerAppVersion
{
    public static string? Normalize(string? version)
    {
        var text = (version ?? "").Trim();
        if (text.StartsWith('v') || text.StartsWith('V')) text = text[1..].Trim();
        if (text.Length == 0) return null;
        // Only a readable version sorts above a missing one.
        return NortaRel.Core.VersionComparer.Compare(text, null) > 0 ? text : null;
    }
}
