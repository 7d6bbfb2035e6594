/*
 * Keeps this machine registered with the directory service and acts on the maintenance commands
 * the service sends back. AnnounceLoop and HeartbeatLoop post state on a timer. A successful
 * announce first finishes any restart persisted by an earlier process, then hands remote update
 * and restart commands to their runners. Each runner reports every outcome through
 * AckRemoteUpdateCommandAsync. Remote updates and the silent auto-update loop share the
 * _silentAutoUpdateRunning flag, so only one install runs at a time. Every safety check reads
 * window state through the Dispatcher, and heartbeats keep or release the busy flag depending on
 * whether a live session exists.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

public partial class MainWindow
{
    /// <summary>
    /// Walks a remote update command through ordered gates: the safety check, the force policy,
    /// elevation, the single-install flag, optional session teardown, the update check, the
    /// manifest target match, and then download and install. Every early exit sends exactly one ack
    /// with a status and detail, so the server always learns why the command stopped. A successful
    /// install sends no final ack from this method; the only ack on that path is "launching", sent
    /// from the prepare-for-exit callback.
    /// </summary>
    private async System.Threading.Tasks.Task RunRemoteUpdateCommandAsync(RemoteUpdateCommandPayload command)
    {
        bool safe;
        try
        {
            // IsSafeForSilentAutoUpdate reads window fields, so it runs on the UI thread. If that
            // call fails or is cancelled, the command is dropped with no ack at all.
            safe = await Dispatcher.InvokeAsync(IsSafeForSilentAutoUpdate).Task.ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // forced is used only for the log line, printed as 1 or 0. The actual decision comes from
        // MayInstallNow, which combines the command type with the current safety result.
        bool forced = RemoteMaintenanceForcePolicy.IsForced(command.command_type);
        Log($"Remote update id={command.command_id} type={command.command_type ?? "update"} " +
            $"forced={(forced ? 1 : 0)} safe={(safe ? 1 : 0)}");
        if (!RemoteMaintenanceForcePolicy.MayInstallNow(command.command_type, safe))
        {
            Log($"Remote update postponed id={command.command_id}: remote activity active");
            await AckRemoteUpdateCommandAsync(command.command_id, "postponed", "remote_activity_active")
                .ConfigureAwait(false);
            return;
        }
        // Elevation is checked before the shared flag is claimed, so a command blocked here never
        // holds the flag.
        if (!UpdateService.CanInstallSilentlyWithoutPrompt())
        {
            Log($"Remote update blocked id={command.command_id}: process not elevated/SYSTEM");
            await AckRemoteUpdateCommandAsync(command.command_id, "blocked_elevation",
                "process_not_elevated").ConfigureAwait(false);
            return;
        }
        // Exchange writes 1 and returns the previous value. A result of 1 means another remote
        // command or the silent loop is already installing, so this command is postponed rather
        // than run alongside it.
        if (Interlocked.Exchange(ref _silentAutoUpdateRunning, 1) == 1)
        {
            await AckRemoteUpdateCommandAsync(command.command_id, "postponed", "another_update_active")
                .ConfigureAwait(false);
            return;
        }
        try
        {
            // Sessions are torn down before "accepted" is sent, so the server never sees
            // acceptance while this machine still serves a session that the policy says must end.
            if (RemoteMaintenanceForcePolicy.RequiresSessionTeardown(command.command_type, safe))
            {
                await EndActiveSessionsForForcedUpdateAsync(command.command_id).ConfigureAwait(false);
            }
            await AckRemoteUpdateCommandAsync(command.command_id, "accepted", "preflight_ok")
                .ConfigureAwait(false);
            var update = new UpdateService();
            bool isRollback = RemoteUpdateCommandPolicy.IsRollback(command.command_type);
            // A false result has two meanings. If LastCheckFailureReason is set, the check itself
            // failed and the reason is mapped through UpdateFailurePolicy. If it is empty, the
            // server simply offered nothing and the ack is no_update.
            if (!await update.CheckAsync(isRollback).ConfigureAwait(false))
            {
                if (!string.IsNullOrEmpty(update.LastCheckFailureReason))
                {
                    string ack = UpdateFailurePolicy.AckStatus(update.LastCheckFailureReason);
                    string ackDetail = UpdateFailurePolicy.AckDetail(update.LastCheckFailureReason);
                    await AckRemoteUpdateCommandAsync(command.command_id, ack, ackDetail).ConfigureAwait(false);
                    return;
                }
                await AckRemoteUpdateCommandAsync(command.command_id, "no_update", "version_check_returned_no_update")
                    .ConfigureAwait(false);
                return;
            }
            // The command names the version it expects. Installing any other version from the
            // manifest is refused with failed/manifest_target_mismatch.
            if (!RemoteUpdateCommandPolicy.ManifestMatchesTarget(
                    command.target_version, update.LatestVersion))
            {
                Log($"Remote update rejected id={command.command_id}: " +
                    $"target={command.target_version} manifest={update.LatestVersion ?? "-"}");
                await AckRemoteUpdateCommandAsync(command.command_id, "failed", "manifest_target_mismatch")
                    .ConfigureAwait(false);
                return;
            }
            await AckRemoteUpdateCommandAsync(command.command_id, "downloading",
                "manifest_verified version=" + update.LatestVersion).ConfigureAwait(false);
            Log($"Remote update: installing {update.LatestVersion} over {UpdateService.CurrentVersion} " +
                $"command={command.command_id}");
            // canInstallNow blocks on Dispatcher.Invoke to re-check safety at install time.
            // prepareForExitBeforeInstall sends the "launching" ack and marks the directory
            // offline before the installer takes over.
            bool installed = await update.DownloadAndInstallAsync(
                progress: null,
                silent: true,
                canInstallNow: () => Dispatcher.Invoke(IsSafeForSilentAutoUpdate),
                prepareForExitBeforeInstall: () => PrepareForRemoteUpdateAsync(command.command_id),
                prepareTrayForProcessExit: PrepareTrayForProcessExitAsync,
                restoreTrayAfterAbort: RestoreTrayAfterAbortedUpdateAsync).ConfigureAwait(false);
            if (!installed)
            {
                // InstallPostponed means the safety re-check turned false during the download, so
                // a fixed reason replaces LastFailureReason. Both reasons pass through the same
                // status and detail mapping.
                string ackReason = update.InstallPostponed
                    ? "became_busy_during_download"
                    : update.LastFailureReason;
                string failureStatus = UpdateFailurePolicy.AckStatus(ackReason);
                string failureDetail = UpdateFailurePolicy.AckDetail(ackReason);
                Log($"Remote update id={command.command_id} nao instalou: status={failureStatus} motivo={failureDetail}");
                await AckRemoteUpdateCommandAsync(command.command_id, failureStatus, failureDetail)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // Runs for every path after the flag was won, including exceptions, so a failed
            // install cannot block later updates.
            Interlocked.Exchange(ref _silentAutoUpdateRunning, 0);
        }
    }

    /// <summary>
    /// The ack is awaited before the offline mark, so the server receives "launching" first, while
    /// the entry is still online.
    /// </summary>
    private async System.Threading.Tasks.Task PrepareForRemoteUpdateAsync(long commandId)
    {
        await AckRemoteUpdateCommandAsync(commandId, "launching", "installer_verified_and_launching")
            .ConfigureAwait(false);
        await MarkDirectoryOfflineAsync(_myInfo, MaintenanceReasonUpdating).ConfigureAwait(false);
    }

    /// <summary>
    /// Posts both identity ids with the command id, status and detail. It returns true only for a
    /// 2xx response. Any exception is logged and turned into false, so callers never need their own
    /// try block; the restart path relies on the bool to roll back.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> AckRemoteUpdateCommandAsync(long commandId, string status, string? detail)
    {
        try
        {
            using var resp = await SendP2PAsync(_http, HttpMethod.Post,
                "https://directory.example/api/p2p/update-command-ack",
                new
                {
                    hardware_id = _identity.Id,
                    identity_hardware_id = _identity.HardwareId,
                    command_id = commandId,
                    status,
                    detail
                }).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                Log($"Remote command ACK id={commandId} status={status} HTTP {(int)resp.StatusCode}");
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            Log($"Remote command ACK failed id={commandId} status={status}: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Runs after each successful announce and returns at once when no marker is stored. The marker
    /// is cleared only after the "completed" ack succeeds, so a failed ack is retried on the next
    /// successful announce with the new process's instance id.
    /// </summary>
    private async System.Threading.Tasks.Task CompletePendingRemoteRestartAsync()
    {
        long? commandId = RemoteRestartState.ReadPendingCommand();
        if (!commandId.HasValue) return;
        if (await AckRemoteUpdateCommandAsync(
                commandId.Value,
                "completed",
                "restarted_instance=" + s_processInstanceId).ConfigureAwait(false))
        {
            RemoteRestartState.ClearPendingCommand();
            Log($"Remote restart completed command={commandId.Value} instance={s_processInstanceId}");
        }
    }

    /// <summary>
    /// Only restart_app with a positive id is accepted. Anything else is logged and dropped without
    /// an ack.
    /// </summary>
    private void QueueRemoteMaintenanceCommand(RemoteMaintenanceCommandPayload command)
    {
        if (command.command_id <= 0 || !string.Equals(command.command_type, "restart_app", StringComparison.Ordinal))
        {
            Log($"Remote maintenance command ignored id={command.command_id} type={command.command_type ?? "-"}");
            return;
        }
        // CompareExchange moves the flag from 0 to 1 only when it is idle. A second restart that
        // arrives while the worker runs returns here without any ack.
        if (Interlocked.CompareExchange(ref _remoteMaintenanceCommandRunning, 1, 0) != 0)
        {
            Log($"Remote restart deferred locally id={command.command_id}: worker already active");
            return;
        }

        // Runs as a fire-and-forget task. A crash sends failed with the exception type name and
        // clears the persisted marker so the next process does not report completion; the finally
        // then frees the worker flag.
        _ = Task.Run(async () =>
        {
            try
            {
                await RunRemoteRestartCommandAsync(command).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Remote restart crashed id={command.command_id}: {ex.GetType().Name}: {ex.Message}");
                await AckRemoteUpdateCommandAsync(command.command_id, "failed", ex.GetType().Name)
                    .ConfigureAwait(false);
                RemoteRestartState.ClearPendingCommand();
            }
            finally
            {
                Interlocked.Exchange(ref _remoteMaintenanceCommandRunning, 0);
            }
        });
    }

    /// <summary>
    /// Order matters: the marker is persisted, then "accepted" is sent, then the directory entry
    /// goes offline, the relaunch is requested, "launching" is sent, and finally the process exits
    /// with code 0. Each failure after the marker is written clears it again, so a later process
    /// never acks a restart that did not happen.
    /// </summary>
    private async System.Threading.Tasks.Task RunRemoteRestartCommandAsync(RemoteMaintenanceCommandPayload command)
    {
        bool safe;
        try
        {
            safe = await Dispatcher.InvokeAsync(IsSafeForSilentAutoUpdate).Task.ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (RemoteMaintenanceForcePolicy.RequiresRestartSessionTeardown(safe))
        {
            await EndActiveSessionsForForcedUpdateAsync(command.command_id).ConfigureAwait(false);
        }

        // Persist before Ack: completion is observed after the fresh process starts.
        if (!RemoteRestartState.MarkPendingCommand(command.command_id))
        {
            // Without the marker, the relaunched process could never report completion, so the
            // command fails before anything is acked as accepted.
            await AckRemoteUpdateCommandAsync(command.command_id, "failed", "restart_marker_write_failed")
                .ConfigureAwait(false);
            return;
        }
        // If the server cannot be told about acceptance, the marker is removed and the restart is
        // abandoned, so the process does not restart silently.
        if (!await AckRemoteUpdateCommandAsync(command.command_id, "accepted",
                "restart_preflight_ok instance=" + s_processInstanceId).ConfigureAwait(false))
        {
            RemoteRestartState.ClearPendingCommand();
            return;
        }
        await MarkDirectoryOfflineAsync(_myInfo, MaintenanceReasonRestarting).ConfigureAwait(false);
        // Called before the relaunch request, so it is set before any new process starts.
        StartupOptions.MarkForNextStart();
        // The directory entry is already offline at this point. The failed ack and the cleared
        // marker still leave the server with a final status for the command.
        if (!Program.RequestRelaunchAsSystem())
        {
            RemoteRestartState.ClearPendingCommand();
            await AckRemoteUpdateCommandAsync(command.command_id, "failed", "helper_relaunch_trigger_failed")
                .ConfigureAwait(false);
            return;
        }
        await AckRemoteUpdateCommandAsync(command.command_id, "launching",
            "restart_helper_launched instance=" + s_processInstanceId).ConfigureAwait(false);
        Log($"Remote restart launching command={command.command_id} instance={s_processInstanceId}");
        // Waits NetworkMigrationRetryMs before the tray teardown and Environment.Exit, which end
        // this process.
        await System.Threading.Tasks.Task.Delay(NetworkMigrationRetryMs).ConfigureAwait(false);
        await PrepareTrayForProcessExitAsync().ConfigureAwait(false);
        System.Environment.Exit(0);
    }

    /// <summary>
    /// The delay comes first, so the first attempt happens one SilentUpdateInterval after the loop
    /// starts. A TaskCanceledException stops the loop, while any other exception is logged and the
    /// next interval proceeds.
    /// </summary>
    private async System.Threading.Tasks.Task SilentAutoUpdateLoopAsync()
    {
        while (true)
        {
            try { await System.Threading.Tasks.Task.Delay(SilentUpdateInterval).ConfigureAwait(false); }
            catch (TaskCanceledException) { break; }

            try
            {
                await RunSilentAutoUpdateAttemptAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                Log("Silent auto-update attempt failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Checks safety on the UI thread, claims the flag shared with remote updates, then checks for
    /// an update without rollback and installs it. Because no command exists here, the
    /// prepare-for-exit step only marks the directory offline and sends no ack.
    /// </summary>
    private async System.Threading.Tasks.Task RunSilentAutoUpdateAttemptAsync()
    {
        bool safe;
        try
        {
            safe = await Dispatcher.InvokeAsync(IsSafeForSilentAutoUpdate).Task.ConfigureAwait(false);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (!safe)
        {
            Log("Silent auto-update postponed: remote access is active; next check in 1h.");
            return;
        }

        if (Interlocked.Exchange(ref _silentAutoUpdateRunning, 1) == 1)
        {
            Log("Silent auto-update skipped: another auto-update is already running.");
            return;
        }

        try
        {
            var update = new UpdateService();
            if (!await update.CheckAsync(false).ConfigureAwait(false))
            {
                Log("Silent auto-update: no update available.");
                return;
            }

            Log($"Silent auto-update: installing version {update.LatestVersion} over {UpdateService.CurrentVersion}.");
            bool installed = await update.DownloadAndInstallAsync(
                progress: null,
                silent: true,
                canInstallNow: () => Dispatcher.Invoke(IsSafeForSilentAutoUpdate),
                prepareForExitBeforeInstall: () => MarkDirectoryOfflineAsync(_myInfo, MaintenanceReasonUpdating),
                prepareTrayForProcessExit: PrepareTrayForProcessExitAsync,
                restoreTrayAfterAbort: RestoreTrayAfterAbortedUpdateAsync).ConfigureAwait(false);
            if (!installed)
                Log("Silent auto-update failed/postponed; next check in 1h.");
        }
        finally
        {
            Interlocked.Exchange(ref _silentAutoUpdateRunning, 0);
        }
    }

    /// <summary>True if there was inbound data on the peer socket within the last 90 s
    /// and a real session (host session or established peer) exists.</summary>
    private bool TemSessaoDeVerdade()
    {
        // Without a peer the age is -1, which fails the range check. For example, an age of 45000
        // counts as traffic, while 120000 does not.
        long age = _peer?.InboundDataAgeMs ?? -1;
        bool hasTraffic = age >= 0 && age < 90_000; // 90 s
        if (!hasTraffic) return false;
        // Exige sessão de verdade registrada: handshake estabelecido OU conexão de host ativa.
        // Impede que tráfego residual pós-fechamento de sessão mantenha o estado preso em "Conectado".
        return (HasActiveHostSession || (_peer?.IsEstablished ?? false));
    }

    /// <summary>
    /// A host session that still exists but has been disposed does not count as active.
    /// </summary>
    private bool HasActiveHostSession => _hostSession != null && !_hostSession.IsDisposed;

    /// <summary>
    /// Reads the same four conditions that IsSafeForSilentAutoUpdate hands to its policy; any one
    /// of them makes this true.
    /// </summary>
    private bool HasAnyRemoteActivity =>
        _connecting ||
        _viewerSessions.Count > 0 ||
        (_peer?.IsEstablished ?? false) ||
        HasActiveHostSession;

    /// <summary>
    /// Reads UI-owned fields, so callers reach it through Dispatcher.Invoke or InvokeAsync.
    /// </summary>
    private bool IsSafeForSilentAutoUpdate()
    {
        return UpdateInstallPolicy.CanInstallSilently(
            _connecting,
            _peer?.IsEstablished ?? false,
            HasActiveHostSession,
            _viewerSessions.Count > 0);
    }

    /// <summary>Lookup remoto que aguarda enquanto o alvo responde 404 em manutencao.</summary>
    private async System.Threading.Tasks.Task<HttpResponseMessage> LookupWaitingForMaintenanceAsync(
        string peerId,
        SessionQualityTelemetry bootstrapTelemetry)
    {
        // Repeats the lookup for as long as it returns 404 and the maintenance policy says to keep
        // waiting. It returns the first non-404 response, or the last 404 once waiting ends, and
        // the caller owns and must dispose it. Registering waitCts as _connectCts lets a cancel of
        // the connect attempt end the wait.
        string url = "https://directory.example/api/p2p/lookup/" + Uri.EscapeDataString(peerId);
        var waited = Stopwatch.StartNew();
        using var waitCts = new CancellationTokenSource();
        _connectCts = waitCts;
        int polls = 0;
        try
        {
            while (true)
            {
                // These awaits have no ConfigureAwait(false), so when started on the UI thread the
                // loop resumes there, which the StatusText update below needs.
                HttpResponseMessage resp = await SendP2PAsync(_http, HttpMethod.Get, url, null, waitCts.Token);
                if (resp.StatusCode != HttpStatusCode.NotFound)
                    return resp;

                LookupNotFoundResponse? body = null;
                // A 404 body that is not valid JSON leaves body null, and the policy then sees a
                // null host_status and retry hint.
                try { body = await resp.Content.ReadFromJsonAsync<LookupNotFoundResponse>(waitCts.Token); }
                catch (JsonException) { }

                // The decision uses the reported host status and the elapsed milliseconds. When it
                // says stop, the 404 goes back to the caller undisposed.
                if (!HostMaintenanceWaitPolicy.ShouldKeepWaiting(body?.host_status, waited.ElapsedMilliseconds))
                    return resp;

                int delayMs = HostMaintenanceWaitPolicy.NextPollDelayMs(
                    body?.retry_after_ms,
                    waited.ElapsedMilliseconds);
                // The post-increment is 0 only on the first wait, so the start log and telemetry
                // event fire once, while polls still counts every wait.
                if (polls++ == 0)
                {
                    Log($"Lookup {peerId}: alvo em manutencao (host_status={body!.host_status}) — " +
                        $"aguardando ate {180}s");
                    bootstrapTelemetry.Event("directory_lookup_maintenance_wait_start",
                        "remote_id=" + peerId + " host_status=" + body.host_status);
                }
                // Shows whole elapsed seconds; for example, 12500 ms displays as 12.
                StatusText.Text = string.Format(NortaRel.Services.Strings.HostUpdating, waited.ElapsedMilliseconds / 1000);
                // This 404 will not be returned, so it is released before the next request
                // replaces it.
                resp.Dispose();
                try
                {
                    await Task.Delay(delayMs, waitCts.Token);
                }
                catch (TaskCanceledException)
                {
                    Log($"Lookup {peerId}: espera de manutencao cancelada pelo usuario apos {waited.ElapsedMilliseconds}ms");
                    // After a cancel, one final lookup without the token gives the caller a fresh
                    // answer instead of the stale 404.
                    return await SendP2PAsync(_http, HttpMethod.Get, url);
                }
                body = null;
            }
        }
        finally
        {
            // The end event is sent only if at least one wait happened. _connectCts is reset only
            // while it still points to this source, so a newer connect attempt's source is left in
            // place.
            if (polls > 0)
            {
                bootstrapTelemetry.Event(
                    "directory_lookup_maintenance_wait_end",
                    $"remote_id={peerId} polls={polls} waited_ms={waited.ElapsedMilliseconds}");
            }
            if (_connectCts == waitCts) _connectCts = null;
        }
    }

    /// <summary>
    /// Sends the stale endpoint's public IP, with port 0 when no endpoint is given, together with
    /// the reason. The HTTP status is logged whatever it is, and exceptions are only logged, so
    /// callers on the exit path continue anyway.
    /// </summary>
    private async System.Threading.Tasks.Task MarkDirectoryOfflineAsync(PeerInfo? staleEndpoint, string? reason = null)
    {
        try
        {
            string url = "https://directory.example/api/p2p/offline/" + Uri.EscapeDataString(_identity.Id);
            using var resp = await SendP2PAsync(_http, HttpMethod.Post, url, new
            {
                public_ip = staleEndpoint?.PublicIp,
                public_port = staleEndpoint?.PublicPort ?? 0,
                reason
            }).ConfigureAwait(false);
            Log($"Directory offline sent (reason={reason ?? "none"}): HTTP {(int)resp.StatusCode}");
        }
        catch (Exception ex)
        {
            Log("Directory offline failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>True quando announce foi aceito (2xx). False em erro de rede ou HTTP 426.</summary>
    private async System.Threading.Tasks.Task<bool> AnnounceAsync()
    {
        // With no local info, or while a network migration runs, nothing is sent. The result is
        // false without touching the failure counter, but AnnounceLoop still treats it as a
        // failure for backoff.
        if (_myInfo == null || Volatile.Read(ref _networkMigrationInProgress) != 0)
            return false;
        try
        {
            // media_bind_mode follows the NAT type: "Symmetric" gives tcp_direct and any other
            // value gives udp_stun. The peer endpoints are sent as empty strings when there is no
            // peer.
            var ann = new
            {
                hardware_id = _identity.Id,
                identity_hardware_id = _identity.HardwareId,
                public_ip = NortaRel.Core.PublicAddressPolicy.SanitizeForAnnounce(_myInfo.PublicIp),
                public_port = _myInfo.PublicPort,
                public_endpoint_v4 = _peer?.PublicEndpointV4 ?? "",
                public_endpoint_v6 = _peer?.PublicEndpointV6 ?? "",
                local_ip = _myInfo.LocalIp,
                local_port = _myInfo.LocalPort,
                machine = Environment.MachineName,
                version = BuildInfo.Version,
                process_instance_id = s_processInstanceId,
                has_send_recv = _peer?.IncomingTransportReady ?? false,
                media_bind_mode = EffectiveLocalNatType == "Symmetric" ? "tcp_direct" : "udp_stun",
                supports_dld_pack = true,
                supports_relay_only_gate = false,
                stun_client_nat_type = EffectiveLocalNatType,
                nat_mapping_behavior = _natMappingBehavior,
                nat_filtering_behavior = _natFilteringBehavior,
                nat_client_port1 = _natMappedPortPrimary,
                nat_client_port2 = _natMappedPortAlternate,
                machine_proofs = _identity.MachineProofs,
                installation_id = _identity.InstallationId,
                identity_version = _identity.IdentityVersion,
                machine_proofs_v2 = _identity.MachineProofsV2
            };
            using var resp = await SendP2PAsync(_http, HttpMethod.Post, "https://directory.example/api/p2p/announce", ann);
            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    // A 2xx response whose body cannot be parsed is only logged. The announce
                    // still counts as a success, but no commands are read from it.
                    var announceResp = await resp.Content.ReadFromJsonAsync<AnnounceResponse>()
                        .ConfigureAwait(false);
                    // Any pending restart completion is sent before new commands are queued, so
                    // the server sees the earlier command finish first.
                    await CompletePendingRemoteRestartAsync().ConfigureAwait(false);
                    if (announceResp?.remote_update != null)
                        QueueRemoteUpdateCommand(announceResp.remote_update);
                    if (announceResp?.remote_command != null)
                        QueueRemoteMaintenanceCommand(announceResp.remote_command);
                }
                catch (JsonException ex)
                {
                    Log("Announce response JSON ignored: " + ex.Message);
                }
                catch (NotSupportedException ex)
                {
                    Log("Announce response unsupported: " + ex.Message);
                }
                // The reset happens only after a streak of failures, so the recovery log shows how
                // many announces failed.
                if (_consecutiveAnnounceFailures > 0)
                {
                    Log($"Announce OK (apos {_consecutiveAnnounceFailures} falha(s))");
                    _consecutiveAnnounceFailures = 0;
                }
                return true;
            }
            // A 426 starts the normal update check on the UI thread at most once per process
            // because of _updateRequiredHandled. The result is false but is not counted as a
            // consecutive failure.
            if (resp.StatusCode == HttpStatusCode.UpgradeRequired)
            {
                Log("Announce HTTP 426 — mostrando aviso normal de atualizacao");
                if (!_updateRequiredHandled)
                {
                    _updateRequiredHandled = true;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        StatusText.Text = NortaRel.Services.Strings.CheckingUpdate;
                        _ = CheckForUpdatesAsync();
                    });
                }
                return false;
            }
            // A 401 refreshes the P2P token but still counts as a failed announce, so AnnounceLoop
            // backs off before the next try.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                Log("Announce HTTP 401 - renovando token P2P interno");
                await _license.RefreshP2PTokenAsync(_identity.HardwareId, Environment.MachineName, _identity.Id,
                    _identity.MachineProofs, _identity.InstallationId, _identity.IdentityVersion,
                    _identity.MachineProofsV2).ConfigureAwait(false);
            }
            _consecutiveAnnounceFailures++;
            Log($"Announce HTTP {(int)resp.StatusCode}");
            return false;
        }
        catch (Exception ex) { _consecutiveAnnounceFailures++; Log("Announce failed: " + ex.GetType().Name + ": " + ex.Message); return false; }
    }

    /// <summary>
    /// Waits 500 ms, then reports how the active connection is routed. When a nominated path is
    /// known, its remote candidate type replaces the plain candidate type and gets suffixes. For
    /// example, token T over tcp on ipv6 becomes T_tcp_v6, and T over udp on ipv4 becomes T_v4.
    /// Errors are only logged, and the response status is not checked.
    /// </summary>
    private async System.Threading.Tasks.Task ReportIceTypeAsync()
    {
        try
        {
            // Pequena espera para a conexão estabilizar e o candidato nominado ser definitivo.
            await System.Threading.Tasks.Task.Delay(500);
            if (_peer == null) return;
            var t = _peer.GetActiveIceCandidateType();
            if (string.IsNullOrEmpty(t)) { Log("ReportIceType: tipo indisponivel"); return; }
            var iceType = IceTaxonomy.Token(t);
            var path = _peer.GetActiveIcePath();
            if (path is { } nominatedPath)
            {
                iceType = IceTaxonomy.Token(nominatedPath.RemoteType);
                if (string.Equals(nominatedPath.Protocol, "tcp", StringComparison.OrdinalIgnoreCase))
                    iceType += "_tcp";
                iceType += string.Equals(nominatedPath.Family, "ipv6", StringComparison.OrdinalIgnoreCase)
                    ? "_v6"
                    : "_v4";
            }
            string url = "https://directory.example/api/p2p/report-ice-type";
            var json = SignalingPayloadCore.IceTypeReport(
                _sessionConnUuid, _identity.Id, iceType, _sessionGeneration, path?.Protocol, path?.Family);
            using var resp = await SendP2PAsync(_http, HttpMethod.Post, url, json);
            Log($"ReportIceType sent: ice_type={iceType} protocol={path?.Protocol ?? "?"} family={path?.Family ?? "?"}");
        }
        catch (Exception ex) { Log("ReportIceType ERR: " + ex.Message); }
    }

    /// <summary>
    /// Returns false only when busy is true, the response is 2xx, and the JSON body has orphan set
    /// to true. Every other case returns true, including an exception.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SetBusyAsync(bool busy, string fromId, string toId, string? ownerId = null, string? connUuid = null, int generation = 0)
    {
        try
        {
            string url = "https://directory.example/api/p2p/busy/" + Uri.EscapeDataString(_identity.Id);
            var json = SignalingPayloadCore.Busy(busy, ownerId, fromId, toId, connUuid, generation);
            using var resp = await SendP2PAsync(_http, HttpMethod.Post, url, json);
            Log($"SetBusy({busy}, owner={ownerId ?? "legacy"}) sent");
            if (busy && resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (doc.RootElement.TryGetProperty("orphan", out var orphan) &&
                    orphan.ValueKind == JsonValueKind.True)
                {
                    Log("SetBusy: servidor recusou ARM orfao");
                    return false;
                }
            }
            return true;
        }
        catch (Exception ex) { Log("SetBusy ERR: " + ex.Message); return true; }
    }

    /// <summary>
    /// The video-dead registration runs on the calling thread, and any error there is logged
    /// without stopping the cleanup. A failure in GetActiveIceProtocol just leaves the transport
    /// null.
    /// </summary>
    private void OnViewerSessionClosed(NortaRel.Services.ViewerSession session)
    {
        try
        {
            var teardownReason = session.Peer?.LastDisconnectReason;
            string? closedTransport = null;
            try { closedTransport = session.Peer?.GetActiveIceProtocol(); } catch { }
            if (TransportEscalationPolicy.IsVideoDeadTeardown(teardownReason) &&
                !string.IsNullOrEmpty(session.PeerId))
            {
                RegisterVideoDeadTeardown(session.PeerId, teardownReason, closedTransport, session.Peer?.TransportHistoryContext);
            }
        }
        catch (Exception ex) { Log("VideoDeadTeardown register ERR: " + ex.Message); }
        // The registry and status text belong to the UI thread, so the cleanup is posted to the
        // Dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            // Remove a entrada so se ainda for EXATAMENTE esta sessao.
            if (!(_viewerSessions.TryGetValue(session.PeerId, out var current) &&
                  ReferenceEquals(current, session) &&
                  _viewerSessions.Remove(session.PeerId)))
            {
                // An older session instance for the same peer id closed after a newer one took its
                // slot, so the newer entry is kept.
                Log($"ViewerSession {session.PeerId}: fechamento atrasado ignorado no registro");
            }
            // Busy is released even when the registry entry was not removed, with ToId passed as
            // the owner.
            _ = SetBusyAsync(false, session.FromId, session.ToId, session.ToId);
            Log($"ViewerSession {session.PeerId} fechada (restam {_viewerSessions.Count})");
            // Only the last closed session resets the status text, and the text depends on whether
            // the license is valid.
            if (_viewerSessions.Count == 0)
                StatusText.Text = _license.IsValid
                    ? string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id)
                    : NortaRel.Services.Strings.ReadyPasteId;
        });
    }

    /// <summary>
    /// The first refresh comes 12 hours after start. A false result is logged and the loop keeps
    /// the same cadence, and only cancellation of ct ends it.
    /// </summary>
    private async System.Threading.Tasks.Task P2PTokenRefreshLoopAsync(System.Threading.CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromHours(12), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            try
            {
                bool ok = await _license.RefreshP2PTokenAsync(_identity.HardwareId, Environment.MachineName, _identity.Id,
                    _identity.MachineProofs, _identity.InstallationId, _identity.IdentityVersion,
                    _identity.MachineProofsV2).ConfigureAwait(false);
                Log("P2P token periodic refresh: " + (ok ? "OK" : "adiado"));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Log("P2P token periodic refresh ERR: " + ex.GetType().Name + ": " + ex.Message); }
        }
    }

    private async System.Threading.Tasks.Task AnnounceLoop(CancellationToken ct)
    {
        // Backoff exponencial sobre falhas consecutivas (5 s ate 30 s).
        // Um announce OK devolve a cadencia normal de 30 s e zera o backoff.
        int failureDelayMs = 5_000;
        // The first announce happens 5 s after the loop starts.
        int nextDelayMs = 5_000;
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(nextDelayMs, ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            if (await AnnounceAsync())
            {
                nextDelayMs = 30_000;
                failureDelayMs = 5_000;
            }
            else
            {
                // Trace: repeated failures wait 5, 10, 20, 30, 30 s. Each failure uses the current
                // failureDelayMs and then doubles it up to a cap of 30000.
                nextDelayMs = failureDelayMs;
                failureDelayMs = Math.Min(failureDelayMs * 2, 30_000);
            }
        }
    }

    /// <summary>
    /// Every 15 s it posts a heartbeat for the current session fields, whose response is not read,
    /// then keeps or releases busy. Network, cancellation and JSON errors are swallowed, and other
    /// exception types leave the loop.
    /// </summary>
    private async System.Threading.Tasks.Task HeartbeatLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                string url = "https://directory.example/api/p2p/heartbeat";
                var hbJson = SignalingPayloadCore.Heartbeat(
                    _sessionConnUuid, _identity.Id, _sessionToId, _sessionGeneration);
                using var resp = await SendP2PAsync(_http, HttpMethod.Post, url, hbJson, ct).ConfigureAwait(false);
                bool hasRealSession = TemSessaoDeVerdade();
                // So reafirma busy=true se ha sessao viva. Caso contrario, libera
                // explicitamente o busy orfao do host.
                if (!string.IsNullOrEmpty(_sessionToId) && hasRealSession)
                {
                    // busy=true is reaffirmed only while a peer id is set and TemSessaoDeVerdade
                    // reports recent traffic on a real session.
                    await SetBusyAsync(true, _identity.Id, _sessionToId!, _sessionToId, _sessionConnUuid, _sessionGeneration).ConfigureAwait(false);
                }
                else if (!string.IsNullOrEmpty(_sessionToId))
                {
                    string peer = _sessionToId!;
                    Log($"Heartbeat: _sessionToId={peer} sem sessao ativa; liberando busy orfao");
                    // The session fields are cleared before the release call, so the next
                    // heartbeat no longer names the old peer even if this release fails.
                    _sessionToId = null;
                    _sessionConnUuid = null;
                    _sessionGeneration = 0;
                    await SetBusyAsync(false, _identity.Id, peer, peer).ConfigureAwait(false);
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            catch (JsonException) { }
            try { await Task.Delay(15000, ct); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

}
