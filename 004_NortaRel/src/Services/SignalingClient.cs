using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// The viewer's invite to the host over the signaling server: once the offer is posted, the
/// host is told where to fetch it. The payload (the key the offer was posted under) is cut into
/// commands no larger than one signaling record, each a POST to
/// https://signal.example/api/p2p/invite/{host} carrying the caller, the connection id and the
/// chunk's place, so the host can join them.
/// </summary>
internal static class SignalingClient
{
    private const string InviteBaseUrl = "https://signal.example/api/p2p/invite/";
    /// <summary>Characters per command; every chunk stays far below the server's record size.</summary>
    internal const int ChunkChars = 8 * 1024;

    private static readonly HttpClient _http = ResilientHttp.Create(TimeSpan.FromSeconds(10));
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    internal sealed record Command(string ToId, string FromId, string FromUuid, string ConnId, int Index, int Count, string Payload);

    /// <summary>
    /// Cuts <paramref name="payload"/> into invite commands from <paramref name="fromUuid"/> (this
    /// PC) to <paramref name="toId"/> under connection <paramref name="connId"/>; an empty payload
    /// still gives one command.
    /// </summary>
    public static Task<IReadOnlyList<Command>> ChunkSdpAsync(string payload, string fromUuid, string toId, string connId)
    {
        payload ??= "";
        int count = Math.Max(1, (payload.Length + ChunkChars - 1) / ChunkChars);
        var commands = new List<Command>(count);
        for (int i = 0; i < count; i++)
        {
            int start = i * ChunkChars;
            var piece = start < payload.Length ? payload.Substring(start, Math.Min(ChunkChars, payload.Length - start)) : "";
            commands.Add(new Command(toId, connId, fromUuid, connId, i, count, piece));
        }
        return Task.FromResult<IReadOnlyList<Command>>(commands);
    }

    /// <summary>Posts one command; false (logged) when the server refused it or could not be reached.</summary>
    public static async Task<bool> SendCommandAsync(Command command)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, InviteBaseUrl + Uri.EscapeDataString(command.ToId))
            {
                Content = JsonContent.Create(new
                {
                    from_id = command.FromId,
                    from_uuid = command.FromUuid,
                    hostname = Environment.MachineName,
                    conn_uuid = command.ConnId,
                    chunk_index = command.Index,
                    chunk_count = command.Count,
                    payload = command.Payload,
                }),
            };
            P2PAuthState.Apply(request);
            using var resp = await _http.SendAsync(request).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                LogHelper.Write(_logFile, $"Signaling command {command.Index + 1}/{command.Count} to {command.ToId}: HTTP {(int)resp.StatusCode}");
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            LogHelper.Write(_logFile, $"Signaling command to {command.ToId} failed: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
