namespace NortaRel.Core;

/// <summary>
/// Decides how a Wi-Fi segment is assembled for mobile-NAT preparation.
/// </summary>
public static class NetworkFingerprintPolicy
{
    /// <summary>
    /// Prefers a freshly queried segment, falls back to persisted identity,
    /// then to an empty segment.
    /// </summary>
    public static string ResolveWifiSegment(string? queried, string? lastKnown) => queried ?? lastKnown ?? string.Empty;
}
