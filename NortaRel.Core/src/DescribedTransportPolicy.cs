using System.Text.Json;
using System.Text.Json.Nodes;

namespace NortaRel.Core;

/// <summary>
/// Rules for the described transport: the host's own description of its routes, a JSON object
/// whose <c>routes</c> array holds one object per route with its <c>family</c> ("udp", "tcp",
/// "relay", ...). Other fields of a route are carried along untouched.
/// </summary>
public static class DescribedTransportPolicy
{
    /// <summary>
    /// Probation escalates to another route only when recovery over the transport is still
    /// allowed and the session shows no life (no control proof, no video).
    /// </summary>
    public static bool ShouldEscalateNetworkProbation(bool transportRecoveryAllowed, bool sessionAlive)
        => transportRecoveryAllowed && !sessionAlive;

    /// <summary>
    /// The route families of a described profile joined by '+', in order and without repeats,
    /// e.g. "udp+tcp". "none" when there is no profile or it names no family.
    /// </summary>
    public static string DescribeRouteFamilies(string? profileJson)
    {
        var families = new List<string>();
        foreach (var route in ReadRoutes(profileJson))
        {
            var family = FamilyOf(route);
            if (family is not null && !families.Contains(family))
                families.Add(family);
        }
        return families.Count == 0 ? "none" : string.Join('+', families);
    }

    /// <summary>
    /// The routes array of a profile, or an empty list when the text is missing, not JSON or has
    /// no routes array.
    /// </summary>
    internal static List<JsonNode> ReadRoutes(string? profileJson)
    {
        var routes = new List<JsonNode>();
        if (string.IsNullOrWhiteSpace(profileJson))
            return routes;
        try
        {
            if (JsonNode.Parse(profileJson) is JsonObject root && root["routes"] is JsonArray array)
            {
                foreach (var route in array)
                    if (route is not null)
                        routes.Add(route);
            }
        }
        catch (JsonException)
        {
        }
        return routes;
    }

    /// <summary>The route's family in lower case, or null when it has none.</summary>
    internal static string? FamilyOf(JsonNode route)
    {
        try
        {
            var family = route["family"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(family) ? null : family.Trim().ToLowerInvariant();
        }
        catch (Exception ex) when (ex is InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
