using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Filters and re-ranks the ICE candidates written in an SDP. The connection is P2P only, so a
/// relay (TURN) candidate never leaves or enters this side. Host candidates on addresses that rarely
/// carry a working path (link-local, Teredo, 6to4, IPv6 site-local) stay in the SDP but lose their
/// local preference (RFC 8421), the host on the active IPv4 route gets the top local preference,
/// and the peer's learned address family gets a small nudge: the same rules PeerService applies to
/// trickled candidates.
/// </summary>
internal static class SdpCandidateFilter
{
    private const string CandidatePrefix = "a=candidate:";

    /// <summary>
    /// True for a candidate line ("candidate:..." or "a=candidate:...") whose type is relay.
    /// </summary>
    internal static bool IsRelayCandidate(string? candidate)
    {
        if (string.IsNullOrEmpty(candidate)) return false;
        var parts = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < parts.Length; i++)
        {
            if (string.Equals(parts[i], "typ", StringComparison.Ordinal))
                return string.Equals(parts[i + 1], "relay", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>169.254.0.0/16 (APIPA): no router forwards it.</summary>
    internal static bool IsIPv4LinkLocal(IPAddress ip)
    {
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        var b = ip.GetAddressBytes();
        return b[0] == 169 && b[1] == 254;
    }

    /// <summary>
    /// Addresses that seldom reach a remote peer: IPv4 and IPv6 link-local, IPv6 site-local,
    /// Teredo (2001::/32) and 6to4 (2002::/16) tunnel addresses.
    /// </summary>
    internal static bool IsUnreliableHostAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (ip.AddressFamily == AddressFamily.InterNetwork)
            return IsIPv4LinkLocal(ip);
        if (ip.AddressFamily != AddressFamily.InterNetworkV6) return false;
        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Teredo) return true;
        var b = ip.GetAddressBytes();
        return b[0] == 0x20 && b[1] == 0x02;
    }

    /// <summary>
    /// Removes every relay candidate line from a remote SDP before it is applied.
    /// </summary>
    internal static string EnforceP2pOnly(string sdp, Action<string>? log)
    {
        if (string.IsNullOrEmpty(sdp)) return sdp;
        var lines = SplitLines(sdp);
        var kept = new List<string>(lines.Count);
        int dropped = 0;
        foreach (var line in lines)
        {
            if (line.StartsWith(CandidatePrefix, StringComparison.Ordinal) && IsRelayCandidate(line))
            {
                dropped++;
                continue;
            }
            kept.Add(line);
        }
        if (dropped > 0)
            log?.Invoke($"SDP: {dropped} candidato(s) relay removido(s) (politica P2P-only)");
        return JoinLines(kept, sdp);
    }

    /// <summary>
    /// Prepares the local SDP before it is posted: relay candidates are removed, unreliable host
    /// addresses lose their local preference, a host on <paramref name="preferredLocalIPv4"/> gets
    /// the top local preference (0xFFFF), and any other candidate of
    /// <paramref name="learnedFamily"/> gains 1024 local preference, capped at 0xFFFE.
    /// </summary>
    internal static string Apply(
        string sdp,
        Action<string>? log,
        IReadOnlyCollection<IPAddress>? preferredLocalIPv4,
        AddressFamily? learnedFamily)
    {
        if (string.IsNullOrEmpty(sdp)) return sdp;
        var lines = SplitLines(sdp);
        var kept = new List<string>(lines.Count);
        int relays = 0, lowered = 0, raised = 0, nudged = 0;
        foreach (var line in lines)
        {
            if (!line.StartsWith(CandidatePrefix, StringComparison.Ordinal))
            {
                kept.Add(line);
                continue;
            }
            if (IsRelayCandidate(line))
            {
                relays++;
                continue;
            }

            // candidate:<foundation> <component> <transport> <priority> <address> <port> typ <type>
            var parts = line.Split(' ');
            if (parts.Length < 8
                || !uint.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out uint priority)
                || !IPAddress.TryParse(parts[4], out var ip))
            {
                kept.Add(line);
                continue;
            }

            bool host = string.Equals(parts[7], "host", StringComparison.Ordinal);
            var (rule, updated) = Rank(priority, host, ip, preferredLocalIPv4, learnedFamily);
            if (updated != priority)
            {
                if (rule == RankRule.Unreliable) lowered++;
                else if (rule == RankRule.Route) raised++;
                else nudged++;
                parts[3] = updated.ToString(CultureInfo.InvariantCulture);
                kept.Add(string.Join(' ', parts));
            }
            else
            {
                kept.Add(line);
            }
        }
        if (relays + lowered + raised + nudged > 0)
            log?.Invoke($"SDP local: relay_removed={relays} unreliable_lowered={lowered} route_raised={raised} family_nudged={nudged}");
        return JoinLines(kept, sdp);
    }

    /// <summary>Which ranking rule a local candidate fell under.</summary>
    internal enum RankRule
    {
        None,
        Unreliable,
        Route,
        Family,
    }

    /// <summary>
    /// The ranking rules for one local candidate, the first that matches: a host on an unreliable
    /// address loses its local preference (RFC 8421), a host on <paramref name="preferredLocalIPv4"/>
    /// gets the top one (0xFFFF), and any candidate of <paramref name="learnedFamily"/> gains 1024,
    /// capped at 0xFFFE so it never ties the route's host. Returns the rule and the priority it
    /// gives, which may equal the one passed in.
    /// </summary>
    internal static (RankRule Rule, uint Priority) Rank(
        uint priority, bool host, IPAddress ip, IReadOnlyCollection<IPAddress>? preferredLocalIPv4, AddressFamily? learnedFamily)
    {
        uint hi = priority & 0xFF000000u, lo = priority & 0xFFu;
        if (host && IsUnreliableHostAddress(ip))
            return (RankRule.Unreliable, hi | lo);
        if (host && preferredLocalIPv4 != null && preferredLocalIPv4.Contains(ip))
            return (RankRule.Route, hi | 0xFFFF00u | lo);
        if (learnedFamily is { } family && ip.AddressFamily == family)
            return (RankRule.Family, hi | (Math.Min(0xFFFEu, ((priority >> 8) & 0xFFFFu) + 1024u) << 8) | lo);
        return (RankRule.None, priority);
    }

    private static List<string> SplitLines(string sdp)
    {
        var lines = new List<string>(sdp.Split('\n'));
        for (int i = 0; i < lines.Count; i++)
            lines[i] = lines[i].TrimEnd('\r');
        // A trailing newline leaves one empty element; it is put back by JoinLines.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private static string JoinLines(List<string> lines, string original)
    {
        string eol = original.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var sb = new StringBuilder(original.Length);
        foreach (var line in lines) sb.Append(line).Append(eol);
        return sb.ToString();
    }
}
