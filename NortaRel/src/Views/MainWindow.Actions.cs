using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NortaRel.Core;
using NortaRel.Services;

namespace NortaRel.Views;

/// <summary>
/// The main window's own actions: copy the ID, connect to a typed or recent peer, enter a licence
/// key, and the small status helpers the connect flow calls on the UI thread.
/// </summary>
public partial class MainWindow
{
    private void OnCopyMyId(object sender, RoutedEventArgs e)
    {
        // The copy goes through the helper agent, as the support e-mail does.
        StatusText.Text = InputService.SetClipboardTextViaAgent(_identity.Id, 1500)
            ? string.Format(Strings.Get("IdCopied"), _identity.Id)
            : Strings.Get("ErrorCopyId");
    }

    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        try { await ConnectToPeerIdAsync(PeerIdBox.Text); }
        catch (Exception ex)
        {
            Log($"OnConnect EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            StatusText.Text = string.Format(Strings.Get("ConnectionFailed"), ex.Message);
        }
    }

    private async void OnRecentPicked(object sender, SelectionChangedEventArgs e)
    {
        if (RecentsList.SelectedItem is not RecentEntry recent) return;
        // The selection is cleared so the same recent can be picked again.
        RecentsList.SelectedIndex = -1;
        PeerIdBox.Text = recent.PeerId;
        try { await ConnectToPeerIdAsync(recent.PeerId); }
        catch (Exception ex)
        {
            Log($"OnRecentPicked EXCEPTION: {ex.GetType().Name}: {ex.Message}");
            StatusText.Text = string.Format(Strings.Get("ConnectionFailed"), ex.Message);
        }
    }

    /// <summary>
    /// The ID as the directory lists it ("123-456-789"), from any typing of its nine digits; null
    /// when the text does not hold exactly nine digits.
    /// </summary>
    private static string? NormalizePeerId(string? text)
    {
        var digits = new string((text ?? "").Where(char.IsAsciiDigit).ToArray());
        return digits.Length == 9 ? $"{digits[..3]}-{digits[3..6]}-{digits[6..]}" : null;
    }

