using System.Text.Json.Nodes;

namespace NortaRel.Core;

/// <summary>
/// Builds the described profile to fall back to when the route in use fails its probation.
/// </summary>
public static class DescribedTransportFallbackCoordinator
{
    /// <summary>
    /// The described profile without the routes of the family now in use, so the next attempt
    /// takes another one. Null when there is no profile, the family in use is unknown, it has no
    /// route in the profile, or no other route is left.
    /// </summary>
    public static string? BuildAlternateProfile(string? profileJson, string? connectionType)
    {
        var current = ConnectionFamily(connectionType);
        if (current is null)
            return null;
        var routes = DescribedTransportPolicy.ReadRoutes(profileJson);
        var kept = routes.Where(r => DescribedTransportPolicy.FamilyOf(r) != current).ToList();
        if (kept.Count == routes.Count || kept.Count == 0)
            return null;

        var alternate = new JsonArray();
        foreach (var route in kept)
            alternate.Add(route.DeepClone());
        var root = (JsonObject)JsonNode.Parse(profileJson!)!;
        root["routes"] = alternate;
        return root.ToJsonString();
    }

    /// <summary>
    /// The route family a connection type names: relay, then tcp, then udp, matched in its text
    /// (e.g. "Relay (UDP)" is relay, "Direto (UDP)" is udp). Null when it names none.
    /// </summary>
    private static string? ConnectionFamily(string? connectionType)
    {
        if (string.IsNullOrWhiteSpace(connectionType))
            return null;
        if (connectionType.Contains("relay", StringComparison.OrdinalIgnoreCase))
            return "relay";
        if (connectionType.Contains("tcp", StringComparison.OrdinalIgnoreCase))
            return "tcp";
        if (connectionType.Contains("udp", StringComparison.OrdinalIgnoreCase))
            return "udp";
        return null;
    }
}
