/*
 * Keeps the main peer and this PC's public identity usable across incoming invites, network
 * changes and updates, and shows NAT and licence state in the window. A network change runs
 * RefreshNetworkIdentityAsync, which retries InitAsync until a grace period ends, then
 * re-announces and starts two NAT probes: DetectAndShowNatAsync for the NAT type and
 * DetectNatBehaviorAsync for mapping and filtering. Both probes end in ApplyNatUi, which sets
 * PeerService.SymmetricNatObservation and announces again. A shared generation counter lets a
 * newer refresh discard older behavior results, and interlocked flags stop refreshes and remote
 * update workers from overlapping. Manual, startup and remote update paths cancel pending
 * connections and pass tray and directory hooks to the installer.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using NortaRel.Core;
using NortaRel.Services;
using static NortaRel.Services.SafeRun;

namespace NortaRel.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serialized by _mainPeerResetGate. If the current peer holds any session or host state, it is
    /// swapped for a new one from CreateMainPeer and the old host objects are handed to
    /// QueueDetachedHostStateCleanup. Returns false only when the swap is lost or a prepare call
    /// fails. Only the caller id "idle-rearm" runs PrepareForIncomingAsync; any other id gets true
    /// without a prepare.
    /// </summary>
    private async Task<bool> EnsureFreshMainPeerForIncomingInviteAsync(string callerSignalingId, CancellationToken ct)
    {
        await _mainPeerResetGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var oldPeer = _peer;
            // Any one condition forces a rebuild: no peer yet, a non-zero session epoch, an
            // established link or a live host session.
            bool hasUsableState = oldPeer == null
                || oldPeer.CurrentSessionEpoch > 0
                || oldPeer.IsEstablished
                || _hostSession != null;
            bool idleRearm = string.Equals(callerSignalingId, "idle-rearm", StringComparison.Ordinal);
            // With nothing to reset, the existing peer is reused. Ordinary invites return true at
            // once, and the idle rearm only does a non-forced prepare on it.
            if (!hasUsableState)
                return !idleRearm
                    || oldPeer == null
                    || await oldPeer.PrepareForIncomingAsync(force: false, ct).ConfigureAwait(false);

            Log($"Incoming invite {callerSignalingId}: recreating main PeerService "
                + $"epoch={oldPeer?.CurrentSessionEpoch ?? -1} established={(oldPeer?.IsEstablished == true ? 1 : 0)}");

            // Each host-side field is taken into a local and nulled before the new peer is
            // installed, so no code sees old host objects next to the new peer. From here the
            // cleanup queue owns them.
            var oldHeartbeat = _heartbeatCts;
            _heartbeatCts = null;
            var oldHostSession = _hostSession;
            _hostSession = null;
            var oldRemoteFile = _remoteFile;
            _remoteFile = null;
            var oldFileTransfer = _fileTransfer;
            _fileTransfer = null;
            var oldClipboard = _clipboard;
            _clipboard = null;
            var previousInfo = _myInfo;

            var freshPeer = CreateMainPeer();
            _peer = freshPeer;
            QueueDetachedHostStateCleanup(
                oldHeartbeat,
                oldHostSession,
                oldRemoteFile,
                oldFileTransfer,
                oldClipboard,
                oldPeer);

            // Keep the last confirmed endpoint for the next Heartbeat/Register.
            _myInfo = previousInfo;
            // If _peer no longer points at the peer just created, the new instance is disposed and
            // false is returned, so it never lingers unreferenced.
            if (!ReferenceEquals(_peer, freshPeer))
            {
                Safe(() => freshPeer.Dispose());
                return false;
            }

            // Example: caller id "abc" returns true without preparing; "idle-rearm" returns
            // whatever the non-forced PrepareForIncomingAsync reports.
            bool ready = !idleRearm
                || await freshPeer.PrepareForIncomingAsync(force: false, ct).ConfigureAwait(false);
            string readyReason = idleRearm ? "prewarmed while idle" : "ready immediately";
            Log($"Incoming invite {callerSignalingId}: fresh main PeerService {readyReason}={ready} "
                + $"endpoint={(previousInfo != null ? previousInfo.PublicIp + ":" + previousInfo.PublicPort : "ice-discovery")}");
            return ready;
        }
        finally
        {
            // Released in finally so a cancelled prepare or a throw cannot leave the gate held.
            // WaitAsync throwing on cancellation happens before the try, so no release is owed
            // then.
            _mainPeerResetGate.Release();
        }
    }

    /// <summary>
    /// Shows the cached NAT result first so the panel fills quickly, then runs live detection,
    /// which replaces the display and the cache. Any failure is logged and nothing else happens.
    /// </summary>
    private async Task DetectAndShowNatAsync()
    {
        try
        {
            var cached = Network.Nat.NatTypeDetector.LoadCached();
            if (cached != null)
            {
                await Dispatcher.InvokeAsync(() => ApplyNatUi(cached));
                Log($"NAT type (cached): {cached.Type}");
            }
            // If live detection throws, the cached result stays on screen and nothing new is
            // saved.
            var result = await Network.Nat.NatTypeDetector.DetectAsync();
            await Dispatcher.InvokeAsync(() => ApplyNatUi(result));
            Network.Nat.NatTypeDetector.SaveCached(result);
            Log($"NAT type: {result.Type} ({result.Detail})");
        }
        catch (Exception ex) { Log($"NAT detect failed: {ex.Message}"); }
    }

    // True while the network-change migration (see
    // OnNetworkChanged -> RefreshNetworkIdentityAsync) is still in progress.
    internal bool NetworkMigrationInProgress =>
        Volatile.Read(ref _networkMigrationInProgress) != 0;

    // NetworkChange events are forwarded to RefreshNetworkIdentityAsync on the
    // UI thread; its in-flight guard drops overlapping refreshes.
    private void OnNetworkChanged()
    {
        Dispatcher.BeginInvoke(async () =>
        { await SafeRun.SafeAsync(RefreshNetworkIdentityAsync); });
    }

    // Re-announce this PC with its CURRENT public IP/port after a network
    // change. MUST be called on the UI thread (matches OnNetworkChanged's
    // BeginInvoke).
    private async Task RefreshNetworkIdentityAsync()
    {
        // With no peer there is nothing to re-initialize or announce.
        if (_peer == null) return;

        // Debounce: eliminate concurrent calls by network changes
        if (Interlocked.Exchange(ref _netRefreshInFlight, 1) != 0)
        {
            Log("NetworkChange: refresh ja em andamento - ignorando");
            return;
        }

        // Bumping the generation makes any DetectNatBehaviorAsync from an earlier refresh drop its
        // results, because its generation no longer matches. All NAT evidence and the detector
        // cache are then cleared.
        int natGeneration = Interlocked.Increment(ref _natBehaviorGeneration);
        _natMappingBehavior = "";
        _natFilteringBehavior = "";
        _natMappedPortPrimary = 0;
        _natMappedPortAlternate = 0;
        _restrictiveNatFiltering = false;
        _behaviorSymmetricObservation = (0, 0);
        PeerService.SymmetricNatObservation = (0, 0);
        _lastNatResult = null;
        Network.Nat.NatTypeDetector.InvalidateCache();
        NatText.Text = Strings.CheckingNetwork;
        NatDot.Fill = new SolidColorBrush(Color.FromRgb(227, 179, 65));

        var previousEndpoint = _myInfo;
        bool activeSession = HasAnyRemoteActivity;
        // An active remote session gets its own grace constant, so the retry window depends on
        // activity at the moment the change was seen.
        int graceMs = activeSession
            ? ActiveSessionNetworkMigrationGraceMs
            : IdleNetworkMigrationGraceMs;
        // TickCount64 is a monotonic millisecond counter, so elapsed-time checks below are
        // unaffected by clock changes.
        long migrationStarted = Environment.TickCount64;
        Interlocked.Exchange(ref _networkMigrationInProgress, 1);
        // Mark endpoint as unavailable while the peer re-initializes.
        _myInfo = null;
        try
        {
            Log($"NetworkChange: migracao iniciada active_session={(activeSession ? 1 : 0)} grace_ms={graceMs}");

            PeerInfo? fresh = null;
            int attempts = 0;
            // Retries InitAsync until it yields a PeerInfo or the grace window is used up.
            // Example: if 300 ms remain and NetworkMigrationRetryMs is larger, the wait is cut to
            // 300 ms. A grace of zero or less skips the loop, which counts as a timeout.
            while (Environment.TickCount64 - migrationStarted < graceMs)
            {
                attempts++;
                fresh = await _peer.InitAsync().ConfigureAwait(false);
                if (fresh != null) break;
                int remaining = (int)Math.Max(
                    0L, graceMs - (Environment.TickCount64 - migrationStarted));
                if (remaining <= 0) break;
                await Task.Delay(Math.Min(NetworkMigrationRetryMs,
                    remaining)).ConfigureAwait(false);
            }
            // On timeout the previous endpoint is removed from the directory, _myInfo stays null
            // and only the NAT panel is refreshed. The finally block clears both flags.
            if (fresh == null)
            {
                await MarkDirectoryOfflineAsync(previousEndpoint).ConfigureAwait(false);
                Log($"NetworkChange: migracao expirou attempts={attempts} "
                    + $"elapsed_ms={Environment.TickCount64 - migrationStarted}; "
                    + "endpoint anterior removido");
                await DetectAndShowNatAsync().ConfigureAwait(false);
                return;
            }
            _myInfo = fresh;
            // Behavior detection runs in the background, tagged with this refresh's generation so
            // a later refresh can discard its results.
            _ = Task.Run(() => DetectNatBehaviorAsync(natGeneration));
            Interlocked.Exchange(ref _lastEndpointRefreshTick,
                Environment.TickCount64);
            // The forced incoming-transport prepare only runs when there was no remote activity at
            // the start of the migration.
            if (!activeSession)
            {
                bool ready = await _peer.PrepareForIncomingAsync(force: true).ConfigureAwait(false);
                Log($"NetworkChange: incoming transport refreshed ready={ready}");
            }
            // Cleared before announcing so NetworkMigrationInProgress reads false during
            // AnnounceAsync. The finally block clears it again for the timeout and exception
            // paths.
            Interlocked.Exchange(ref _networkMigrationInProgress, 0);
            Log($"NetworkChange: migracao concluida attempts={attempts} "
                + $"elapsed_ms={Environment.TickCount64 - migrationStarted} "
                + $"endpoint={fresh.PublicIp}:{fresh.PublicPort} local={fresh.LocalIp}");

            // The announce here is followed by NAT detection, whose ApplyNatUi announces once more
            // with the new NAT type.
            await AnnounceAsync().ConfigureAwait(false);
            await DetectAndShowNatAsync().ConfigureAwait(false);
        }
        finally
        {
            Volatile.Write(ref _networkMigrationInProgress, 0);
            Volatile.Write(ref _netRefreshInFlight, 0);
        }
    }

    /// <summary>
    /// Checks the generation twice: after the slow probe, and again on the UI thread, because a
    /// refresh may start between the two.
    /// </summary>
    private async Task DetectNatBehaviorAsync(int generation)
    {
        try
        {
            var res = await Network.Nat.NatBehaviorDetector.DetectAsync()
                .ConfigureAwait(false);
            if (Volatile.Read(ref _natBehaviorGeneration) != generation)
                return;
            _natMappingBehavior = res.MappingBehavior.ToString();
            _natFilteringBehavior = res.FilteringBehavior.ToString();
            _natMappedPortPrimary = res.MappedPortPrimary;
            _natMappedPortAlternate = res.MappedPortAlternate;
            // Filtering counts as restrictive when it depends on the remote address, with or
            // without the port.
            _restrictiveNatFiltering =
                res.FilteringBehavior is Network.Nat.NatBehaviorDetector.Filtering.AddressDependent
                    or Network.Nat.NatBehaviorDetector.Filtering.AddressAndPortDependent;
            bool observedSymmetric =
                    res.MappingBehavior is Network.Nat.NatBehaviorDetector.Mapping.AddressDependent
                        or Network.Nat.NatBehaviorDetector.Mapping.AddressAndPortDependent;
            // Ports are recorded only for port-dependent mapping with both ports positive.
            // Example: AddressAndPortDependent with 40001/40017 stores (40001, 40017); the same
            // mapping with an alternate port of 0 stores (0, 0).
            _behaviorSymmetricObservation =
                observedSymmetric
                && res.MappedPortPrimary > 0
                && res.MappedPortAlternate > 0
                    ? (res.MappedPortPrimary, res.MappedPortAlternate)
                    : (0, 0);
            if (_restrictiveNatFiltering)
                Log($"NAT5780: filtering restrito ({res.FilteringBehavior}) — UDP/STUN segue disponivel");
            if (observedSymmetric)
                Log($"NAT5780: mapping port-dependent ({res.MappedPortPrimary}/{res.MappedPortAlternate})");
            ReportNatBehaviorTelemetry(res);
            // Re-applying the last NAT result recomputes SymmetricNatObservation from the new
            // mapping evidence and announces through ApplyNatUi. With no NAT result yet, it
            // announces directly.
            await Dispatcher.InvokeAsync(() =>
            {
                if (Volatile.Read(ref _natBehaviorGeneration) != generation)
                    return;
                if (_lastNatResult != null) ApplyNatUi(_lastNatResult);
                else _ = AnnounceAsync();
            });
        }
        catch (Exception ex) { Log($"NAT5780 detect failed: {ex.Message}"); }
    }

    /// <summary>
    /// Null NAT type when no probe result exists yet; the policy combines it with the mapping
    /// behavior string, which is empty until behavior detection succeeds.
    /// </summary>
    private string? EffectiveLocalNatType =>
        NatMappingEvidencePolicy.EffectiveNatType(
            _lastNatResult?.Type.ToString(),
            _natMappingBehavior);

    private void ApplyNatUi(Network.Nat.NatProbeResult r)
    {
        // Cone, restricted and open results show green as compatible. Symmetric and unrecognized
        // results show amber, and SymmetricUdpFw shows red as UDP blocked.
        var (color, text) = r.Type switch
        {
            Network.Nat.NatType.FullCone       => (Color.FromRgb(63, 185, 80),   Strings.NatCompatible),
            Network.Nat.NatType.Restricted      => (Color.FromRgb(63, 185, 80),   Strings.NatCompatible),
            Network.Nat.NatType.ConeNat         => (Color.FromRgb(63, 185, 80),   Strings.NatCompatible),
            Network.Nat.NatType.OpenInternet    => (Color.FromRgb(63, 185, 80),   Strings.NatCompatible),
            Network.Nat.NatType.Symmetric       => (Color.FromRgb(227, 179, 65),  Strings.NatSymmetric),
            Network.Nat.NatType.SymmetricUdpFw  => (Color.FromRgb(248, 81, 73),   Strings.NatUdpBlocked),
            _                                   => (Color.FromRgb(227, 179, 65),  Strings.NatUnknown),
        };
        NatDot.Fill         = new SolidColorBrush(color);
        NatText.Text        = text;
        NatText.Foreground  = new SolidColorBrush(color); // ← text always in the same color as the bullet
        _lastNatResult      = r;
        // When the policy finds the NAT symmetric from the type or the mapping, the two probe
        // public ports are published, with 0 for a missing endpoint. Otherwise the behavior
        // observation is used, which is (0, 0) unless port-dependent mapping was seen.
        PeerService.SymmetricNatObservation =
            NatMappingEvidencePolicy.IsSymmetric(r.Type.ToString(), _natMappingBehavior)
                ? (r.PublicA?.Port ?? 0, r.PublicB?.Port ?? 0)
                : _behaviorSymmetricObservation;
        _ = AnnounceAsync(); // re-announce with the 5780 evidence in hand (see DetectNatBehaviorAsync)
    }

    private void OnNatPanelClick(object sender, MouseButtonEventArgs e)
    {
        // The dialog gets a snapshot of the current NAT result, identity id and behavior strings,
        // and is shown modally over this window.
        var dlg = new NetworkDiagnosticDialog(_lastNatResult, _identity?.Id,
            _natMappingBehavior, _natFilteringBehavior);
        dlg.Owner = this;
        dlg.ShowDialog();
    }

    // ── Microphone sharing toggle (mute-by-policy) ────────────────────────
    // Flips the host-side capture gate AND persists the preference, so the
    // button state survives restarts.
    private void ToggleMic()
    {
        // The preference is saved before it is applied to the peer, so it persists even if the
        // peer update throws inside Safe. _peer is read once so the null check and the assignment
        // use the same object.
        bool muted = !UserPrefs.Current.HostMicMuted;
        UserPrefs.Current.HostMicMuted = muted;
        UserPrefs.Save();
        var peer = _peer;
        if (peer != null) Safe(() => peer.MicMuted = muted);
        UpdateMicUi();
    }

    // The Audio button opens a dropdown; the microphone sharing toggle lives
    // in its menu (green on / red off).
    private void OnAudioBtnClick(object sender, RoutedEventArgs e)
    {
        // The flag blocks a second menu while one is open; the Closed handler clears it.
        if (_audioMenuOpen) return;
        var menu = DarkMenu.Create(AudioBtn);
        _audioMenuOpen = true;
        menu.Closed += (_, _) => _audioMenuOpen = false;

        bool muted = UserPrefs.Current.HostMicMuted;
        // The menu is rebuilt on every click, so label and check mark always reflect the saved
        // preference. Clicking the item calls ToggleMic.
        var micItem = DarkMenu.Item(muted ? Strings.MicShareOff : Strings.MicShareOn,
            !muted, (_, _) => ToggleMic(), Strings.MicShareTooltip);
        menu.Items.Add(micItem);

        menu.IsOpen = true;
    }

    // Keeps the Audio button's live dot in sync with HostMicMuted.
    private void UpdateMicUi()
    {
        if (AudioBtn is null) return;
        bool muted = UserPrefs.Current.HostMicMuted;
        // ApplyTemplate makes the template's named parts exist before FindName, which would
        // otherwise find nothing if the button has not rendered yet.
        AudioBtn.ApplyTemplate();
        var micDot = (AudioBtn.Template)?.FindName("AudioMicDot", AudioBtn) as Ellipse;
        if (micDot is not null)
            micDot.Fill = new SolidColorBrush(muted
                ? Color.FromRgb(248, 81, 73)
                : Color.FromRgb(0, 255, 136));
    }

    /// <summary>
    /// Branches in priority order: checking shows amber; valid shows amber for trial or green when
    /// licensed; host-only shows amber; anything else shows red with the licence error or a default
    /// text.
    /// </summary>
    private void UpdateLicenseUi()
    {
        if (_license.IsChecking)
        {
            LicDot.Fill        = new SolidColorBrush(Color.FromRgb(227, 179, 65));
            LicText.Text       = Strings.VerifyingLicense;
            LicActionText.Text = "";
        }
        else if (_license.IsValid)
        {
            if (_license.IsTrial)
            {
                LicDot.Fill  = new SolidColorBrush(Color.FromRgb(227, 179, 65));
                LicText.Text = string.Format(Strings.LicenseTrial, _license.DaysRemaining);
            }
            else
            {
                LicDot.Fill  = new SolidColorBrush(Color.FromRgb(63, 185, 80));
                // A missing customer name shows as a dash and a missing plan as empty text.
                LicText.Text = string.Format(
                    Strings.LicenseLicensed, _license.CustomerName ?? "—", _license.Plan ?? "", _license.DaysRemaining);
            }
            LicActionText.Text = Strings.ChangeKey;
        }
        else if (_license.CanHost)
        {
            LicDot.Fill        = new SolidColorBrush(Color.FromRgb(227, 179, 65));
            LicText.Text       = Strings.HostModeBadge;
            LicActionText.Text = Strings.InsertKey;
        }
        else
        {
            LicDot.Fill  = new SolidColorBrush(Color.FromRgb(248, 81, 73));
            LicText.Text = _license.Error ?? Strings.LicenseNone;
            LicActionText.Text = Strings.InsertKey;
        }
    }

    // ===== Update (botão "Atualizar") =====
    private async void OnCheckUpdate(object sender, RoutedEventArgs e)
    {
        // A plain bool is enough because this async void handler starts and resumes on the UI
        // thread. The flag is reset in finally.
        if (_manualUpdateRunning) return;
        _manualUpdateRunning = true;
        try
        {
            CancelPendingConnectionForUserRequestedUpdate("manual_link");
            StatusText.Text = Strings.CheckingUpdate;
            bool available;
            // A throwing check is treated as no update, so it falls through to the status branches
            // below.
            try
            {
                available = await _update.CheckAsync(force: false);
            }
            catch (Exception ex)
            {
                Log("OnCheckUpdate: CheckAsync threw " + ex.GetType().Name + ": " + ex.Message);
                available = false;
            }
            // With no update, a recorded failure reason shows check-failed, a known latest version
            // shows already-latest, and anything else shows check-failed.
            if (available)
            {
                StatusText.Text = Strings.DownloadingUpdate;
                // Progress is marshalled to the UI with BeginInvoke. The directory, tray-removal
                // and tray-restore helpers are passed as the installer's hooks. A successful
                // result leaves the status text unchanged here.
                bool ok = await _update.DownloadAndInstallAsync(
                    p => Dispatcher.BeginInvoke(() => StatusText.Text = string.Format(Strings.DownloadingPct, p)),
                    onPreStopAsync: PrepareForUserRequestedUpdateAsync,
                    onProcessExitAsync: PrepareTrayForProcessExitAsync,
                    onAbortedAfterPrestopAsync: RestoreTrayAfterAbortedUpdateAsync);
                if (!ok)
                {
                    StatusText.Text = Strings.UpdateFailed;
                }
            }
            else if (!string.IsNullOrEmpty(_update.LastCheckFailureReason))
            {
                StatusText.Text = Strings.UpdateCheckFailed;
            }
            else if (!string.IsNullOrEmpty(_update.LatestVersion))
            {
                StatusText.Text = string.Format(Strings.AlreadyLatestVersion, UpdateService.CurrentVersion);
            }
            else
            {
                StatusText.Text = Strings.UpdateCheckFailed;
            }
        }
        finally
        {
            _manualUpdateRunning = false;
        }
    }

    // Checa novas versões em background na inicialização; se achar e não
    // houver atividade remota, instala sozinho.
    private async Task CheckForUpdatesAsync()
    {
        try
        {
            bool hasUpdate = await _update.CheckAsync(force: false).ConfigureAwait(false);
            if (!hasUpdate) return;
            // Runs on the UI thread so HasAnyRemoteActivity and _updateInstallStarting are read
            // where they are written. An active session defers the install to a later check.
            await Dispatcher.InvokeAsync(() =>
            {
                if (HasAnyRemoteActivity)
                {
                    Log("Startup update " + _update.LatestVersion +
                        " deferred: remote activity is active.");
                    return;
                }
                if (_updateInstallStarting) return;
                _updateInstallStarting = true;
                Log("Startup update " + _update.LatestVersion + ": instalando automaticamente.");
                StatusText.Text = Strings.DownloadingUpdate;
                CancelPendingConnectionForUserRequestedUpdate("startup_auto");
                // Not awaited, so install exceptions never reach the outer catch. The continuation
                // marshals back to the UI thread, clears the flag and shows failure for a faulted,
                // cancelled or false result.
                _update.DownloadAndInstallAsync(
                    p => Dispatcher.BeginInvoke(() => StatusText.Text = string.Format(Strings.DownloadingPct, p)),
                    onPreStopAsync: PrepareForUserRequestedUpdateAsync,
                    onProcessExitAsync: PrepareTrayForProcessExitAsync,
                    onAbortedAfterPrestopAsync: RestoreTrayAfterAbortedUpdateAsync)
                    .ContinueWith(t => Dispatcher.BeginInvoke(() =>
                    {
                        _updateInstallStarting = false;
                        if (!t.IsCompletedSuccessfully || !t.Result)
                            StatusText.Text = Strings.UpdateFailed;
                    }), TaskScheduler.Default);
            });
        }
        catch (Exception ex) { Log($"Startup update check failed: {ex.GetType().Name}: {ex.Message}"); }
    }

    private void CancelPendingConnectionForUserRequestedUpdate(string source)
    {
        // Does nothing unless a connection is in progress or the connect handler is busy.
        if (!_connecting && !_onConnectBusy) return;
        Log("User-requested update: cancelling pending connection source=" + source
            + " peer=" + (_connectingPeerId ?? "unknown"));
        _onConnectBusy = false;
        ForceClearConnectingState("user_requested_update_" + source);
    }

    /// <summary>
    /// The UI step is skipped when the dispatcher is unavailable or shutting down, which surfaces
    /// as the two caught exceptions. The directory is still marked offline with the updating reason
    /// afterwards.
    /// </summary>
    private async Task PrepareForUserRequestedUpdateAsync()
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                CancelPendingConnectionForUserRequestedUpdate("before_install");
                StatusText.Text = Strings.DownloadingUpdate;
            });
        }
        catch (InvalidOperationException) { }
        catch (TaskCanceledException) { }
        // Remove this installation from directory discovery while the
        // installer replaces files and the app restarts.
        await MarkDirectoryOfflineAsync(_myInfo, MaintenanceReasonUpdating)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A failed tray removal is only logged; shutdown continues either way.
    /// </summary>
    private async Task PrepareTrayForProcessExitAsync()
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (_tray != null && !_tray.RemoveIconForProcessExit())
                    Log("Tray NIM_DELETE failed before process exit; continuing shutdown.");
            });
        }
        catch (InvalidOperationException) { }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// Puts the tray icon back when an update stops after the pre-stop hook; failures are only
    /// logged.
    /// </summary>
    private async Task RestoreTrayAfterAbortedUpdateAsync()
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                if (_tray != null && !_tray.RestoreIconAfterAbortedExit())
                    Log("Tray NIM_ADD failed while restoring after aborted update.");
            });
        }
        catch (InvalidOperationException) { }
        catch (TaskCanceledException) { }
    }

    /// <summary>
    /// The policy filters by command id, type and target version against the current version. The
    /// CompareExchange lets only one worker run. A command arriving while a worker runs is logged
    /// and not queued here.
    /// </summary>
    private void QueueRemoteUpdateCommand(RemoteUpdateCommandPayload command)
    {
        if (!RemoteUpdateCommandPolicy.ShouldExecute(
            command.command_id,
            command.command_type,
            command.target_version,
            UpdateService.CurrentVersion,
            out var reason))
        {
            Log($"Remote update command ignored id={command.command_id} " +
                $"target={command.target_version ?? "-"} reason={reason}");
            return;
        }
        if (Interlocked.CompareExchange(ref _remoteUpdateCommandRunning, 1, 0) != 0)
        {
            Log($"Remote update command deferred locally id={command.command_id}: " +
                "worker already active");
            return;
        }

        _ = Task.Run(async () =>
        {
            try { await RunRemoteUpdateCommandAsync(command).ConfigureAwait(false); }
            catch (Exception ex)
            {
                Log($"Remote update command crashed id={command.command_id}: " +
                    $"{ex.GetType().Name}: {ex.Message}");
                // A crash in the worker is acknowledged as failed with the exception type name.
                // The running flag is released in finally either way.
                await AckRemoteUpdateCommandAsync(command.command_id, "failed",
                    ex.GetType().Name).ConfigureAwait(false);
            }
            finally { Interlocked.Exchange(ref _remoteUpdateCommandRunning, 0); }
        });
    }

    /// <summary>
    /// Closes viewer and host sessions on the UI thread, iterating a copy of the viewer sessions so
    /// the dictionary is not enumerated while they are disposed. Each dispose is wrapped in Safe,
    /// so one failure does not stop the rest.
    /// </summary>
    private async Task EndActiveSessionsForForcedUpdateAsync(long commandId)
    {
        try
        {
            await Dispatcher.InvokeAsync(() =>
            {
                Log($"Remote update forcado id={commandId}: encerrando sessoes " +
                    "ativas antes de instalar");
                CancelPendingConnectionForUserRequestedUpdate("forced_remote_update");
                foreach (var session in _viewerSessions.Values.ToList())
                    Safe(session.Dispose);
                _viewerSessions.Clear();
                Safe(() => _hostSession?.Dispose());
                _hostSession = null;
            }).Task.ConfigureAwait(false);
        }
        catch (InvalidOperationException) { }
        catch (TaskCanceledException) { }
        // Give workers a short bounded chance to observe dispose/cancellation
        // before the installer stops the process.
        await Task.Delay(1500).ConfigureAwait(false);
    }
}
