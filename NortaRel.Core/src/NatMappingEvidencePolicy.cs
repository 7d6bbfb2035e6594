namespace NortaRel.Core;

public static class NatMappingEvidencePolicy
{
    /// <summary>
    /// RFC 5780 mapping and filtering probes are distinct. A symmetric verdict
    /// with endpoint-independent (or no) mapping is therefore treated as a cone NAT.
    /// </summary>
    public static string EffectiveNatType(string? simpleNatType, string? mapping)
    {
        // Null counts as empty. The result keeps the caller's casing, except for the "Cone"
        // literal.
        string basic = (simpleNatType ?? string.Empty).Trim();
        if (basic.Equals("Symmetric", StringComparison.OrdinalIgnoreCase) &&
            (Is(mapping, "EndpointIndependent") || Is(mapping, "NotNatted")))
            return "Cone";
        // A Symmetric verdict with EndpointDependent, unknown or other mapping stays Symmetric;
        // other verdicts return trimmed.
        return basic;
    }

    public static bool IsSymmetric(string? simpleNatType, string? mapping)
        => EffectiveNatType(simpleNatType, mapping)
            .Equals("Symmetric", StringComparison.OrdinalIgnoreCase);

    private static bool Is(string? actual, string expected)
        => string.Equals((actual ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
