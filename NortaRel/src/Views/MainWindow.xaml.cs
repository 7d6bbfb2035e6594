/*
 * Main window of a peer-to-peer remote-access client. On load, StartAsync sets several background
 * tasks running: update checks, NAT detection and warm-ups. It then wires the tray and two
 * dispatcher timers. Meanwhile the device identifies itself with the license server, while a main
 * PeerService warms up in parallel, and nothing is announced until identify finishes. Each
 * PeerService gets its own disconnect callback, which compares itself by reference with the
 * current _peer, so replaced instances cannot tear down live state. Session state (_sessionToId,
 * _sessionConnUuid, _sessionGeneration) is shared by the reaper timer and the disconnect path;
 * both snapshot it before clearing, then release the busy entry and re-arm incoming transport.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using NortaRel.Services;
using NortaRel.Core;
using NortaRel.Network;
using System.Security.Cryptography;
using NortaRel.Network.Nat;
using NortaRel.Media.Video;
using System.Runtime.InteropServices;

namespace NortaRel.Views;

public partial class MainWindow : Window
{
    private const string DIRECTORY_BASE = "https://directory.example/api/p2p";
    private int _silentAutoUpdateRunning;
    private int _remoteUpdateCommandRunning;

    private int _remoteMaintenanceCommandRunning;

    // ── Service references ──────────────────────────────────────────────────
    private TrayService? _tray;
    /// <summary>
    /// Read once in the constructor. It starts the window minimized with no taskbar entry; the
    /// Loaded handler then hides the window and restores ShowInTaskbar, so a later show gets a
    /// normal taskbar button.
    /// </summary>
    private readonly bool _startMinimized;
    /// <summary>
    /// The current main transport. It can be replaced, so callbacks and rearm tasks compare their
    /// captured instance against this field by reference before acting.
    /// </summary>
    private PeerService? _peer;
    private PeerInfo? _myInfo;
    private CancellationTokenSource? _announceCts;
    private CancellationTokenSource? _waitCts;
    private Task? _waitSupervisorTask;
    /// <summary>Cancels the connect attempt currently in flight.</summary>
    private CancellationTokenSource? _connectCts;

    /// <summary>Peer id of the connect attempt currently in flight, or null when idle.</summary>
    private volatile string? _connectingPeerId;

    // Monotonic generation for connect attempts.
    private int _connectGen;
    /// <summary>
    /// 0/1 flag flipped with Interlocked.Exchange in QueueIncomingTransportRearm, so at most one
    /// rearm task runs at a time; it returns to 0 in that task's finally.
    /// </summary>
    private int _incomingRearmInFlight;

    // Cached result of the last NAT detection.
    private NortaRel.Network.Nat.NatProbeResult? _lastNatResult;

    // Set when the window should really close instead of hiding.
    private bool _forceClose;

    /// <summary>
    /// The pending offer, caller id, connection UUID and generation are cleared together when the
    /// current main peer disconnects.
    /// </summary>
    private string? _pendingSdpOffer;
    private string? _pendingCallerSignalingId;
    private string? _pendingConnUuid;
    private int _pendingGeneration;
    private ClipboardService? _clipboard;
    private FileTransferService? _fileTransfer;
    private HostSession? _hostSession;
    private RemoteFileService? _remoteFile;

    // ── State ───────────────────────────────────────────────────────────────
    private readonly IdentityService _identity = new();
    private readonly LicenseService _license = new();
    private readonly RecentsService _recents = new();
    private readonly UpdateService _update = new();

    // Completed once the background initialization finishes (either outcome).
    private readonly TaskCompletionSource<bool> _initReadyTcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    // Serializes main PeerService replacement.
    private readonly SemaphoreSlim _mainPeerResetGate = new(1, 1);
    /// <summary>
    /// Case-insensitive keys, so ids differing only in letter case share one entry; the entry count
    /// feeds the idle check given to SystemPromotionService.
    /// </summary>
    private readonly Dictionary<string, ViewerSession> _viewerSessions =
        new(StringComparer.OrdinalIgnoreCase);
    // Consecutive announce failures; reset to 0 on success.
    private int _consecutiveAnnounceFailures;

    // ── Busy / maintenance heartbeat ───────────────────────────────────────
    private const string MaintenanceReasonUpdating = "updating";
    private const string MaintenanceReasonRestarting = "restarting";
    private CancellationTokenSource? _heartbeatCts;
    // Busy state of the current session, released by target and connection id.
    private string? _sessionToId;
    /// <summary>
    /// Together with _sessionToId and _sessionGeneration this identifies the live session; the
    /// reaper and the disconnect handler always clear all three together.
    /// </summary>
    private string? _sessionConnUuid;
    private int _sessionGeneration;
    private bool _updateInstallStarting;
    private bool _manualUpdateRunning;
    private bool _updateRequiredHandled;
    /// <summary>
    /// Zero means idleness is not being tracked; otherwise it holds the Environment.TickCount64
    /// value at which the reaper first saw the host session without recent inbound data.
    /// </summary>
    private long _hostSessionPeerIdleSinceTicks;
    private static int _natMappedPortPrimary;
    private static int _natMappedPortAlternate;
    private static bool _restrictiveNatFiltering;
    // Guard: track whether the current status is a license error so we can auto-clear it
    // once a license check returns valid.
    private bool _statusIsLicenseError;
    private bool _peerIdFormatting; // guards re-entrant peer id formatting
    private bool _onConnectBusy;
    private volatile bool _connecting;
    private long _connectingSinceTick;
    private const int ConnectingZombieTimeoutMs = 25_000;

    // Endpoint freshness, refreshed by each announce.
    private long _lastEndpointRefreshTick;
    private const int EndpointStaleMs = 45_000;
    private long _inviteLoopRestarts;
    private long _inviteLoopActivityTick;
    private const int InviteLoopLivenessTimeoutMs = 45_000;

    private int _netRefreshInFlight;
    private int _networkMigrationInProgress;
    private const int ActiveSessionNetworkMigrationGraceMs = 12_000;
    private const int IdleNetworkMigrationGraceMs = 3_000;
    private const int NetworkMigrationRetryMs = 750;
    private int _natBehaviorGeneration;

    public MainWindow()
    {
        InitializeComponent();
        WindowIconService.Apply(this);
        _startMinimized = StartupOptions.ShouldStartMinimized();
        if (_startMinimized)
        {
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }
        VersionText.Text = "v" + (Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?");
        MyIdText.Text = _identity.Id;
        RecentsList.ItemsSource = _recents.Items;
        InitLanguageCombo();
        LanguageService.LanguageChanged += OnLanguageServiceChanged;
        // The XAML holds no translated text: the current language's strings are applied once here.
        OnLanguageServiceChanged();
        // The event can fire off the UI thread, so the handler marshals through BeginInvoke. The
        // outer catches cover a dispatcher that is already shutting down, and the inner catch
        // covers a window that is closing.
        _license.RevalidatedFromBackground += () =>
        {
            try
            {
                Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        UpdateLicenseUi();
                        // The status is replaced only when it currently shows a license error and
                        // initialization produced peer info, so unrelated status messages stay
                        // untouched.
                        if (_myInfo != null && _license.IsValid && _statusIsLicenseError)
                        {
                            _statusIsLicenseError = false;
                            StatusText.Text = string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id);
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Window is closing; ignore.
                    }
                });
            }
            catch (TaskCanceledException) { }
            catch (InvalidOperationException) { }
        };
        Loaded += async (_, _) =>
        {
            // The window is marked healthy before StartAsync runs, so a failure inside StartAsync
            // does not change that mark.
            StartupHealth.MarkHealthy();
            if (_startMinimized)
            {
                Hide();
                ShowInTaskbar = true;
            }
            await StartAsync();
        };
        Closing += OnClosing;
    }

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <summary>
    /// Builds a fresh request for each call, so auth from P2PAuthState is applied per request. A
    /// null body sends no content. The request is disposed when this method returns, but the
    /// response is not, so callers must dispose it, as the connection-end call does with using.
    /// </summary>
    private static async Task<HttpResponseMessage> SendP2PAsync(
        HttpClient client,
        HttpMethod method,
        string url,
        object? body = null,
        CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(method, url);
        if (body != null)
            request.Content = JsonContent.Create<object>(body);
        P2PAuthState.Apply(request);
        return await client.SendAsync(request, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Can be called from any thread. Off the UI thread it uses a blocking Dispatcher.Invoke, so
    /// the background identify task waits until the new id is shown.
    /// </summary>
    private void RefreshLocalIdentityUi()
    {
        void Apply()
        {
            MyIdText.Text = _identity.Id;
            // The ready text is written only when init finished, no connect is running and no host
            // session exists; otherwise the id label changes but the status is left as is.
            if (_myInfo != null && !_connecting && _hostSession == null)
                StatusText.Text = string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id);
        }
        if (Dispatcher.CheckAccess()) Apply();
        else Dispatcher.Invoke(Apply);
    }

    /// <summary>Initialize the language combo from the persisted language code.</summary>
    private void InitLanguageCombo()
    {
        var entry = LanguageService.All.FirstOrDefault(x => x.Code == LanguageService.Current);
        // When the persisted code matches no known language, the button falls back to this fixed
        // label.
        LangBtn.Content = entry?.Display ?? "Português";
    }

    private bool _langMenuOpen;
    private bool _audioMenuOpen;

    private void OnLangBtnClick(object sender, RoutedEventArgs e)
    {
        // Stops a second click from stacking another menu; the flag is cleared only by the menu's
        // Closed event.
        if (_langMenuOpen) return;
        var menu = DarkMenu.Create(LangBtn);
        _langMenuOpen = true;
        menu.Closed += (_, _) => _langMenuOpen = false;
        var entries = LanguageService.All.ToList();
        for (int i = 0; i < entries.Count; i++)
        {
            // Each iteration copies the entry into its own local, so each click handler applies
            // its own language. Dividers go between items only: three languages give five menu
            // items.
            var capturedEntry = entries[i];
            var isCurrent = capturedEntry.Code == LanguageService.Current;
            var item = DarkMenu.Item(capturedEntry.Display, isCurrent, (_, _) =>
            {
                LanguageService.SetLanguage(capturedEntry.Code);
                LangBtn.Content = capturedEntry.Display;
            });
            menu.Items.Add(item);
            if (i < entries.Count - 1)
                menu.Items.Add(DarkMenu.Divider());
        }
        menu.IsOpen = true;
    }

    /// <summary>Refresh every static XAML string after a language change.</summary>
    private void OnLanguageServiceChanged()
    {
        // Marshal to UI thread; the window may already be closing.
        Dispatcher.BeginInvoke(() =>
        {
            try
            {
                YourIdLabel.Text = NortaRel.Services.Strings.YourIdLabel;
                CopyMyIdBtn.Content = NortaRel.Services.Strings.Copy;
                NatPanel.ToolTip = NortaRel.Services.Strings.NatTooltip;
                OtherPcIdLabel.Text = NortaRel.Services.Strings.OtherPcIdLabel;
                ConnectBtn.Content = NortaRel.Services.Strings.Connect;
                RecentsLabel.Text = NortaRel.Services.Strings.Recents;
                SupportLabel.Text = NortaRel.Services.Strings.Support;
                BuyLicenseRun.Text = NortaRel.Services.Strings.BuyLicense;
                CheckUpdateRun.Text = NortaRel.Services.Strings.CheckUpdateLink;

                // Re-derive the always-visible license bar from cached license state.
                UpdateLicenseUi();

                // If a NAT result is cached, refresh its label text in the new
                // language without re-probing the network.
                var cached = NatTypeDetector.LoadCached();
                // Uses the stored NAT result, so switching language never triggers a new network
                // probe; with no cached result the label shows the "checking" text.
                if (cached != null) ApplyNatUi(cached);
                else NatText.Text = NortaRel.Services.Strings.CheckingNetwork;

                // Ready status string includes the user's id, so swap if currently shown.
                if (_myInfo != null && _license.IsValid)
                    StatusText.Text = string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id);
            }
            catch (System.InvalidOperationException)
            {
                // Window is closing; ignore.
            }
        });
    }

    // ── Initialisation ──────────────────────────────────────────────────────

    private async Task StartAsync()
    {
        // These tasks are not awaited; StartAsync goes on at once, and their results show up only
        // through their own UI or log updates.
        _ = Task.Run(CheckForUpdatesAsync);
        _ = Task.Run(SilentAutoUpdateLoopAsync);

        _ = Task.Run(DetectAndShowNatAsync);

        // Prime the router's port-mapping discovery in the background.
        _ = Task.Run(() => UPnPService.WarmupDiscoveryAsync());

        _ = Task.Run(() => NetworkPathSelector.WarmupAsync());

        // Warm up the screen capture encoder in the background. Fire-and-forget;
        // never blocks UI.
        _ = Task.Run(async () =>
        {
            try
            {
                // The three-second delay keeps encoder prewarm out of the busiest part of startup;
                // any failure is swallowed because the encoder loads on first use anyway.
                await Task.Delay(TimeSpan.FromSeconds(3));
                ScreenCaptureService.PrewarmEncoderPath(Log);
            }
            catch
            {
                // Warm-up failure is not fatal — encoder loads on first use.
            }
        });

        // The generation is read once here and passed in, tying this detection run to the value
        // current at startup.
        var natBehaviorGeneration = Volatile.Read(ref _natBehaviorGeneration);
        _ = Task.Run(() => DetectNatBehaviorAsync(natBehaviorGeneration));

        try
        {
            // When tray creation throws, only a log line is written. _tray stays null, and the
            // show-window trigger below then falls back to Show, Normal state and Activate.
            _tray = new TrayService(this);
            // The tray's Exit is the forced close OnClosing waits for: the app shuts down.
            _tray.ExitRequested += () =>
            {
                // _forceClose is set before Shutdown so OnClosing treats this close as a real exit
                // and does not just hide the window.
                _forceClose = true;
                Application.Current.Shutdown();
            };
            _tray.Initialize();
        }
        catch (Exception ex) { Log("Tray init failed: " + ex.GetType().Name + ": " + ex.Message); }

        ShowWindowTriggerService.Start(() =>
        {
            if (_tray != null)
                _tray.ShowWindow();
            else
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            }
        });

        // Periodic watchdog: if the status still shows an active session after
        // _hostSession is gone, reset it to the ready text.
        var stuckStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // Every 2 s. The session check is passed as a lambda, so the host session is inspected
        // only when ShouldReset asks for it.
        stuckStatusTimer.Tick += (_, _) => SafeRun.Safe(() =>
        {
            if (!SessionWatchdogCore.ShouldReset(
                StatusText.Text,
                NortaRel.Services.Strings.SharingScreenPrefix,
                () => _hostSession is null || _hostSession.IsDisposed))
                return;
            _hostSession = null;
            StatusText.Text = SessionWatchdogCore.ReadyText(
                _license.IsValid,
                _myInfo is not null,
                NortaRel.Services.Strings.ReadyWithId,
                _identity.Id,
                NortaRel.Services.Strings.ReadyPasteId);
        });
        stuckStatusTimer.Start();

        // Host session reaper: while a host session is active but the peer has had
        // no inbound data (or none for 90s), track how long it stays idle and let
        // HostSessionReaperPolicy decide when to dispose the session, release its
        // busy entry and re-arm the incoming transport.
        var busyResetTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        busyResetTimer.Tick += (_, _) => SafeRun.Safe(() =>
        {
            long inboundAge = _peer?.InboundDataAgeMs ?? -1;
            // An inbound age of -1 means there is no peer. When no host session is active, or
            // inbound data is known and younger than the policy timeout, tracking is reset and
            // nothing is torn down.
            if (!HasActiveHostSession || (inboundAge >= 0 && inboundAge < HostSessionReaperPolicy.PeerIdleTimeoutMs))
            { _hostSessionPeerIdleSinceTicks = 0; return; }
            // The first idle tick only records the start time and returns, so disposal needs at
            // least one later tick. For example, with the start recorded at T, the tick at T+10000
            // passes idleSinceHost = 10000 to ShouldDispose.
            if (_hostSessionPeerIdleSinceTicks == 0)
            { _hostSessionPeerIdleSinceTicks = Environment.TickCount64; return; }
            long idleSinceHost = Environment.TickCount64 - _hostSessionPeerIdleSinceTicks;
            if (!HostSessionReaperPolicy.ShouldDispose(HasActiveHostSession, inboundAge, idleSinceHost)) return;
            Log("HostSessionReaper: sessao de host sem trafego de entrada ha " +
                $"{idleSinceHost}ms (inbound_age={inboundAge}ms) — descartando");
            _hostSessionPeerIdleSinceTicks = 0;
            SafeRun.Safe(() => _hostSession?.Dispose());
            _hostSession = null;
            // Release by (peer,UUID).
            string? reapedTo = _sessionToId;
            _sessionToId = null;
            _sessionConnUuid = null;
            _sessionGeneration = 0;
            if (!string.IsNullOrEmpty(reapedTo))
                _ = SetBusyAsync(false, _identity.Id, reapedTo, reapedTo);
            // After the host session is reaped, the current peer is re-armed, so this host can
            // accept a new incoming session.
            if (_peer is { } reapedPeer)
                QueueIncomingTransportRearm(reapedPeer, "reaper");
        });
        busyResetTimer.Start();

        StatusText.Text = string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id);
        UpdateMicUi();

        // Idle when there is no session, no connect in progress and no other visible window.
        SystemPromotionService.Start(
            isIdle: () => _hostSession is null && !_connecting && !_onConnectBusy
                          && _viewerSessions.Count <= 0
                          && !System.Windows.Application.Current.Windows
                              .Cast<Window>()
                              .Any(w => !ReferenceEquals(w, this) && w.IsVisible),
            isMinimized: () => !IsVisible || WindowState == WindowState.Minimized);

        UpdateLicenseUi();

        // Identify this device with the license server in the background; the
        // transport startup below waits for it before announcing.
        var identifyTask = Task.Run(async () =>
        {
            try
            {
                // The pre-migration device and peer ids are captured first because migration and
                // reset change _identity; the reset path further down still needs the originals.
                var originalDeviceId = _identity.HardwareId;
                var originalPeerId = _identity.Id;
                if (_identity.NeedsUniqueIdentityMigration)
                {
                    // Before migrating, the device identifies under the old ids with identity
                    // version 1, then asks the server to move to the unique hardware and display
                    // ids.
                    await _license.IdentifyAsync(
                        originalDeviceId,
                        Environment.MachineName,
                        originalPeerId,
                        _identity.MachineProofs,
                        _identity.InstallationId,
                        1,
                        _identity.MachineProofsV2);
                    if (await _license.MigrateToUniqueIdentityAsync(
                        originalDeviceId,
                        originalPeerId,
                        _identity.UniqueHardwareId,
                        _identity.InstallationId,
                        Environment.MachineName,
                        _identity.UniqueDisplayId,
                        _identity.MachineProofsV2))
                    {
                        // When the server returns no canonical id, the old peer id is kept. The
                        // P2P identity cache is cleared before promotion, so later calls do not
                        // reuse credentials for the old id.
                        var newPeerId = _license.CanonicalPeerId ?? originalPeerId;
                        var licensePreserved = _license.LastIdentityMigrationPreservedLicense;
                        _license.ClearP2PIdentityCache();
                        _identity.PromoteToUniqueIdentity(newPeerId);
                        RefreshLocalIdentityUi();
                        // Only the first eight characters of each device id are logged.
                        Log($"Identity v2 migrated: {originalPeerId}/{originalDeviceId[..8]}"
                            + $" -> {_identity.Id}/{_identity.HardwareId[..8]}"
                            + $"; license_preserved={licensePreserved}");
                    }
                }

                await _license.IdentifyAsync(
                    _identity.HardwareId,
                    Environment.MachineName,
                    _identity.Id,
                    _identity.MachineProofs,
                    _identity.InstallationId,
                    _identity.IdentityVersion,
                    _identity.MachineProofsV2);
                // Rotation happens only when the server requires both an identity reset and an
                // installation rotation, and the local rotation succeeds. The device then
                // identifies again under the new installation id.
                if (_license.IdentityResetRequired
                    && _license.RotateInstallationRequired
                    && _identity.RotateInstallationIdentity())
                {
                    _license.ClearP2PIdentityCache();
                    await _license.IdentifyAsync(
                        _identity.HardwareId,
                        Environment.MachineName,
                        _identity.Id,
                        _identity.MachineProofs,
                        _identity.InstallationId,
                        _identity.IdentityVersion,
                        _identity.MachineProofsV2);
                    Log($"Copied installation identity rotated: peer={_identity.Id}");
                }

                // The reset path needs a pending migration, a reset request and a non-blank token.
                // It migrates from the ids captured at the top to the current machine's ids, then
                // adopts any different canonical id the server reports.
                if (_identity.NeedsUniqueIdentityMigration
                    && _license.IdentityResetRequired
                    && !string.IsNullOrWhiteSpace(_license.IdentityResetToken))
                {
                    var token = _license.IdentityResetToken!;
                    if (_identity.ResetToCurrentMachine())
                    {
                        _license.ClearP2PIdentityCache();
                        var migrated = await _license.MigrateIdentityAsync(
                            originalDeviceId,
                            originalPeerId,
                            _identity.HardwareId,
                            Environment.MachineName,
                            _identity.Id,
                            _identity.MachineProofs,
                            token);
                        var canonicalAfterMigration = _license.CanonicalPeerId;
                        if (migrated
                            && !string.IsNullOrWhiteSpace(canonicalAfterMigration)
                            && !string.Equals(canonicalAfterMigration, _identity.Id, StringComparison.Ordinal))
                        {
                            _identity.TryAdoptCanonicalPeerId(canonicalAfterMigration);
                            RefreshLocalIdentityUi();
                        }
                    }
                }

                // Last reconciliation: when the server's canonical id differs from the local one
                // and is adopted, the device identifies again, so the server sees the adopted id.
                var canonical = _license.CanonicalPeerId;
                if (!string.IsNullOrWhiteSpace(canonical)
                    && !string.Equals(canonical, _identity.Id, StringComparison.Ordinal)
                    && _identity.TryAdoptCanonicalPeerId(canonical))
                {
                    RefreshLocalIdentityUi();
                    Log("Identity recovered from server: peer ID -> " + _identity.Id);
                    await _license.IdentifyAsync(
                        _identity.HardwareId,
                        Environment.MachineName,
                        _identity.Id,
                        _identity.MachineProofs,
                        _identity.InstallationId,
                        _identity.IdentityVersion,
                        _identity.MachineProofsV2);
                }
            }
            catch (Exception ex)
            {
                Log($"License identify failed: {ex.GetType().Name}: {ex.Message}");
            }

            // Always refresh the license bar, even if identify threw.
            await Dispatcher.InvokeAsync(UpdateLicenseUi);
        });

        try
        {
            // Create the transport and start warming it up while identify runs;
            // nothing is announced until identify has finished.
            _peer = CreateMainPeer();
            var initTask = _peer.InitAsync();
            var incomingWarmupTask = _peer.PrepareForIncomingAsync();

            await identifyTask;
            var incomingReady = await incomingWarmupTask;
            Log($"Startup incoming transport ready={incomingReady}");
            // The invite supervisor and network-change handling start only after identify and
            // incoming warm-up have finished.
            _waitCts = new CancellationTokenSource();
            _waitSupervisorTask = Task.Run(() => InviteLoopSupervisorAsync(_waitCts.Token));
            NetworkChangeWatcher.NetworkChanged += OnNetworkChanged;

            _myInfo = await initTask;
            Log("InitAsync returned: " + (_myInfo?.PublicIp ?? "null"));

            // Signal dependent services that the background initialization has
            // completed, regardless of outcome.
            _initReadyTcs.TrySetResult(_myInfo != null);

            if (_myInfo == null)
            {
                // Without public endpoint info, nothing is announced and no announce or token
                // loops start; the status shows the no-STUN text.
                StatusText.Text = string.Format(NortaRel.Services.Strings.ReadyNoStun, _identity.Id);
                return;
            }

            // Never announce synchronously on the Dispatcher.
            Log("Calling AnnounceAsync (fire-and-forget)...");
            _ = AnnounceAsync();

            // Periodic re-announce so the server always has a fresh IP/heartbeat.
            _announceCts = new CancellationTokenSource();
            // One token source controls both the re-announce loop and the P2P token refresh loop,
            // so cancelling it stops both.
            _ = Task.Run(() => AnnounceLoop(_announceCts.Token));
            _ = Task.Run(() => P2PTokenRefreshLoopAsync(_announceCts.Token));

            StatusText.Text = _license.IsValid
                ? string.Format(NortaRel.Services.Strings.ReadyWithId, _identity.Id)
                : string.Format(NortaRel.Services.Strings.HostModeExpired, _identity.Id);
            // Records that the status shows a license problem, so a later background revalidation
            // can replace it with the ready text.
            _statusIsLicenseError = !_license.IsValid;

        }
        catch (Exception ex)
        {
            StatusText.Text = string.Format(NortaRel.Services.Strings.ErrorGeneric, ex.Message);
            _initReadyTcs.TrySetResult(false);  // signal failure
        }
    }

    /// <summary>Create the main PeerService and wire its disconnect callback.</summary>
    private PeerService CreateMainPeer()
    {
        // The callback captures this exact instance, so OnMainPeerDisconnected can tell whether
        // the peer that fired is still the current one.
        var peer = new PeerService();
        peer.PeerDisconnected += () => OnMainPeerDisconnected(peer);
        return peer;
    }

    private void OnMainPeerDisconnected(PeerService owner)
    {
        SafeRun.Safe(() =>
        {
            // A replaced peer must not tear down the live session. It may only release a leftover
            // busy entry, and only when no host session is active and the current peer is not
            // established.
            if (!ReferenceEquals(_peer, owner))
            {
                Log("Ignoring stale main-peer disconnect callback");
                // A replaced peer disconnected: when no host session is active and the
                // current peer is not established, release any residual busy entry so
                // the host is not left busy.
                if (!HasActiveHostSession)
                {
                    if (_peer?.IsEstablished != true && !string.IsNullOrEmpty(_sessionToId))
                    {
                        string freedTo = _sessionToId!;
                        string? fromId = _identity?.Id;
                        Log($"Stale disconnect sem sessao viva: liberando busy de {freedTo}");
                        _sessionConnUuid = null;
                        _sessionGeneration = 0;
                        _sessionToId = null;
                        _ = SetBusyAsync(false, fromId, freedTo, freedTo);
                    }
                }
                return;
            }

            // The busy/maintenance heartbeat is cancelled, disposed and nulled before any session
            // state is cleared.
            SafeRun.Safe(() =>
            {
                _heartbeatCts?.Cancel();
                _heartbeatCts?.Dispose();
                _heartbeatCts = null;
            });

            // Record a video-dead teardown for the active target before releasing state.
            if (TransportEscalationPolicy.IsVideoDeadTeardown(owner.LastDisconnectReason)
                && !string.IsNullOrEmpty(_sessionToId))
            {
                string? activeIceProto = null;
                try { activeIceProto = owner.GetActiveIceProtocol(); } catch { }
                RecordTransportMediaOutcome(owner, 0, 0, earlyUdpDrop: true);
                RegisterVideoDeadTeardown(
                    _sessionToId, owner.LastDisconnectReason, activeIceProto,
                    owner.TransportHistoryContext);
            }

            // The session fields are copied first because they are cleared just below, while the
            // connection-end post and busy release run later.
            string? endUuid = _sessionConnUuid;
            int endGeneration = _sessionGeneration;
            string? endFrom = _identity?.Id;
            string? endTo = _sessionToId;
            // A connection-end report is sent when either the connection UUID is known or both
            // endpoint ids are known. The response is disposed as soon as it arrives.
            if (!string.IsNullOrEmpty(endUuid) || (!string.IsNullOrEmpty(endFrom) && !string.IsNullOrEmpty(endTo)))
            {
                SafeRun.SafeAsync(async () =>
                {
                    const string connectionEndUrl = "https://directory.example/api/p2p/connection-end";
                    var payload = SignalingPayloadCore.ConnectionEnd(endUuid, endFrom, endTo, endGeneration);

                    using var resp = await SendP2PAsync(_http, HttpMethod.Post, connectionEndUrl, payload);
                });
            }

            // Release exactly the event owner's busy entry.
            if (!string.IsNullOrEmpty(endTo))
                _ = SetBusyAsync(false, endFrom, endTo, endTo);

            {
                // All session and pending-offer state is cleared together; _connecting is dropped
                // because the session's occupant is gone.
                _sessionConnUuid = null;
                _sessionGeneration = 0;
                _sessionToId = null;
                _pendingCallerSignalingId = null;
                _pendingSdpOffer = null;
                _pendingConnUuid = null;
                _pendingGeneration = 0;
                // The occupant died, so no connect is in progress anymore.
                _connecting = false;
                // Re-arm the incoming transport while that peer still owns the incoming role.
                QueueIncomingTransportRearm(owner, "disconnect");
            }
        });
    }

    private void QueueIncomingTransportRearm(PeerService owner, string reason)
    {
        // Single-flight: when a rearm is already queued this call does nothing, so a burst of
        // disconnects and reaper ticks produces one rearm.
        if (Interlocked.Exchange(ref _incomingRearmInFlight, 1) != 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // After a 120 ms pause the owner is checked again; if _peer has been replaced in
                // the meantime, that newer instance is left alone.
                await Task.Delay(120).ConfigureAwait(false);
                if (!ReferenceEquals(_peer, owner)) return;
                var ready = await EnsureFreshMainPeerForIncomingInviteAsync(
                    "idle-rearm", CancellationToken.None).ConfigureAwait(false);
                Log($"Incoming transport rearm reason={reason} ready={ready}");
                // The device announces only when the incoming transport reports ready, so the
                // directory is not sent endpoints that cannot take an invite.
                if (ready)
                    await AnnounceAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"Incoming transport rearm failed reason={reason}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                // Cleared in finally, so a failed or skipped rearm never blocks later ones.
                Interlocked.Exchange(ref _incomingRearmInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Takes the objects as arguments, so the caller can null its own fields first and leave
    /// disposal to a thread-pool task. Each disposal runs in its own SafeRun.Safe, so one failure
    /// does not skip the rest. The heartbeat is cancelled before disposal, and the peer is disposed
    /// last.
    /// </summary>
    private static void QueueDetachedHostStateCleanup(
        CancellationTokenSource? heartbeat,
        HostSession? hostSession,
        RemoteFileService? remoteFile,
        FileTransferService? fileTransfer,
        ClipboardService? clipboard,
        PeerService? peer)
    {
        _ = Task.Run(() =>
        {
            SafeRun.Safe(() =>
            {
                heartbeat?.Cancel();
                heartbeat?.Dispose();
            });
            SafeRun.Safe(() => hostSession?.Dispose());
            SafeRun.Safe(() => remoteFile?.Dispose());
            SafeRun.Safe(() => fileTransfer?.Dispose());
            SafeRun.Safe(() => clipboard?.Dispose());
            SafeRun.Safe(() => peer?.Dispose());
        });
    }
}
