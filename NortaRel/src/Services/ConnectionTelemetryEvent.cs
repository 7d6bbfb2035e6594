/*
 * Defines an immutable record describing one connection telemetry event. Each property is
 * serialized by System.Text.Json under a fixed snake_case key, such as session_id or occurred_at,
 * so the JSON keys stay the same even if the C# property names change.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text.Json;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Being a positional record, equality compares every property, and Fields is compared with the
/// dictionary's own Equals.
/// </summary>
internal sealed record ConnectionTelemetryEvent(
    [property: System.Text.Json.Serialization.JsonPropertyName("session_id")] string SessionId,
    [property: System.Text.Json.Serialization.JsonPropertyName("trace_id")] string TraceId,
    [property: System.Text.Json.Serialization.JsonPropertyName("role")] string Role,
    [property: System.Text.Json.Serialization.JsonPropertyName("remote_peer_id")] string RemotePeerId,
    [property: System.Text.Json.Serialization.JsonPropertyName("epoch")] int Epoch,
    [property: System.Text.Json.Serialization.JsonPropertyName("sequence")] int Sequence,
    [property: System.Text.Json.Serialization.JsonPropertyName("event")] string Event,
    [property: System.Text.Json.Serialization.JsonPropertyName("app_version")] string AppVersion,
    [property: System.Text.Json.Serialization.JsonPropertyName("elapsed_ms")] long ElapsedMs,
    [property: System.Text.Json.Serialization.JsonPropertyName("occurred_at")] DateTimeOffset OccurredAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("fields")] IReadOnlyDictionary<string, string> Fields);
