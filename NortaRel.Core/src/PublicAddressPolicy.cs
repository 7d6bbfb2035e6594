using System.Net;

namespace NortaRel.Core;

/// <summary>
/// Decides whether an address gathered from a *third-party* source (a public
/// IP-echo service) is safe to put on the wire.
///
/// Pure so it can be measured without sockets, HTTP or a VPN interface.
/// </summary>
public static class PublicAddressPolicy
{
    /// <summary>
    /// True for an address that is worth advertising: a parsable address that
    /// is not loopback, unspecified, IPv6 link-local, site-local or unique-local,
    /// nor IPv4 private (RFC1918), CGNAT (RFC 6598, which also covers Tailscale)
    /// or link-local.
    /// </summary>
    public static bool IsAnnounceablePublicIp(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Surrounding whitespace is tolerated when parsing, but SanitizeForAnnounce returns the
        // original text, untrimmed.
        if (!IPAddress.TryParse(text.Trim(), out var address))
        {
            return false;
        }

        if (IPAddress.IsLoopback(address))
        {
            return false;
        }

        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        // IPv6 addresses are settled entirely in this branch; only IPv4 continues past it.
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal)
            {
                return false;
            }

            // ULA fc00::/7 is not globally routable.
            return (address.GetAddressBytes()[0] & 0xFE) != 0xFC;
        }

        // Any family other than IPv4 or IPv6 is never advertised.
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return false;
        }

        var b = address.GetAddressBytes();
        return b[0] switch
        {
            10 => false,                                            // RFC1918
            100 when b[1] is >= 64 and <= 127 => false,             // RFC6598 CGNAT, Tailscale
            127 => false,
            169 when b[1] == 254 => false,                          // link-local
            172 when b[1] is >= 16 and <= 31 => false,              // RFC1918
            192 when b[1] == 168 => false,                          // RFC1918
            _ => true,
        };
    }

    /// <summary>
    /// Sanitize a third-party response before it becomes the advertised
    /// address. Returns the text unchanged when it is an announceable public
    /// address, otherwise null.
    /// </summary>
    public static string? SanitizeForAnnounce(string? text) =>
        IsAnnounceablePublicIp(text) ? text : null;
}
