/*
 * Holds fixed service endpoints and the STUN host and port, and builds the purchase link for a
 * device.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NortaRel.Core;

internal static class AppConfig
{
    public const string ApiBaseUrl = "https://remote-desk.example/api";
    public const string PurchaseUrl = "https://remote-desk.example/comprar";
    public const string IdentifyUrl = ApiBaseUrl + "/identify";
    public const string ValidateUrl = ApiBaseUrl + "/validate";
    public const string VersionUrl = ApiBaseUrl + "/version";
    public const string LogConnectionUrl = ApiBaseUrl + "/log-connection";
    public const string StunServer = "stun.cloudflare.com";
    public const int StunPort = 3478;

    public static string BuildPurchaseUrl(string deviceId)
    {
        var normalized = (deviceId ?? string.Empty).Trim().ToUpperInvariant();
        // Only a trimmed, upper-cased id of exactly 32 hex characters gets a device_id parameter;
        // a null, 31-character or non-hex id returns the bare purchase link.
        if (normalized.Length != 32 || normalized.Any(c => !Uri.IsHexDigit(c)))
            return PurchaseUrl;

        // Keep this value query-safe without changing the stable DeviceId format.
        return PurchaseUrl + "?device_id=" + Uri.EscapeDataString(normalized);
    }
}
