/*
 * Combines both peers' NAT probe results with any transport preference already held, and returns a
 * TCP preference, a hedge delay, an IP family and a reason tag. The existing values are normalized
 * first. Then UDP blocking on either side, or a symmetric local NAT, forces TCP. Port-dependent
 * mapping or restricted filtering only shortens the hedge delay. Last, a public IPv6 address on
 * both sides fills an empty family.
 */
namespace NortaRel.Core;

public static class P2pNetcheckRacePolicy
{
    public readonly record struct Decision(
        bool PreferTcp,
        int HedgeDelayMs,
        string PreferredFamily,
        string Reason);

    public static Decision Decide(
        string localNatType,
        string localMapping,
        string localFiltering,
        bool localHasPublicIpv6,
        string remoteNatType,
        string remoteMapping,
        string remoteFiltering,
        bool remoteHasPublicIpv6,
        bool existingPreferTcp,
        int existingHedgeDelayMs,
        string existingPreferredFamily)
    {
        // An existing TCP preference means no delay. A negative delay counts as unset and takes
        // the default, so -1 becomes DefaultDelayMs. Any other value is clamped between the
        // aggressive and default delays.
        var hedgeMs = existingPreferTcp ? 0 :
            existingHedgeDelayMs < 0 ? AdaptiveTransportHedgePolicy.DefaultDelayMs : Math.Clamp(existingHedgeDelayMs, AdaptiveTransportHedgePolicy.AggressiveDelayMs, AdaptiveTransportHedgePolicy.DefaultDelayMs);
        var family = NormalizeFamily(existingPreferredFamily);
        var preferTcp = existingPreferTcp;
        // "normal" is the marker that the IPv6 step checks before it decides whether to append a
        // suffix.
        var reason = existingPreferTcp ? "existing_tcp_evidence" : "normal";

        var localUdpBlocked = Is(localNatType, "UdpBlocked");
        var remoteUdpBlocked = Is(remoteNatType, "UdpBlocked");
        var localSymmetric = Is(localNatType, "Symmetric");
        // UDP blocking is checked before the symmetric case, so its reason tag wins when both
        // apply.
        if (localUdpBlocked || remoteUdpBlocked)
        {
            preferTcp = true;
            hedgeMs = 0;
            // A UDP block on both sides gives "udp_blocked_both"; otherwise the tag names the one
            // side that is blocked.
            reason = localUdpBlocked && remoteUdpBlocked ? "udp_blocked_both" :
                localUdpBlocked ? "udp_blocked_local" : "udp_blocked_remote";
        }
        else if (localSymmetric)
        {
            preferTcp = true;
            hedgeMs = 0;
            reason = "symmetric_local";
        }
        else if (!preferTcp)
        {
            // Mapping and filtering accept the same two values, AddressDependent and
            // AddressAndPortDependent, and either peer can trigger each one.
            var hardMapping = IsPortDependentMapping(localMapping) || IsPortDependentMapping(remoteMapping);
            var restrictedFiltering = IsRestrictedFiltering(localFiltering) || IsRestrictedFiltering(remoteFiltering);
            if (hardMapping || restrictedFiltering)
            {
                // This branch does not force TCP. It only lowers the delay to at most the
                // aggressive value, and it leaves the delay alone if it is already lower.
                hedgeMs = Math.Min(hedgeMs, AdaptiveTransportHedgePolicy.AggressiveDelayMs);
                reason = hardMapping && restrictedFiltering ? "hard_mapping_and_filtering" :
                    hardMapping ? "port_dependent_mapping" : "restricted_filtering";
            }
        }

        // This step runs only if the incoming family was not "ipv4" or "ipv6". It appends to the
        // earlier reason, so "symmetric_local" becomes "symmetric_local_dual_stack_ipv6".
        if (string.IsNullOrEmpty(family) && localHasPublicIpv6 && remoteHasPublicIpv6)
        {
            family = "ipv6";
            reason = reason == "normal" ? "dual_stack_ipv6" : reason + "_dual_stack_ipv6";
        }

        return new Decision(preferTcp, hedgeMs, family, reason);
    }

    private static bool IsPortDependentMapping(string value)
        => Is(value, "AddressDependent") || Is(value, "AddressAndPortDependent");

    private static bool IsRestrictedFiltering(string value)
        => Is(value, "AddressDependent") || Is(value, "AddressAndPortDependent");

    /// <summary>
    /// Null is read as empty and the value is trimmed and compared without case, so " udpblocked "
    /// matches "UdpBlocked".
    /// </summary>
    private static bool Is(string value, string expected)
        => string.Equals((value ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any value other than ipv4 or ipv6, in any case, becomes empty, and that leaves the family
    /// open for the IPv6 step.
    /// </summary>
    private static string NormalizeFamily(string family)
    {
        var normalized = (family ?? string.Empty).Trim();
        return normalized.Equals("ipv4", StringComparison.OrdinalIgnoreCase) ? "ipv4" :
            normalized.Equals("ipv6", StringComparison.OrdinalIgnoreCase) ? "ipv6" : string.Empty;
    }
}
