/*
 * Collects telemetry and transport-learning helpers for MainWindow, along with its purchase,
 * copy-email and close handlers and the JSON shapes it exchanges with the directory service. The
 * Register* methods feed peer-transport outcomes into a route history file that is keyed by peer
 * and network context. ReportConnectAttemptTelemetry and ReportNatBehaviorTelemetry flatten
 * diagnostics into VideoPipelineTelemetrySnapshot records and catch their own exceptions, so a
 * reporting error is logged and not thrown back to the caller. OnClosing either really tears the
 * window down or hides it to the tray, depending on _forceClose and whether a tray exists. The
 * nested payload classes map snake_case JSON fields one to one through JsonPropertyName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Network.Nat;
using System.Windows;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class MainWindow : Window
{
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");
    /// <summary>
    /// A second client with a 30-second timeout, kept apart from the 10-second one so that slow
    /// requests don't share the shorter limit.
    /// </summary>
    private static readonly HttpClient _http = ResilientHttp.Create(TimeSpan.FromSeconds(10));
    private static readonly HttpClient _httpLong = ResilientHttp.Create(TimeSpan.FromSeconds(30));

    /// <summary>
    /// One random id per process, in "N" format: 32 hex digits with no hyphens.
    /// </summary>
    private static readonly string s_processInstanceId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Fire-and-forget GET that starts once, when the static fields are initialized. Nothing awaits
    /// the task, and every failure is swallowed by the empty catch.
    /// </summary>
    private static readonly Task _httpWarmupTask = Task.Run(async () =>
    {
        try
        {
            using var resp = await _http.GetAsync(
                "https://app-service.example/api/version",
                HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Reads the body to the end after the headers arrive, so the response is fully
            // consumed before it is disposed.
            await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best effort: o probe apenas aquece a conexão temporária.
        }
    });
    // v2.39.198: intervalo entre checagens silenciosas do software instalado.
    private static readonly TimeSpan SilentUpdateInterval = TimeSpan.FromHours(1);
    private static (int Primary, int Alternate) _behaviorSymmetricObservation = (0, 0);

    /// <summary>
    /// Bundles what an incoming connect needs: the caller's SDP offer, its signalling id, the
    /// connection uuid, generation, punch attempt, and the PeerService already prepared for it.
    /// </summary>
    private sealed record IncomingConnectContext(
        string SdpOffer,
        string CallerSignalingId,
        string ConnectionUuid,
        int Generation,
        int PunchAttempt,
        PeerService PreparedPeer);

    // Transport escalation memory. If a link proved video-dead on UDP, prefer TCP
    // first on the next reconnect even when route-change telemetry reset the
    // sticky transport preference. This removes the repeated UDP-then-TCP dance
    // after the underlying route has changed.
    private static readonly TransportRouteHistory _videoRouteHistory = new(
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NortaRel",
            "peer-transport-history.json"));

    // Per-route transport performance history.
    private static readonly PeerTransportPerformanceHistory _transportPerformanceHistory =
        new(System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "NortaRel",
            "peer-transport-performance.json"));

    /// <summary>
    /// Registra no histórico de rotas uma queda por vídeo morto; quando o
    /// transporte era TCP, também esquece a porta local fixa do peer.
    /// </summary>
    internal static void RegisterVideoDeadTeardown(
        string peerId,
        string reason,
        string? protocol = null,
        string? networkContext = null)
    {
        if (string.IsNullOrEmpty(peerId))
        {
            return;
        }

        // Only teardown reasons that the policy classes as video-dead are recorded, and every
        // other reason returns without touching the history.
        if (!TransportEscalationPolicy.IsVideoDeadTeardown(reason))
        {
            return;
        }

        // The same peer gets a separate history entry for each network context, so a failure on
        // one route does not mark another.
        var historyKey = RouteHistoryKey(peerId, networkContext);
        var now = DateTime.UtcNow;
        // Record runs before Get, so the memory read back already includes this teardown when
        // ShouldPreferTcp evaluates it.
        _videoRouteHistory.Record(historyKey, now, protocol);

        var peerMemory = _videoRouteHistory.Get(historyKey, now);
        var preferTcpNow = TransportEscalationPolicy.ShouldPreferTcp(
            historyKey, peerMemory, now);

        // The TCP check is based on the protocol string passed in. With a null protocol it is
        // decided by IsTcpProtocol, and the log shows "unknown".
        var isTcp = TcpPathAdaptationPolicy.IsTcpProtocol(protocol);
        if (isTcp)
        {
            // Only a TCP teardown drops the peer's remembered local port, so a UDP teardown keeps
            // it.
            NortaRel.Services.PeerEndpointHistory.ForgetLocalPort(peerId);
        }

        // preferTcpNow goes only into this log line; the decision itself rests in the route
        // history recorded above.
        Log($"VideoDeadTeardown stamped for {peerId} reason={reason} " +
            $"protocol={protocol ?? "unknown"} escalate_tcp={(preferTcpNow ? 1 : 0)} " +
            $"forget_sticky_port={(isTcp ? 1 : 0)}");
    }

    /// <summary>
    /// Registra uma queda precoce de UDP no TransportRouteHistory; a partir
    /// da 2ª falha a rota passa a tentar TCP primeiro.
    /// </summary>
    internal static void RegisterEarlyUdpDrop(string peerId, long mediaAliveMs, string? networkContext = null)
    {
        if (string.IsNullOrWhiteSpace(peerId))
        {
            return;
        }

        var historyKey = RouteHistoryKey(peerId, networkContext);
        // RecordEarlyUdpFailure returns the route's score after this failure, and that score is
        // logged.
        var score = _videoRouteHistory.RecordEarlyUdpFailure(historyKey, DateTime.UtcNow);
        // Worked case: a returned score of 1 logs tcp_first=0, and a score of 2 or more logs
        // tcp_first=1. The flag is used only in the log.
        var preferTcpNow = score >= 2;
        Log($"UDP early-drop learned for {peerId}: media_alive_ms={mediaAliveMs} " +
            $"score={score} tcp_first={(preferTcpNow ? 1 : 0)}");
    }

    /// <summary>
    /// v2.40.155: the stable counterpart to <see cref="RegisterEarlyUdpDrop"/>.
    /// A session that streamed cleanly feeds positive evidence and decays the
    /// route's UDP instability score. The age gate stays with the caller.
    /// </summary>
    internal static void RegisterStableUdpRoute(string peerId, long mediaAliveMs, string? networkContext = null)
    {
        if (string.IsNullOrWhiteSpace(peerId))
        {
            return;
        }

        var now = DateTime.UtcNow;
        var historyKey = RouteHistoryKey(peerId, networkContext);
        // The score is read before RecordStableUdp changes it, so the log can show the transition,
        // for example score=2->1.
        var before = _videoRouteHistory.GetUdpInstabilityScore(historyKey, now);
        var after = _videoRouteHistory.RecordStableUdp(historyKey, now);
        // Routes that had no instability score are updated silently, so a stable route does not
        // add a log line on every clean session.
        if (before > 0)
        {
            Log($"UDP stability learned for {peerId}: media_alive_ms={mediaAliveMs} " +
                $"score={before}->{after}");
        }
    }

    internal static void ReportConnectAttemptTelemetry(
        PeerService peer,
        int attempt,
        bool success,
        long elapsedMs,
        bool cancelled,
        IceAttemptDiagnostics diag,
        bool finalAttempt = true,
        string role = "connect")
    {
        try
        {
            var timing = peer.ConnectionTiming;
            // Precedence is success, then cancelled, then final. For example, success=false,
            // cancelled=false and finalAttempt=false gives connect_attempt_retry, while a
            // cancelled final attempt is still reported as cancelled.
            var name = success ? "connect_attempt_ok"
                : cancelled ? "connect_attempt_cancelled"
                : finalAttempt ? "connect_attempt_failed"
                : "connect_attempt_retry";
            // Booleans are sent as 1 or 0, since the extras map holds only doubles. sticky_port is
            // 0 only when StickyPortResult is exactly "none", and any other value, including null,
            // counts as 1.
            var extras = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["attempt"] = attempt,
                ["signaling_http_status"] = peer.LastSignalingHttpStatus,
                ["license_denied"] = peer.SignalingLicenseDenied ? 1 : 0,
                ["success"] = success ? 1 : 0,
                ["cancelled"] = cancelled ? 1 : 0,
                ["final_attempt"] = finalAttempt ? 1 : 0,
                ["attempt_ms"] = elapsedMs,
                ["cand_local"] = diag.LocalCandidates,
                ["cand_remote"] = diag.RemoteCandidates,
                ["pairs"] = diag.ChecklistPairs,
                ["pairs_waiting"] = diag.PairsWaiting,
                ["pairs_in_progress"] = diag.PairsInProgress,
                ["pairs_succeeded"] = diag.PairsSucceeded,
                ["pairs_failed"] = diag.PairsFailed,
                ["checks_sent"] = diag.ChecksSent,
                ["nominated"] = diag.HasNominated ? 1 : 0,
                ["pairs_udp"] = diag.PairsUdp,
                ["pairs_tcp"] = diag.PairsTcp,
                ["pairs_req_received"] = diag.PairsRequestReceived,
                ["pairs_v4"] = diag.PairsV4,
                ["pairs_v6"] = diag.PairsV6,
                ["pairs_ok_udp"] = diag.PairsSucceededUdp,
                ["pairs_ok_tcp"] = diag.PairsSucceededTcp,
                ["calm_pacing"] = peer.UseCalmIcePacing ? 1 : 0,
                ["prefer_tcp"] = peer.PreferTcpTransport ? 1 : 0,
                ["sticky_port"] = peer.StickyPortResult == "none" ? 0 : 1,
                ["tcp_punch_attempts"] = peer.TcpPunchAttempts,
                ["tcp_punch_successes"] = peer.TcpPunchSuccesses,
                ["tcp_punch_elapsed_ms"] = peer.LastTcpPunchElapsedMs,
                ["tcp_punch_attempt"] = peer.LastTcpPunchAttempt,
                ["punch_origin"] = peer.LastTcpPunchOrigin,
                ["punch_local_port"] = peer.LastTcpPunchLocalPort,
                ["punch_peer_port"] = peer.LastTcpPunchPeerPort,
                ["punch_public_port"] = peer.LastTcpPunchPublicPort,
                ["punch_register_ms"] = peer.LastTcpPunchRegisterMs,
                ["punch_plan_ms"] = peer.LastTcpPunchPlanMs,
                ["punch_sync_ms"] = peer.LastTcpPunchSyncMs,
                ["punch_socket_ms"] = peer.LastTcpPunchSocketMs,
                ["tcp_fast_nominations"] = peer.DirectTcpFastNominations,
                ["ice_connected_ms"] = timing.IceConnectedMs,
                ["dtls_connected_ms"] = timing.PeerConnectedMs,
                ["control_open_ms"] = timing.ControlChannelOpenedMs
            };
            // The arguments are positional, so their order must match the snapshot constructor
            // exactly. Adding or removing one shifts every later field. The session id adds the
            // attempt number, for example "-a3" for attempt 3, so the attempts of one session stay
            // apart.
            VideoPipelineTelemetryClient.Report(new VideoPipelineTelemetrySnapshot(
                role,
                $"{peer.TelemetrySessionId}-a{attempt}",
                name,
                BuildInfo.Version,
                elapsedMs,
                false, false, 0L, false, false, 0L, "none", false, false, 0, false, 0, 0, 0,
                diag.IceConnectionState,
                0L, false, 0L, 0L, 0, 0L, false, false, 0L, 0L, 0L,
                SafeVideoFeaturePolicy.IceRestartEnabled,
                peer.IceRestartAttempts,
                peer.IceRestartSuccesses,
                peer.IceRestartInProgress,
                elapsedMs,
                timing.IceConnectedMs,
                timing.PeerConnectedMs,
                timing.ControlChannelOpenedMs,
                timing.FirstVideoRtpMs,
                0,
                attempt,
                diag.GatheringState,
                0u,
                extras,
                peer.SignalingLicenseDenied
                    ? "license_required"
                    : $"tcp_punch_{peer.LastTcpPunchReason}_{peer.LastTcpPunchElapsedMs}ms fast_nom_{peer.DirectTcpFastNominations} {diag.ToCompactString()}",
                "", 0, "", 0, "", "", "", "", ""));
        }
        catch (Exception ex)
        {
            // Any failure while building or sending is logged only, so telemetry never breaks the
            // connect flow that calls it.
            Log("connect attempt telemetry ERR: " + ex.Message);
        }
    }

    /// <summary>
    /// Reports the NAT behavior detector's reading to the attempt trace and
    /// to the remote video-pipeline telemetry.
    /// </summary>
    private static void ReportNatBehaviorTelemetry(
        NortaRel.Network.Nat.NatBehaviorDetector.Result behavior)
    {
        // The local trace event is written before the try block, so only the remote snapshot below
        // is protected by the catch.
        var tele = new ConnectionAttemptTrace(
            "answerer",
            "nat_probe",
            0,
            $"natb-{Guid.NewGuid():N}",
            null);
        tele.Event("nat_behavior",
            $"mapping={behavior.MappingBehavior} filtering={behavior.FilteringBehavior} " +
            $"port_primary={behavior.MappedPortPrimary} port_alternate={behavior.MappedPortAlternate}");
        try
        {
            // Enum readings are sent as their integer values, and not_natted flags the NotNatted
            // mapping as 1 or 0.
            var extras = new Dictionary<string, double>(StringComparer.Ordinal)
            {
                ["mapping"] = (int)behavior.MappingBehavior,
                ["filtering"] = (int)behavior.FilteringBehavior,
                ["not_natted"] = behavior.MappingBehavior ==
                    NatBehaviorDetector.Mapping.NotNatted ? 1 : 0,
                ["port_primary"] = behavior.MappedPortPrimary,
                ["port_alternate"] = behavior.MappedPortAlternate,
                ["port_step"] = (behavior.MappedPortAlternate > 0
                    && behavior.MappedPortPrimary > 0)
                    // Allow negative deltas from kernel source-port picks
                    ? behavior.MappedPortAlternate - behavior.MappedPortPrimary
                    : 0
            };
            // The snapshot's session id is a fresh GUID, separate from the trace id above, so the
            // two records do not share an id.
            VideoPipelineTelemetryClient.Report(new VideoPipelineTelemetrySnapshot(
                "connect",
                $"natb-{Guid.NewGuid():N}",
                "nat_behavior",
                BuildInfo.Version,
                0L,
                false, false, 0L, false, false, 0L, "none", false, false, 0, false, 0, 0, 0,
                behavior.MappingBehavior.ToString(),
                0L, false, 0L, 0L, 0, 0L, false, false, 0L, 0L, 0L,
                SafeVideoFeaturePolicy.IceRestartEnabled,
                0L,
                0L,
                false,
                0L,
                0L,
                0L,
                0L,
                0L,
                0,
                0L,
                behavior.FilteringBehavior.ToString(),
                0u,
                extras,
                $"server={behavior.ServerUsed} mapping={behavior.MappingBehavior} filtering={behavior.FilteringBehavior}",
                "", 0, "", 0, "", "", "", "", ""));
        }
        catch (Exception ex)
        {
            // A failed report is logged and dropped, and the NAT result the caller passed in is
            // unaffected.
            Log("nat behavior telemetry ERR: " + ex.Message);
        }
    }
    private static string _natMappingBehavior =
        "";
    private static string _natFilteringBehavior =
        "";

    /// <summary>
    /// Because this handler is async void, an exception escaping it would not reach any caller, so
    /// every failure is caught and shown in StatusText.
    /// </summary>
    private async void OnComprar(object sender, RoutedEventArgs e)
    {
        try
        {
            StatusText.Text = Strings.OpeningBrowser;
            // The paid-activation watch starts before the browser opens, and it receives the full
            // machine identity set.
            _license.WatchForPaidActivation(
                _identity.HardwareId,
                Environment.MachineName,
                _identity.Id,
                _identity.MachineProofs,
                _identity.InstallationId,
                _identity.IdentityVersion,
                _identity.MachineProofsV2);

            // Passa hardware_id na URL para o servidor criar o pedido já
            // vinculado a esta máquina.
            var purchaseUrl = AppConfig.BuildPurchaseUrl(_identity.HardwareId);
            // The agent call runs on a pool thread. The await then resumes on the UI thread, where
            // the catch can update StatusText.
            await Task.Run(() => InputService.OpenUrlViaAgent(purchaseUrl));
        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(Strings.BrowserErrorOpen, ex.Message);
        }
    }

    private void OnCopyEmail(object sender, RoutedEventArgs e)
    {
        // Only a false return changes the status text, so a successful copy leaves the current
        // message in place.
        if (!InputService.SetClipboardTextViaAgent(
                "support@app-service.example", 1500))
        {
            StatusText.Text = Strings.ErrorCopyEmail;
        }
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The window is really closed only when _forceClose is set or there is no tray icon to
        // hide into. Otherwise closing just hides it.
        if (_forceClose || _tray is null)
        {
            // Each token source is cancelled before it is disposed, so pending work sees the
            // cancellation. An already-disposed source raises ObjectDisposedException, which is
            // ignored.
            try { _announceCts?.Cancel(); _announceCts?.Dispose(); } catch (ObjectDisposedException) { }
            try { _waitCts?.Cancel(); _waitCts?.Dispose(); } catch (ObjectDisposedException) { }
            try { _heartbeatCts?.Cancel(); _heartbeatCts?.Dispose(); } catch (ObjectDisposedException) { }
            SafeRun.Safe(() => _hostSession?.Dispose());
            // Each field is nulled after disposal, so a second pass through this branch skips it
            // through the null-conditional call.
            _hostSession = null;
            SafeRun.Safe(() => _remoteFile?.Dispose());
            _remoteFile = null;
            SafeRun.Safe(() => _fileTransfer?.Dispose());
            _fileTransfer = null;
            SafeRun.Safe(() => _clipboard?.Dispose());
            _clipboard = null;
            // ToList takes a snapshot first, so that disposing a session cannot change the
            // dictionary while it is being enumerated. The dictionary is cleared afterwards.
            foreach (var vs in _viewerSessions.Values.ToList())
                SafeRun.Safe(() => vs.Dispose());
            _viewerSessions.Clear();
            SafeRun.Safe(() => _peer?.Dispose());
            _peer = null;
            // The tray is disposed last, after every session and the peer have been torn down.
            SafeRun.Safe(() => _tray?.Dispose());
            _tray = null;
        }
        else
        {
            // Cancelling the close keeps the window and all its sessions alive while it is hidden.
            e.Cancel = true;
            Hide();
        }
    }

    private sealed class SdpPayload
    {
        [JsonPropertyName("sdp")] public string? Sdp { get; set; }
    }

    // Campos mínimos da resposta de host não encontrado.
    private sealed class LookupNotFoundResponse
    {
        [JsonPropertyName("host_status")] public string? host_status { get; set; }
        /// <summary>
        /// retry_after_ms is null when the field is absent, which is not the same as a zero delay.
        /// </summary>
        [JsonPropertyName("retry_after_ms")] public int? retry_after_ms { get; set; }
    }

    /// <summary>
    /// Not sealed, so InvitePayload inherits every one of these JSON fields, and an invite arrives
    /// as one flat object.
    /// </summary>
    private class DirectoryEntry
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// When the JSON lacks public_ip, this stays the empty string instead of null. Missing port
        /// fields read as 0.
        /// </summary>
        [JsonPropertyName("public_ip")] public string public_ip { get; set; } = "";
        [JsonPropertyName("public_port")] public int public_port { get; set; }
        [JsonPropertyName("local_ip")] public string? local_ip { get; set; }
        [JsonPropertyName("local_port")] public int local_port { get; set; }
        [JsonPropertyName("hostname")] public string? hostname { get; set; }
        [JsonPropertyName("nat_type")] public string? nat_type { get; set; }
        [JsonPropertyName("nat_mapping")] public string? nat_mapping { get; set; }
        [JsonPropertyName("nat_filtering")] public string? nat_filtering { get; set; }
        /// <summary>
        /// The NAT ports arrive as plain integers and stay 0 when absent.
        /// </summary>
        [JsonPropertyName("nat_port_a")] public int nat_port_a { get; set; }
        [JsonPropertyName("nat_port_b")] public int nat_port_b { get; set; }
        [JsonPropertyName("public_endpoint_v4")] public string? public_endpoint_v4 { get; set; }
        [JsonPropertyName("public_endpoint_v6")] public string? public_endpoint_v6 { get; set; }
        [JsonPropertyName("app_version")] public string? app_version { get; set; }
    }

    private sealed class AnnounceResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Either command is null when the directory sends no such field, so an announce response
        /// can carry an update command, a maintenance command, both, or neither.
        /// </summary>
        [JsonPropertyName("remote_update")] public RemoteUpdateCommandPayload? remote_update { get; set; }
        [JsonPropertyName("remote_command")] public RemoteMaintenanceCommandPayload? remote_command { get; set; }
    }

    /// <summary>Updater/security command fetched in-band with directory status.</summary>
    private sealed class RemoteUpdateCommandPayload
    {
        [JsonPropertyName("command_id")] public long command_id { get; set; }
        [JsonPropertyName("target_version")] public string? target_version { get; set; }
        /// <summary>
        /// requested_at is kept as the raw string, and nothing here parses it.
        /// </summary>
        [JsonPropertyName("requested_at")] public string? requested_at { get; set; }
        [JsonPropertyName("command_type")] public string? command_type { get; set; }
    }

    /// <summary>Remote maintenance command fetched in-band with directory status.</summary>
    private sealed class RemoteMaintenanceCommandPayload
    {
        [JsonPropertyName("command_id")] public long command_id { get; set; }
        [JsonPropertyName("command_type")] public string? command_type { get; set; }
        [JsonPropertyName("requested_at")] public string? requested_at { get; set; }
    }

    /// <summary>
    /// An invite the directory hands this PC: the caller's signalling id (the key its offer was
    /// posted under), its peer id (from_uuid as the caller's SignalingClient posts it), its
    /// directory entry (the fields of <see cref="DirectoryEntry"/>) and the connection it belongs to.
    /// </summary>
    private sealed partial class InvitePayload : DirectoryEntry
    {
        /// <summary>
        /// from_id and peer_id start empty, and generation and punch_attempt read 0 when the
        /// directory leaves them out.
        /// </summary>
        [JsonPropertyName("from_id")]            public string from_id { get; set; } = "";
        [JsonPropertyName("peer_id")]            public string peer_id { get; set; } = "";
        [JsonPropertyName("from_uuid")]          public string? from_uuid { get; set; }
        [JsonPropertyName("conn_uuid")]          public string? conn_uuid { get; set; }
        [JsonPropertyName("generation")]         public int generation { get; set; }
        [JsonPropertyName("punch_attempt")]      public int punch_attempt { get; set; }
    }
}
