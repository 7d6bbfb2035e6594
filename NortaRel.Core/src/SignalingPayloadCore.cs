using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace NortaRel.Core;

/// <summary>
/// Constrói payloads de sinalização entre viewer e host: busy, connection_end,
/// heartbeat e o report de ICE type do viewer.
/// </summary>
public static class SignalingPayloadCore
{
    /// <summary>
    /// Anchored match of three groups of three digits. Without RegexOptions.ECMAScript, \d also
    /// accepts non-ASCII decimal digits.
    /// </summary>
    private static readonly Regex PeerIdPattern = new(@"^\d{3}-\d{3}-\d{3}$", RegexOptions.CultureInvariant);

    /// <summary>ID de dispositivo no formato 000-000-000.</summary>
    public static bool IsDeviceId(string? value) => !string.IsNullOrWhiteSpace(value) && PeerIdPattern.IsMatch(value);

    /// <summary>payload busy do viewer: quem está em conexão reage por UUID; viewers antigos continuam por ID.</summary>
    public static IReadOnlyDictionary<string, object?> Busy(bool busy, string ownerId, string fromId, string toId, string connUuid, int generation)
    {
        // All four ids are always present, even when null. Only uuid and generation are optional.
        var target = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["busy"] = busy,
            ["owner_id"] = ownerId,
            ["from_id"] = fromId,
            ["to_id"] = toId
        };
        if (!string.IsNullOrEmpty(connUuid)) target["conn_uuid"] = connUuid;
        // Generation 0 or below is omitted. Here it is a boxed int, while the other payloads send
        // it as invariant text.
        if (generation > 0) target["generation"] = generation;
        return target;
    }

    /// <summary>
    /// payload connection_end/disconnect do viewer. Com conn_uuid envia o UUID e a geração;
    /// sem ele, a rota vai por from_id/to_id.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ConnectionEnd(string connUuid, string fromId, string toId, int generation = 0)
    {
        var target = new Dictionary<string, string>(StringComparer.Ordinal);
        // With a uuid, from_id and to_id are left out entirely. Generation is sent only alongside
        // a uuid.
        if (!string.IsNullOrEmpty(connUuid))
        {
            target["conn_uuid"] = connUuid;
            if (generation > 0) target["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            target["from_id"] = fromId;
            target["to_id"] = toId;
        }
        return target;
    }

    /// <summary>payload mínimo do heartbeat viewer→host (apenas routing).</summary>
    public static IReadOnlyDictionary<string, string> Heartbeat(string connUuid, string fromId, string toId, int generation = 0)
    {
        // fromId is always the routing key, so it must be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(fromId);
        var target = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(connUuid))
        {
            target["conn_uuid"] = connUuid;
        }
        // Unlike ConnectionEnd, generation is sent even without a uuid.
        if (generation > 0) target["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        target["from_id"] = fromId; // viewer id = routing primary
        // to_id is included only when it matches the 000-000-000 form; anything else is silently
        // dropped.
        if (IsDeviceId(toId)) target["to_id"] = toId;
        return target;
    }

    /// <summary>
    /// Report de ICE type que o viewer manda ao host:
    /// chaves canônicas ice_type/protocol/family no topo.
    /// </summary>
    public static IReadOnlyDictionary<string, string> IceTypeReport(
        string connUuid,
        string fromId,
        string iceType,
        int generation = 0,
        string? protocol = null,
        string? family = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(fromId);
        // ice_type is always sent, so it must be non-empty.
        ArgumentException.ThrowIfNullOrEmpty(iceType);
        var target = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(connUuid))
        {
            target["conn_uuid"] = connUuid;
            if (generation > 0) target["generation"] = generation.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // from_id is included only when there is no uuid to route by.
            target["from_id"] = fromId;
        }
        target["ice_type"] = iceType;
        // Empty or null protocol and family are omitted rather than sent blank.
        if (!string.IsNullOrEmpty(protocol)) target["protocol"] = protocol;
        if (!string.IsNullOrEmpty(family)) target["family"] = family;
        return target;
    }
}
