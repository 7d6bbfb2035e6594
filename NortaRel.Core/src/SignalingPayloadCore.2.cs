using System.Globalization;
using System.Text.RegularExpressions;

namespace NortaRel.Core;

/// <summary>NortaRel.Core.SignalingPayloadCore — byte-identical signaling JSON shapes.</summary>
public static class SignalingPayloadCore
{
    // Device ids are non-empty and exactly `000-000-000`
    // (three digits, hyphen, three digits, hyphen, three digits). Reserved /
    // sentinel peers (`__api__`, `__registry__`, `__notify__`, …) are rejected.
    private static readonly Regex PeerIdPattern = new(@"^\d{3}-\d{3}-\d{3}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// A null, empty or whitespace value is never a device id; only the exact nine-digit hyphenated
    /// shape passes, so reserved sentinel names fail here.
    /// </summary>
    public static bool IsDeviceId(string? value) =>
        !string.IsNullOrWhiteSpace(value) && PeerIdPattern.IsMatch(value);

    /// <summary>
    /// to_id is dropped unless it is a device id, so a sentinel or malformed target never reaches
    /// the payload; generation is written only when positive.
    /// </summary>
    public static IReadOnlyDictionary<string, string> Heartbeat(string? connUuid, string fromId, string? toId, int generation = 0)
    {
        ArgumentException.ThrowIfNullOrEmpty(fromId);
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(connUuid)) p["conn_uuid"] = connUuid;
        if (generation > 0)
            p["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        p["from_id"] = fromId;
        if (IsDeviceId(toId)) p["to_id"] = toId!;
        return p;
    }

    /// <summary>
    /// Post-connect end/renegotiate notice. When ConnUuid is empty, falls back
    /// to from_id/to_id. Generation guards against end/renegotiate notices that
    /// belong to a prior session (reconnect race).
    /// </summary>
    public static IReadOnlyDictionary<string, string> ConnectionEnd(string? connUuid, string fromId, string toId, int generation = 0)
    {
        // With a connection id the peer pair is omitted entirely; generation travels only
        // alongside conn_uuid, since without one there is no session to scope it to.
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(connUuid))
        {
            p["conn_uuid"] = connUuid;
            if (generation > 0)
                p["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // Neither id is validated here, unlike Heartbeat, so callers must pass the pair they
            // want echoed.
            p["from_id"] = fromId;
            p["to_id"] = toId;
        }
        return p;
    }

    /// <summary>
    /// Same conn_uuid-or-from_id choice as ConnectionEnd; protocol and family appear only when
    /// non-empty.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IceTypeReport(string? connUuid, string fromId, string iceType, int generation = 0, string? protocol = null, string? family = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(fromId);
        ArgumentException.ThrowIfNullOrEmpty(iceType);
        var p = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(connUuid))
        {
            p["conn_uuid"] = connUuid;
            if (generation > 0)
                p["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            p["from_id"] = fromId;
        }
        p["ice_type"] = iceType;
        if (!string.IsNullOrEmpty(protocol)) p["protocol"] = protocol!;
        if (!string.IsNullOrEmpty(family)) p["family"] = family!;
        return p;
    }
}