    /// <summary>
    /// Viewer start: looks the peer up in the directory (waiting while it is updating) and hands
    /// its entry to <see cref="ConnectToRemoteAsync"/>.
    /// </summary>
    private async Task ConnectToPeerIdAsync(string? typed)
    {
        var peerId = NormalizePeerId(typed);
        if (peerId == null)
        {
            StatusText.Text = Strings.Get("TypeFullId");
            return;
        }
        if (string.Equals(peerId, _identity.Id, StringComparison.Ordinal))
        {
            StatusText.Text = Strings.Get("CannotConnectSelf");
            return;
        }
        // Without a valid licence this PC only hosts; the viewer's reconnect stops when the server
        // refuses the licence.
        if (_license.IsConnectionBlocked)
        {
            StatusText.Text = Strings.Get("ExpiredConnectBlocked");
            return;
        }
        // A connecting state older than the zombie timeout belongs to an attempt that never ended.
        if (_connecting
            && Environment.TickCount64 - Interlocked.Read(ref _connectingSinceTick) > ConnectingZombieTimeoutMs)
            ForceClearConnectingState("zombie");
        if (_onConnectBusy) return;
        _onConnectBusy = true;
        // One telemetry session follows the connect from the lookup to the end of the flow.
        var bootstrapTelemetry = new SessionQualityTelemetry("connect", "");
        PeerInfo remote;
        DirectoryEntry entry;
        try
        {
            StatusText.Text = string.Format(Strings.Get("SearchingId"), peerId);
            using var resp = await LookupWaitingForMaintenanceAsync(peerId, bootstrapTelemetry);
            // Cleared when the attempt was cancelled (an update started) during the lookup.
            if (!_onConnectBusy) return;
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                StatusText.Text = string.Format(Strings.Get("IdNotFound"), peerId);
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                StatusText.Text = string.Format(Strings.Get("DirectoryLookupFailed"), "HTTP " + (int)resp.StatusCode);
                return;
            }
            DirectoryEntry? found;
            try { found = await resp.Content.ReadFromJsonAsync<DirectoryEntry>(); }
            catch (JsonException)
            {
                StatusText.Text = Strings.Get("InvalidServerResponse");
                return;
            }
            if (found == null || !found.Ok)
            {
                StatusText.Text = string.Format(Strings.Get("IdNotFound"), peerId);
                return;
            }
            entry = found;
            remote = ToPeerInfo(found);
        }
        catch (HttpRequestException ex)
        {
            StatusText.Text = string.Format(Strings.Get("DirectoryLookupFailed"), ex.Message);
            return;
        }
        catch (TaskCanceledException ex)
        {
            StatusText.Text = string.Format(Strings.Get("DirectoryLookupFailed"), ex.Message);
            return;
        }
        finally
        {
            // Only the lookup is guarded: a newer Connect may take over the connect that follows.
            _onConnectBusy = false;
        }
        await ConnectToRemoteAsync(peerId, entry.hostname ?? "", asViewer: true, remote,
            entry.app_version, incomingContext: null, bootstrapTelemetry);
    }

    /// <summary>A directory entry as the transport reads it.</summary>
    private static PeerInfo ToPeerInfo(DirectoryEntry entry) =>
        new(entry.public_ip, entry.public_port, entry.local_ip ?? string.Empty, entry.local_port)
        {
            PublicEndpointV4 = entry.public_endpoint_v4 ?? "",
            PublicEndpointV6 = entry.public_endpoint_v6 ?? "",
            NatType = entry.nat_type ?? "",
            NatMapping = entry.nat_mapping ?? "",
            NatFiltering = entry.nat_filtering ?? "",
        };

    /// <summary>
    /// Refreshes the peer's entry from the signalling server's lookup before a retry. Null on a
    /// non-success status, an unparsable body, ok=false or a cancel of <paramref name="ct"/>.
    /// </summary>
    private async Task<PeerInfo?> ResolvePeerInfoAsync(string peerId, CancellationToken ct)
    {
        try
        {
            using var lookupResp = await SendP2PAsync(_http, HttpMethod.Get,
                "https://signal.example/api/p2p/lookup/" + Uri.EscapeDataString(peerId),
                null, ct).ConfigureAwait(false);
            if (!lookupResp.IsSuccessStatusCode)
                return null;
            var lookup = await lookupResp.Content.ReadFromJsonAsync<DirectoryEntry>(ct).ConfigureAwait(false);
            return lookup == null || !lookup.Ok ? null : ToPeerInfo(lookup);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return null; }
        catch (HttpRequestException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Licence action: the key typed in the dialog is sent to the licence server; the dialog's Buy
    /// (an empty key) opens the purchase page as the Buy link does.
    /// </summary>
    private async void OnLicAction(object sender, MouseButtonEventArgs e)
    {
        var dlg = new LicenseInputDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        var key = dlg.LicenseKey;
        if (string.IsNullOrWhiteSpace(key))
        {
            OnComprar(sender, e);
            return;
        }
        try
        {
            StatusText.Text = Strings.Get("ValidatingLicense");
            var task = _license.ActivateAsync(key, _identity.HardwareId, Environment.MachineName, _identity.Id);
            UpdateLicenseUi();
            bool ok = await task;
            StatusText.Text = ok
                ? Strings.Get("LicenseActivated")
                : string.Format(Strings.Get("LicenseActivationFailed"), _license.Error ?? Strings.LicenseNone);
            _statusIsLicenseError = !ok;
        }
        catch (Exception ex)
        {
            Log($"License activation failed: {ex.GetType().Name}: {ex.Message}");
            StatusText.Text = string.Format(Strings.Get("LicenseActivationFailed"), ex.Message);
        }
        UpdateLicenseUi();
    }

    /// <summary>Cancels the connect in flight and frees the connecting state at once.</summary>
    private void ForceClearConnectingState(string reason)
    {
        Log($"ForceClearConnectingState reason={reason} peer={_connectingPeerId ?? "-"}");
        SafeRun.Safe(() => _connectCts?.Cancel());
        _connecting = false;
        _connectingPeerId = null;
        Interlocked.Exchange(ref _connectingSinceTick, 0);
    }

    /// <summary>
    /// Brings the live viewer window of this peer to the front; false when there is none, so a new
    /// connect starts.
    /// </summary>
    private bool TryActivateExistingViewer(string peerId)
    {
        if (!Dispatcher.CheckAccess())
            return Dispatcher.Invoke(() => TryActivateExistingViewer(peerId));
        return _viewerSessions.TryGetValue(peerId, out var existing) && existing.TryActivateWindow();
    }

    private void StartWaitingForAnswer(string displayName) =>
        StatusText.Text = string.Format(Strings.ConnectingViaWebrtc, displayName);

    private void StopWaitingForAnswer(string message) => StatusText.Text = message;

    private void ShowRetryMessage(int attempt, int maxAttempts) =>
        StatusText.Text = string.Format(Strings.Reconnecting, attempt, maxAttempts);

    /// <summary>Shows that this PC's screen is shared with the peer; returns the text shown.</summary>
    private string ShowSharingWithPeer(string displayName)
    {
        var text = string.Format(Strings.SharingScreenWith, displayName);
        StatusText.Text = text;
        return text;
    }

    /// <summary>
    /// The established viewer session gets its window, clipboard and file transfer; the window owns
    /// the session from here and the session is registered until it closes.
    /// </summary>
    private void OpenViewerWindow(ViewerSession session, string peerHostname, string peerId)
    {
        Log($"Branch: VIEWER multi-view (sessao {peerId}, total apos abrir: {_viewerSessions.Count + 1})");
        try
        {
            _recents.Add(peerId, peerHostname); // histórico de desktops
            StatusText.Text = Strings.ConnectedOpeningViewer;
            var clipboardService = new ClipboardService(session.Peer);
            var fileTransfer = new FileTransferService(session.Peer);
            var viewerWindow = new ViewerWindow(session.Peer, string.IsNullOrWhiteSpace(peerHostname) ? peerId : peerHostname, fileTransfer);
            viewerWindow.AttachClipboardSession(clipboardService);
            session.AttachEstablished(viewerWindow, clipboardService, fileTransfer, false);
            viewerWindow.Show();
        }
        catch (Exception ex)
        {
            // The caller handed the session over already, so a window that cannot open ends it here.
            Log($"OpenViewerWindow failed: {ex.GetType().Name}: {ex.Message}");
            SafeRun.Safe(session.Dispose);
            StatusText.Text = string.Format(Strings.ErrorGeneric, ex.Message);
            return;
        }
        _ = SetBusyAsync(true, session.FromId ?? _identity.Id, session.ToId ?? peerId, session.ToId,
            session.ConnUuid, session.Generation);
        // Keyed by peer id, so a second connect to the same peer replaces the earlier entry.
        _viewerSessions[peerId] = session;
        session.Closed += OnViewerSessionClosed;
        session.StartLiveTelemetry();
        _ = Task.Run(DetectAndShowNatAsync);
    }
}
