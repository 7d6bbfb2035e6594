/*
 * Runs the viewer side of a remote connection. It cancels any connect still in flight and gets the
 * peer's connection info from a best-effort bootstrap probe, falling back to a directory load. It
 * then makes up to three attempts: each posts an invite and, inside a 20-second window, refreshes
 * the peer endpoint, sends an offer and polls signaling for the answer. On a viewer success the
 * session is handed to a new ViewerWindow and stored in _viewerSessions. Otherwise the finally
 * block disposes the session, clears the busy state and tears down the host-side services in the
 * shared fields.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NortaRel.Services;
using NortaRel.Media;
using NortaRel.Core;
using NortaRel.Network.Signaling;

namespace NortaRel.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Payload da invite sinalizada ao host.</summary>
        private sealed partial class InvitePayload
        {
            /// <summary>
            /// Each property maps to the snake_case JSON key of the same name. Non-null strings
            /// default to empty and ints to zero, so an absent key reads as "" or 0; the nullable
            /// ones stay null when absent.
            /// </summary>
            [JsonPropertyName("from_id")]            public string from_id { get; set; } = "";
            [JsonPropertyName("peer_id")]            public string peer_id { get; set; } = "";
            [JsonPropertyName("public_ip")]          public string public_ip { get; set; } = "";
            [JsonPropertyName("public_port")]        public int public_port { get; set; }
            [JsonPropertyName("local_ip")]           public string? local_ip { get; set; }
            [JsonPropertyName("local_port")]         public int local_port { get; set; }
            [JsonPropertyName("nat_type")]           public string? nat_type { get; set; }
            [JsonPropertyName("nat_mapping")]        public string? nat_mapping { get; set; }
            [JsonPropertyName("nat_filtering")]      public string? nat_filtering { get; set; }
            [JsonPropertyName("nat_port_a")]         public int nat_port_a { get; set; }
            [JsonPropertyName("nat_port_b")]         public int nat_port_b { get; set; }
            [JsonPropertyName("public_endpoint_v4")] public string? public_endpoint_v4 { get; set; }
            [JsonPropertyName("public_endpoint_v6")] public string? public_endpoint_v6 { get; set; }
            /// <summary>
            /// conn_uuid, generation and punch_attempt use the same key names as the anonymous body
            /// posted by PostInviteWithRetryAsync below.
            /// </summary>
            [JsonPropertyName("conn_uuid")]          public string? conn_uuid { get; set; }
            [JsonPropertyName("generation")]         public int generation { get; set; }
            [JsonPropertyName("punch_attempt")]      public int punch_attempt { get; set; }
        }

        /// <summary>Resposta de /api/p2p/invite.</summary>
        private sealed class InviteResponse
        {
            /// <summary>
            /// Deserialized from a successful invite response; ok and superseded are not used to
            /// decide anything here, and superseded only shows up in the log line.
            /// </summary>
            [JsonPropertyName("ok")]               public bool ok { get; set; }
            [JsonPropertyName("conn_uuid")]        public string? conn_uuid { get; set; }
            [JsonPropertyName("superseded")]       public int superseded { get; set; }
            /// <summary>
            /// Nullable so that a missing key (null) is told apart from an explicit false; the
            /// value feeds HostPresencePolicy.NextStreak as is.
            /// </summary>
            [JsonPropertyName("host_listening")]   public bool? host_listening { get; set; }
        }

        /// <summary>
        /// Cliente: gate do viewer (invite + offer/answer) e UI de reconnect.
        /// </summary>
        private async Task ConnectToRemoteAsync(string peerHostname, bool asViewer, string? peerId = null)
        {
            // Cancelling the previous token makes any earlier ConnectToRemoteAsync still running
            // see its own myCts as cancelled, so it abandons its loop and does not open a viewer.
            _connectCts?.Cancel();
            _connectCts = new CancellationTokenSource();
            var cancellationToken = _connectCts.Token;
            // Set to true only in the viewer branch after the window opens; while it stays false,
            // the finally block runs the full failure cleanup.
            bool connectEstablished = false;

            // Guardamos ref pra decidir se o finally fecha a session ou se o
            // viewer assumiu ownership via AttachEstablished.
            ViewerSession? session = null;
            // Keeps this call's own source, because _connectCts can be replaced by a later call;
            // every stale check below reads this copy, not the field.
            var myCts = _connectCts;
            // Becomes true once AttachEstablished hands the session to the viewer window; the
            // finally block disposes the session only while this is false.
            bool sessionOwned = false;

            PeerInfo? probedPeer = null;
            try
            {
                // Persists the target id before any network work, storing an empty string when
                // peerId is null.
                SettingsService.SaveString("P2PTargetPeerId", peerId ?? string.Empty);

                // BEST-EFFORT: falha de bootstrap NAO bloqueia o connect.
                SessionQualityTelemetry bootstrapTelemetry;
                try
                {
                    // Built inside the try so that a throwing constructor or probe both land in
                    // the catch, which supplies a fresh telemetry object.
                    bootstrapTelemetry = new SessionQualityTelemetry();
                    var bootstrapResult = await PreflightSafetyGuard.BootstrapProbeAsync(
                        _http,
                        DIRECTORY_BASE,
                        _identity.Id,
                        peerId ?? string.Empty,
                        asViewer ? PreflightSafetyGuard.ProbeRole.Viewer : PreflightSafetyGuard.ProbeRole.Host,
                        bootstrapTelemetry,
                        Log,
                        cancellationToken).ConfigureAwait(false);
                    probedPeer = bootstrapResult.Peer;
                }
                catch (Exception bootstrapEx)
                {
                    // This catch also swallows OperationCanceledException; the connect continues,
                    // and the loop's ThrowIfCancellationRequested then surfaces the cancellation.
                    Log($"Bootstrap probe failed (best-effort, connect continues): {bootstrapEx.Message}");
                    bootstrapTelemetry = new SessionQualityTelemetry();
                }

                // Falls back to the directory only when the probe returned no peer; this call is
                // given no cancellation token.
                var remote = probedPeer ?? await PreflightSafetyGuard
                    .LoadRemotePeerConnectionInfoAsync(peerId ?? string.Empty, DIRECTORY_BASE, _http, _identity.Id)
                    .ConfigureAwait(false);

                // Uses the version reported by the remote peer when it is non-blank, and otherwise
                // the one stored in the legacy saved connection profile; both go through
                // Normalize.
                var remoteAppVersion = string.IsNullOrWhiteSpace(remote.RemoteAppVersion)
                    ? Services.PeerAppVersion.Normalize(Services.ServerProfileService.LoadLegacyPeerConnection().RemoteAppVersion)
                    : Services.PeerAppVersion.Normalize(remote.RemoteAppVersion);

                // O campo precisa ser limpo aqui pra nao vazar entre conexoes posteriores.
                var incomingContext = TakeIncomingContextAndClear();

                // Prefers the hostname for the status text, e.g. hostname "" and peerId "abc" give
                // "abc"; with both missing it is "".
                var displayName = string.IsNullOrWhiteSpace(peerHostname) ? peerId ?? string.Empty : peerHostname;

                // Non-null copy captured by the local functions, so the session builder, lookup
                // and invite all target the same id.
                var capturedPeerId = peerId ?? string.Empty;
                var hostSupportsDedicatedInputMove = remote.HostSupportsDedicatedInputMoveChannel;
                var hostSupportsDedicatedFile = remote.HostSupportsDedicatedFileChannel;
                // UUID logico da sessao.
                var logicalSessionUuid = Guid.NewGuid().ToString();
                // Used both as the loop bound and as the total shown in the Reconnecting status
                // text.
                var maxAttempts = 3;
                // Carried across all attempts and updated after each parsed invite response; after
                // the loop it picks which failure message the user sees.
                var hostNotListeningStreak = 0;

                // Builds the one session this call uses. It takes the channel flags from the
                // remote info, sets FromId to the attempt's connection id and ToId to the peer,
                // and starts ConnUuid as the local logical UUID, which a server-issued conn_uuid
                // may replace.
                ViewerSession CreateViewerSession(string attemptConnId) =>
                    new ViewerSession(capturedPeerId, peerHostname, _http, _identity.Id, DIRECTORY_BASE, Log)
                    {
                        Peer =
                        {
                            EnableDedicatedInputMoveChannel = hostSupportsDedicatedInputMove,
                            EnableDedicatedFileChannel = hostSupportsDedicatedFile,
                            // Chave estavel (peerId) para decidir se um offer novo do host
                            // e renegociacao do MESMO viewer ou de um viewer diferente.
                            RemoteProfileKey = capturedPeerId
                        },
                        FromId = attemptConnId,
                        ToId = capturedPeerId,
                        ConnUuid = logicalSessionUuid
                    };

                // Fetches the peer's current directory entry and maps it to a PeerInfo, turning
                // null strings into "". It returns null on a non-success status, an empty body, Ok
                // false, cancellation of refreshCt, or HTTP and JSON errors; any other exception
                // reaches the caller's catch.
                async Task<PeerInfo?> LookupPeerInfoAsync(CancellationToken refreshCt)
                {
                    try
                    {
                        using var lookupResp = await SendP2PAsync(_http, HttpMethod.Get,
                            "https://signal.example/api/p2p/lookup/" + Uri.EscapeDataString(capturedPeerId),
                            null, refreshCt).ConfigureAwait(false);
                        if (!lookupResp.IsSuccessStatusCode)
                            return null;
                        var lookup = await lookupResp.Content
                            .ReadFromJsonAsync<DirectoryEntry>(refreshCt)
                            .ConfigureAwait(false);
                        if (lookup == null || !lookup.Ok)
                            return null;
                        return new PeerInfo(lookup.public_ip, lookup.public_port,
                                            lookup.local_ip ?? string.Empty, lookup.local_port)
                        {
                            PublicEndpointV4 = lookup.public_endpoint_v4 ?? "",
                            PublicEndpointV6 = lookup.public_endpoint_v6 ?? "",
                            NatType = lookup.nat_type ?? "",
                            NatMapping = lookup.nat_mapping ?? "",
                            NatFiltering = lookup.nat_filtering ?? "",
                            NatMappedPortPrimary = lookup.nat_port_a,
                            NatMappedPortAlternate = lookup.nat_port_b,
                        };
                    }
                    catch (OperationCanceledException) when (refreshCt.IsCancellationRequested) { return null; }
                    catch (HttpRequestException) { return null; }
                    catch (System.Text.Json.JsonException) { return null; }
                }

                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    // Stops before any attempt once this call was cancelled, whether directly or
                    // by a newer connect replacing _connectCts.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (attempt > 1)
                    {
                        // From the second attempt on, the status reads, e.g., attempt 2 of 3, then
                        // waits 10 seconds; the wait ends early with an exception if cancelled.
                        Dispatcher.Invoke(() => StatusText.Text = string.Format(Strings.Reconnecting, attempt, maxAttempts));
                        await Task.Delay(10000, cancellationToken); 
                    }

                    // The connection id is the local identity id on every attempt, so usedConnId
                    // always equals attemptConnId and SendInviteAsync reuses attemptGeneration.
                    var localUuid = _identity.Id;
                    var attemptConnId = $"{localUuid}";
                    var usedConnId = attemptConnId;
                    
                    // Reutilizavel quando a session ja existe (rc anterior).
                    var attemptSession = session ?? CreateViewerSession(attemptConnId);
                    // The first attempt stores the newly built session; later attempts get the
                    // same object back through session, so retries keep one session and one
                    // generation counter.
                    session ??= attemptSession;
                    Log($"Session created: uuid={logicalSessionUuid}");

                    // Attempt 1 keeps the session's current generation; each later attempt calls
                    // AdvanceGeneration once, so the host can tell the new round from the old one.
                    var attemptGeneration = attempt == 1
                        ? attemptSession.Generation
                        : attemptSession.AdvanceGeneration();
                    Log($"UUID v7: {logicalSessionUuid} | GEN: {attemptGeneration} (attempt {attempt})");

                    Dispatcher.Invoke(() => StatusText.Text = string.Format(Strings.ConnectingViaWebrtc, displayName));

                    // Posts the invite for this attempt and reports whether the server accepted
                    // it. It records the HTTP status and the license-denied flag on the peer, and
                    // adopts the server's conn_uuid when one is returned.
                    async Task<bool> SendInviteAsync(string usedConnId, CancellationToken inviteCt)
                    {
                        // A connection id that differs from the attempt's would get a fresh
                        // generation; the chosen value is written back to the session, so the
                        // offer sent later uses the same generation.
                        var inviteGeneration = string.Equals(usedConnId, attemptConnId, StringComparison.Ordinal)
                            ? attemptGeneration
                            : attemptSession.AdvanceGeneration();
                        attemptSession.Generation = inviteGeneration;

                        // Retries only on HTTP 425 (TooEarly), waiting 500 ms between posts, for
                        // at most 12 posts; any other status, or the 12th 425, is returned to the
                        // caller, which owns and disposes it.
                        async Task<HttpResponseMessage> PostInviteWithRetryAsync()
                        {
                            const int maxInviteRetries = 12;
                            int retry = 1;
                            while (true)
                            {
                                var inviteResp = await SendP2PAsync(_http, HttpMethod.Post,
                                    "https://signal.example/api/p2p/invite/" + Uri.EscapeDataString(capturedPeerId),
                                    new
                                    {
                                        from_id = usedConnId,
                                        from_uuid = _identity.Id,
                                        hostname = Environment.MachineName,
                                        conn_uuid = logicalSessionUuid,
                                        generation = inviteGeneration,
                                        punch_attempt = attemptSession.Peer.NextTcpPunchAttempt
                                    },
                                    inviteCt).ConfigureAwait(false);
                                // Example: retry starts at 1, so after eleven 425 replies retry is
                                // 12 and the twelfth response is returned even if it is another
                                // 425, which the caller then treats as non-success.
                                if (inviteResp.StatusCode != HttpStatusCode.TooEarly || retry >= maxInviteRetries)
                                    return inviteResp;
                                // Each discarded 425 response is disposed before the next post so
                                // that its connection is released.
                                inviteResp.Dispose();
                                Log($"Invite HTTP 425 peer_negotiating - retry rapido {retry}/{maxInviteRetries}");
                                await Task.Delay(500, inviteCt).ConfigureAwait(false);
                                retry++;
                            }
                        }

                        try
                        {
                            attemptSession.FromId = usedConnId;
                            // Reset first, so an exception before any response leaves 0 rather
                            // than a status from an earlier attempt.
                            attemptSession.Peer.LastSignalingHttpStatus = 0;
                            using var response = await PostInviteWithRetryAsync().ConfigureAwait(false);
                            attemptSession.Peer.LastSignalingHttpStatus = (int)response.StatusCode;

                            // A 409 fails the attempt without reading the body, so
                            // SignalingLicenseDenied is not updated on this path.
                            if (response.StatusCode == HttpStatusCode.Conflict)
                            {
                                Log("Invite rejected: signaling conflict (409)");
                                return false;
                            }

                            if (!response.IsSuccessStatusCode)
                            {
                                // For other failures the body is parsed for the status and
                                // license-denial flag; a license denial ends the whole connect at
                                // the check after this call returns.
                                var postResult = await HttpSignaling.ReadPostResultAsync(response, inviteCt).ConfigureAwait(false);
                                attemptSession.Peer.LastSignalingHttpStatus = postResult.HttpStatus;
                                attemptSession.Peer.SignalingLicenseDenied = postResult.LicenseDenied;

                                Log($"Invite rejected HTTP {(int)response.StatusCode} - abortando tentativa");
                                return false;
                            }

                            try
                            {
                                // A null body gives a null respStream, which passes null into
                                // NextStreak and leaves the session's ConnUuid unchanged.
                                var respStream = await response.Content.ReadFromJsonAsync<InviteResponse>(inviteCt).ConfigureAwait(false);
                                hostNotListeningStreak = HostPresencePolicy.NextStreak(hostNotListeningStreak, respStream?.host_listening);
                                if (respStream?.host_listening == false)
                                    Log($"Invite aceito mas host SEM waiter vivo (streak={hostNotListeningStreak})");
                                if (!string.IsNullOrEmpty(respStream?.conn_uuid))
                                {
                                    // Adopting the server's conn_uuid means the offer sent later
                                    // carries the id the server assigned, not the locally
                                    // generated one.
                                    attemptSession.ConnUuid = respStream!.conn_uuid!;
                                    attemptSession.Peer.LinkConnectionTelemetry(respStream!.conn_uuid!, inviteGeneration);
                                    Log($"Invite OK (session={logicalSessionUuid}, generation={inviteGeneration}, "
                                        + $"connId={usedConnId}, conn_uuid={attemptSession.ConnUuid}, superseded={respStream.superseded})");
                                }
                                else
                                {
                                    Log($"Invite sent after SDP offer posted (connId={usedConnId}) - server sem conn_uuid (legacy)");
                                }
                            }
                            catch (System.Text.Json.JsonException exParse)
                            {
                                // A malformed body is logged but still counts as an accepted
                                // invite, because the HTTP status was already a success.
                                Log($"Invite OK mas falhou parse de conn_uuid: {exParse.Message}");
                            }
                            return true;
                        }
                        catch (OperationCanceledException) when (inviteCt.IsCancellationRequested)
                        {
                            // Covers both the 25-second invite budget and outer cancellation; in
                            // the latter case the next loop pass throws at
                            // ThrowIfCancellationRequested.
                            return false;
                        }
                        catch (HttpRequestException hreInvite)
                        {
                            Log($"Invite POST failed: {hreInvite.GetType().Name}: {hreInvite.Message}");
                            return false;
                        }
                    }

                    bool inviteOk;
                    // One 25-second budget covers the whole invite, including all 425 retries,
                    // linked to this call's token so a takeover also stops it.
                    using (var invitePostMe = new CancellationTokenSource(TimeSpan.FromSeconds(25)))
                    using (var linkedInviteMe = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken, invitePostMe.Token))
                    {
                        inviteOk = await SendInviteAsync(usedConnId, linkedInviteMe.Token);
                    }

                    if (!inviteOk)
                    {
                        // A license denial returns right away with its own status text; the
                        // finally block still disposes the session and clears the busy state.
                        if (attemptSession.Peer.SignalingLicenseDenied)
                        {
                            Dispatcher.Invoke(() => StatusText.Text = Strings.LicenseInvalidConnect);
                            return;
                        }
                        // Any other invite failure skips the answer window and uses up one of the
                        // three attempts.
                        continue;
                    }
                    
                    // Connect Loop (Stay alive for 20s waiting for the answer)
                    var swStayAlive = System.Diagnostics.Stopwatch.StartNew();
                    // Set to true only when signaling polling reports success; it ends both the
                    // window loop and the attempt loop.
                    var connectedToCurrentSession = false;
                    
                    // Conditions are checked only at the top of each pass, so one pass that is
                    // already running, including its answer poll, can go past the 20 seconds.
                    while (!connectedToCurrentSession && swStayAlive.Elapsed.TotalSeconds < 20 && !cancellationToken.IsCancellationRequested)
                    {
                        var connectionAttemptName = attemptSession.FromId; // Current LocalId
                        Log($"Connecting to Session {connectionAttemptName} (Elapsed: {swStayAlive.Elapsed.TotalSeconds:F1}s)");

                        // A newer connect cancelled myCts; since cancellationToken comes from that
                        // same source, the throw lands in the outer OperationCanceledException
                        // catch.
                        if (myCts.IsCancellationRequested)
                        {
                            Log("Reconnect stale abortado (substituido por outra conexao)");
                            cancellationToken.ThrowIfCancellationRequested();
                        }

                        // True only when the offer was sent without throwing; polling for an
                        // answer is skipped otherwise.
                        bool reconnectUsedInvite = false;
                        try
                        {
                            var invokeSw = System.Diagnostics.Stopwatch.StartNew();
                            // A 25-second limit shared by the endpoint lookup and the offer send
                            // in this pass, linked to the outer token.
                            using var invokeP2P = new CancellationTokenSource(TimeSpan.FromSeconds(25));
                            using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                                cancellationToken, invokeP2P.Token);
                            var invokeCt = linked.Token;

                            var ipRefreshSw = System.Diagnostics.Stopwatch.StartNew();
                            var peerInfo = await LookupPeerInfoAsync(invokeCt).ConfigureAwait(false);

                            // The refreshed endpoint is compared with the one known at connect
                            // time so that an IP change shows up in the log.
                            if (peerInfo?.PublicEndpoint == null)
                            {
                                Log("Reconnect: lookup sem endpoint publico - offer segue via signaling");
                            }
                            else if (!string.Equals(peerInfo.PublicEndpoint, remote.PublicEndpoint, StringComparison.OrdinalIgnoreCase))
                            {
                                Log($"Reconnect: IP atualizado via /api/p2p/lookup ({remote.PublicEndpoint} -> {peerInfo.PublicEndpoint})");
                            }

                            Log($"[TIMING] reconnect ip_lookup: {ipRefreshSw.ElapsedMilliseconds}ms (endpoint={peerInfo?.PublicEndpoint ?? "null"})");

                            attemptSession.Peer.LastInvokeRoute = ViewerInvokeRoute.HttpOfferAssisted;
                            var connectSw = System.Diagnostics.Stopwatch.StartNew();
                            // ShouldForceHttpRelay reads the peer's state; when it is true or no
                            // endpoint is known, a note is logged before sending.
                            var forceRelay = Net.P2P.SendOfferAndOpenChannelAsync.ShouldForceHttpRelay(attemptSession.Peer);
                            if (peerInfo?.PublicEndpoint == null || forceRelay)
                            {
                                Log("Reconnect: peer endpoint ausente ou rota usa relay HTTP; offer segue via socket/signaling");
                            }
                            // hostId falls back from ToId to FromId to "", and viewerId from
                            // FromId to the identity id; asViewer picks the input-move channel,
                            // otherwise the file-transfer one.
                            await Net.P2P.SendOfferAndOpenChannelAsync.InvokeAsync(
                                _http,
                                attemptSession.Peer,
                                connUuid: attemptSession.ConnUuid,
                                generation: attemptSession.Generation,
                                hostId: attemptSession.ToId ?? attemptSession.FromId ?? string.Empty,
                                viewerId: attemptSession.FromId ?? _identity.Id,
                                inviteOnly: false,
                                isFileTransfer: !asViewer,
                                isInputMove: asViewer,
                                log: Log,
                                ct: invokeCt).ConfigureAwait(false);

                            Log($"[TIMING] reconnect WebRTC send offer only: {connectSw.ElapsedMilliseconds}ms");
                            Log($"[TIMING] reconnect TOTAL invite_offer: {invokeSw.ElapsedMilliseconds}ms");
                            reconnectUsedInvite = true;
                        }
                        catch (Exception exInvite)
                        {
                            Log($"Reconnect invite_offer failed: {exInvite.GetType().Name}: {exInvite.Message}");
                        }

                        if (reconnectUsedInvite)
                        {
                            var pollSw = System.Diagnostics.Stopwatch.StartNew();
                            try
                            {
                                // Polls with only the outer token, not the 25-second one, for up
                                // to 180 operations; ok means an answer completed the handshake.
                                var (ok, _, _) = await attemptSession.PollSignalingAsync(maxOps: 180, ct: cancellationToken).ConfigureAwait(false);
                                Log($"[TIMING] reconnect WebRTC answer offer-assisted wait: {pollSw.ElapsedMilliseconds}ms (ok={ok})");
                                if (ok)
                                {
                                    connectedToCurrentSession = true;
                                }
                                else
                                {
                                    Log($"WebRTC loop exit via flag (no answer) em {pollSw.ElapsedMilliseconds}ms");
                                }
                            }
                            catch (Exception exP)
                            {
                                Log($"Reconnect answer poll (offer-assisted) exception: {exP.GetType().Name}: {exP.Message}");
                                Log($"WebRTC loop exit via flag (poll threw) em {pollSw.ElapsedMilliseconds}ms");
                            }
                        }

                        // Waits 1 second before the next pass only while under 18 seconds, e.g. a
                        // failure at 18.5 seconds goes straight back to the 20-second check.
                        if (!connectedToCurrentSession && swStayAlive.Elapsed.TotalSeconds < 18.0)
                        {
                            Log("Handshake lost, retrying in 1s...");
                            await Task.Delay(1000, cancellationToken);
                        }
                    }

                    if (connectedToCurrentSession)
                    {
                        // Runs on the UI thread and blocks until done. myCts is checked again
                        // because a newer connect may have started during the poll; returning from
                        // the lambda opens no viewer.
                        Dispatcher.Invoke(() =>
                        {
                            if (myCts.IsCancellationRequested)
                            {
                                Log("Connect attempt abandonada (takeover) no bloco de UI - viewer nao aberto");
                                return;
                            }

                            // Recents are recorded only in viewer mode; peerId is taken as
                            // non-null here.
                            if (asViewer)
                                _recents.Add(peerId!, peerHostname); // histórico de desktops

                            // Host-side services are disposed one by one through SafeRun, so one
                            // failing Dispose does not stop the others before the viewer opens.
                            SafeRun.Safe(() => _hostSession?.Dispose());
                            _hostSession = null;
                            SafeRun.Safe(() => _remoteFile?.Dispose());
                            _remoteFile = null;
                            SafeRun.Safe(() => _fileTransfer?.Dispose());
                            _fileTransfer = null;
                            SafeRun.Safe(() => _clipboard?.Dispose());
                            _clipboard = null;

                            if (asViewer)
                            {
                                // Branch VIEWER multi-view: cada connect cria session
                                // própria, janela própria, estado próprio.
                                Log($"Branch: VIEWER multi-view (sessao {peerId}, total apos abrir: {_viewerSessions.Count + 1})");
                                StatusText.Text = Strings.ConnectedOpeningViewer;

                                // The clipboard and file-transfer services are bound to this
                                // session's peer and passed to the window, so each viewer window
                                // has its own.
                                var clipboardService = new ClipboardService(session.Peer);
                                var fileTransfer = new FileTransferService(session.Peer);

                                var viewerWindow = new ViewerWindow(
                                    session.Peer,
                                    peerHostname,
                                    fileTransfer
                                );
                                viewerWindow.AttachClipboardSession(clipboardService);

                                // Hands the session's lifetime to the viewer window; sessionOwned
                                // is set further down so the finally block leaves the session
                                // alive.
                                session.AttachEstablished(viewerWindow, clipboardService, fileTransfer, false);
                                viewerWindow.Show();
                                // Not awaited; the busy flag is reported with this session's ids,
                                // connection UUID and generation.
                                SetBusyAsync(true, session.FromId, session.ToId, session.ToId, session.ConnUuid, session.Generation); // fire-and-forget
                                // Indexed by peerId, so a second connect to the same peer replaces
                                // the stored entry.
                                _viewerSessions[peerId!] = session;
                                // Hooked after storing, so OnViewerSessionClosed can find the
                                // entry when the window closes.
                                session.Closed += OnViewerSessionClosed;
                                sessionOwned = true;
                                connectEstablished = true;
                                session.StartLiveTelemetry();
                                // NAT detection runs on the thread pool and is not awaited.
                                _ = Task.Run(DetectAndShowNatAsync);
                            }
                        });

                        // Outside viewer mode only the sharing status is set, and only when this
                        // call has not been superseded.
                        if (!asViewer && !myCts.IsCancellationRequested)
                            Dispatcher.Invoke(() => StatusText.Text = string.Format(Strings.SharingScreenWith, peerHostname));
                        return;
                    }

                    // Falhou a tentativa - mas se o reconnect foi stale (substituido),
                    // o novo reconnect estah conduzindo o fluxo agora.
                    if (myCts.IsCancellationRequested)
                    {
                        // A superseded attempt leaves the loop; the final status messages below
                        // still run.
                        Log("Reconnect stale concluido em estado failed (ignorando desfecho)");
                        break;
                    }

                    // Logs the peer's last recorded exit reason for the failed attempt before the
                    // next one starts.
                    var exitDetails = attemptSession.Peer.LastExitReason;
                    Log($"Falhou attempt {attempt}: {exitDetails}");
                }

                Log("Todas as tentativas de conexão falharam");
                // When HostPresencePolicy has counted 2 or more, the user is told the host is not
                // responding instead of the generic max-attempts message.
                if (hostNotListeningStreak >= 2)
                {
                    Log("Reconnect aborted after repeated host_listening=false from server");
                    Dispatcher.Invoke(() => StatusText.Text = Strings.HostNotResponding);
                }
                else
                {
                    Dispatcher.Invoke(() => StatusText.Text = Strings.MaxAttemptsFailed);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from a takeover or an outer cancel changes no status text; the
                // finally block still does the cleanup.
                Log("ConnectToRemoteAsync cancelado");
            }
            catch (Exception ex)
            {
                // Logs the short form and then the full exception text, and shows the message in
                // the status bar.
                Log($"ConnectToRemoteAsync EXCEPTION: {ex.GetType().Name}: {ex.Message}");
                Log($"EXCEPCAO COMPLETA: {ex}");
                var msg = $"Erro: {ex.Message}";
                Dispatcher.Invoke(() => StatusText.Text = msg);
            }
            finally
            {
                // Fecha a session SE ela nao foi transferida para a janela do
                // viewer via AttachEstablished.
                if (!sessionOwned && session != null)
                {
                    // Runs for every failure path and for a superseded success; a session already
                    // attached to a viewer window is skipped.
                    SafeRun.Safe(() => session.Dispose());
                }

                if (!connectEstablished)
                {
                    // Clears the busy flag without awaiting it.
                    SetBusyAsync(false).ConfigureAwait(false);

                    // The directory is told the peer is not busy 3 seconds later, on the thread
                    // pool and not awaited.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(3000).ConfigureAwait(false);
                        await InformDirectoryBusyAsync(false).ConfigureAwait(false);
                    });

                    // Passes this call's own source, so any failure bookkeeping is tied to this
                    // attempt and not to a newer one.
                    if (myCts != null) MarkConnectionFailed(myCts);

                    // SafeRun evita que falha em um dispose aborte os demais.
                    SafeRun.Safe(() => _hostSession?.Dispose());
                    // Each field is set to null after its dispose, so later code does not reuse a
                    // disposed service.
                    _hostSession = null;
                    SafeRun.Safe(() => _remoteFile?.Dispose());
                    _remoteFile = null;
                    SafeRun.Safe(() => _fileTransfer?.Dispose());
                    _fileTransfer = null;
                    SafeRun.Safe(() => _clipboard?.Dispose());
                    _clipboard = null;
                }
            }
        }
    }
}
