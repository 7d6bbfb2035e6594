/*
 * Derives network identifiers: the Wi-Fi segment, taken from the queried value or else the last
 * known one, and an uppercase hex SHA-256 digest over six transport fields.
 */
using System.Security.Cryptography;
using System.Text;

namespace NortaRel.Core;

public static class NetworkFingerprintPolicy
{
    public static string ResolveWifiSegment(string? queried, string? lastKnown)
        => queried ?? lastKnown ?? string.Empty;

    public static string TransportContext(
        string localRoute, string remotePublicIp, string remoteLocalIp,
        string remoteNatType, string remoteMapping, string remoteFiltering)
    {
        string[] parts = [
            localRoute ?? "", remotePublicIp ?? "", remoteLocalIp ?? "",
            remoteNatType ?? "", remoteMapping ?? "", remoteFiltering ?? ""
        ];
        // Newline separators keep fields apart, so ("ab","c") and ("a","bc") produce different
        // digests.
        string canonical = string.Join("\n", parts);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
    }
}
