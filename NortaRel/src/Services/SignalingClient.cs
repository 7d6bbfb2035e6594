using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// The viewer's invite to the host over the signaling server: once the offer is posted, the
/// host is told where to fetch it. The payload (the key the offer was posted under) is cut into
/// commands no larger than one signaling record, each a POST to
/// <c>/invite/{host}</c> under <see cref="HttpSignaling.BaseUrl"/> (where the host's invite wait
/// reads) carrying the caller's signaling id (from_id, the offer's key), its peer id, the logical
/// session (conn_uuid) with its generation and TCP punch attempt, and the chunk's place, so the
/// host can join them.
/// </summary>
internal static class SignalingClient
{
    /// <summary>Characters per command; every chunk stays far below the server's record size.</summary>
    internal const int ChunkChars = 8 * 1024;

    private static readonly HttpClient _http = ResilientHttp.Create(TimeSpan.FromSeconds(10));
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    internal sealed record Command(string ToId, string FromId, string FromUuid, string ConnId, int Generation, int PunchAttempt, int Index, int Count, string Payload);

    /// <summary>
    /// Outcome of one command: whether the server took it, and whether it reported the host's
    /// invite waiter as live (host_listening; null when it did not say).
    /// </summary>
    internal sealed record SendResult(bool Accepted, bool? HostListening);

    /// <summary>
    /// Cuts <paramref name="payload"/> into invite commands from <paramref name="fromUuid"/> (this
    /// PC) to <paramref name="toId"/>, sent as signaling id <paramref name="connId"/> (the key the
    /// offer was posted under). conn_uuid is <paramref name="sessionUuid"/>, the logical session
    /// both sides report to the directory (<paramref name="connId"/> when none is given); the host
    /// takes it, <paramref name="generation"/> and <paramref name="punchAttempt"/> from the invite.
    /// An empty payload still gives one command.
    /// </summary>
    public static Task<IReadOnlyList<Command>> ChunkSdpAsync(string payload, string fromUuid, string toId, string connId,
        string? sessionUuid = null, int generation = 0, int punchAttempt = 0)
    {
        payload ??= "";
        int count = Math.Max(1, (payload.Length + ChunkChars - 1) / ChunkChars);
        var commands = new List<Command>(count);
        for (int i = 0; i < count; i++)
        {
            int start = i * ChunkChars;
            var piece = start < payload.Length ? payload.Substring(start, Math.Min(ChunkChars, payload.Length - start)) : "";
            commands.Add(new Command(toId, connId, fromUuid, sessionUuid ?? connId, generation, punchAttempt, i, count, piece));
        }
        return Task.FromResult<IReadOnlyList<Command>>(commands);
    }

    /// <summary>
    /// Posts one command. Not accepted (logged) when the server refused it or could not be
    /// reached; an accepted reply's host_listening is read when its body has one.
    /// </summary>
    public static async Task<SendResult> SendCommandAsync(Command command)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, HttpSignaling.BaseUrl + "/invite/" + Uri.EscapeDataString(command.ToId))
            {
                Content = JsonContent.Create(new
                {
                    from_id = command.FromId,
                    from_uuid = command.FromUuid,
                    hostname = Environment.MachineName,
                    conn_uuid = command.ConnId,
                    generation = command.Generation,
                    punch_attempt = command.PunchAttempt,
                    chunk_index = command.Index,
                    chunk_count = command.Count,
                    payload = command.Payload,
                }),
            };
            P2PAuthState.Apply(request);
            using var resp = await _http.SendAsync(request).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                LogHelper.Write(_logFile, $"Signaling command {command.Index + 1}/{command.Count} to {command.ToId}: HTTP {(int)resp.StatusCode}");
                return new SendResult(false, null);
            }
            bool? hostListening = null;
            try
            {
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    using var doc = JsonDocument.Parse(text);
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("host_listening", out var listening)
                        && listening.ValueKind is JsonValueKind.True or JsonValueKind.False)
                        hostListening = listening.GetBoolean();
                }
            }
            catch (JsonException) { }
            return new SendResult(true, hostListening);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LogHelper.Write(_logFile, $"Signaling command to {command.ToId} failed: {ex.GetType().Name}: {ex.Message}");
            return new SendResult(false, null);
        }
    }
}
