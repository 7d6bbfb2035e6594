using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Network;
using NortaRel.Network.Signaling;
using NortaRel.Views;

namespace NortaRel.Services;

internal sealed class ViewerSession : IDisposable
{
    private int _generation; // 0 = sem generation (headless/legado); >0 = generation do servidor
    private readonly HttpClient _http;
    private readonly string _identityId;
    private readonly string _directoryBase;
    private readonly Action<string> _log;
    private readonly object _heartbeatLock = new();
    private ClipboardService? _clipboard;
    private FileTransferService? _fileTransfer;
    private CancellationTokenSource? _heartbeatCts;
    private int _disposed;
    private Task? _connectionEndTask;
    private TaskCompletionSource<string?>? _pendingAnswer;

    public string PeerId { get; }
    public string Hostname { get; }
    public PeerService Peer { get; }
    public ViewerWindow? Window { get; private set; }
    public string? ConnUuid { get; set; }
    /// <summary>Generation deste viewer no servidor, enviada no heartbeat, no busy,
    /// no relatório de ICE e no connection-end.</summary>
    public int Generation { get => Volatile.Read(ref _generation); set => Volatile.Write(ref _generation, Math.Max(0, value)); }

    /// <summary>Atomically advances this viewer generation. Long-running operations must
    /// use the returned value instead of rereading Generation afterwards.</summary>
    public int AdvanceGeneration() => Interlocked.Increment(ref _generation);
    public string? FromId { get; set; }
    public string? ToId { get; set; }

    public event Action<ViewerSession>? Closed;

    /// <summary>
    /// Returns a completed task until Dispose starts a connection-end post.
    /// </summary>
    public Task ConnectionEndCompleted
        => Volatile.Read(ref _connectionEndTask) ?? Task.CompletedTask;

    private async Task<HttpResponseMessage> PostP2PAsync(
        string url, object body, CancellationToken ct = default)
    {
        // The request is disposed after sending; the response belongs to the caller, who must
        // dispose it.
        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        P2PAuthState.Apply(req);
        return await _http.SendAsync(req, ct).ConfigureAwait(false);
    }

    private void StopHeartbeat()
    {
        // The field is swapped out under the lock so each CTS is cancelled and disposed by exactly
        // one caller.
        CancellationTokenSource? cts;
        lock (_heartbeatLock)
        {
            cts = _heartbeatCts;
            _heartbeatCts = null;
        }
        // The loop is blocked mostly in Task.Delay. Cancel wakes it immediately
        // and the loop exits without posting another heartbeat.
        if (cts == null) return;
        SafeRun.Safe(() => cts.Cancel());
        SafeRun.Safe(cts.Dispose);
    }

    private async Task PostBusyAsync(bool busy, CancellationToken ct = default)
    {
        // Without FromId no busy report is sent at all.
        if (string.IsNullOrEmpty(FromId)) return;
        // Generation and epoch are captured before the await, so the check after the response can
        // tell whether a newer transport replaced this one meanwhile.
        var requestGeneration = Generation;
        var requestEpoch = Peer.CurrentSessionEpoch;
        var url = _directoryBase + "/busy/" + Uri.EscapeDataString(_identityId);
        var body = SignalingPayloadCore.Busy(
            busy, ToId, FromId, ToId, ConnUuid, requestGeneration);
        using var resp = await PostP2PAsync(url, body, ct).ConfigureAwait(false);
        // Only a successful busy=true response is inspected for the orphan flag.
        if (!busy || !resp.IsSuccessStatusCode) return;
        try
        {
            using var document = JsonDocument.Parse(
                await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            // A failed admission means this viewer owns no signaling reservation.
            // It must recover immediately. The generation and epoch guard prevents
            // an old response from tearing down a successful replacement transport.
            if (document.RootElement.TryGetProperty("orphan", out var orphanElement)
                && orphanElement.ValueKind == JsonValueKind.True
                && SessionBusyRecoveryPolicy.ShouldRecover(
                    Volatile.Read(ref _disposed) != 0,
                    requestGeneration,
                    Generation,
                    requestEpoch,
                    Peer.CurrentSessionEpoch))
            {
                _log("servidor recusou reserva de signaling; recuperando transporte");
                Peer.NotifyPeerDisconnected("signaling_session_orphan", requestEpoch);
            }
        }
        catch (JsonException)
        {
            // Legacy servers returned an empty success body. Keep that usable.
        }
    }

    public ViewerSession(string peerId, string hostname, HttpClient http,
        string identityId, string directoryBase, Action<string> log)
    {
        PeerId = peerId;
        Hostname = hostname;
        _http = http;
        _identityId = identityId;
        _directoryBase = directoryBase;
        // Every log line carries this session's peer id as a prefix.
        _log = msg => log($"[VS:{peerId}] {msg}");
        Peer = new PeerService();
        // Transport loss only stops the heartbeat and clears its CTS, which lets
        // OnWindowReconnected start telemetry again.
        Peer.PeerDisconnected += () => SafeRun.Safe(() =>
        {
            StopHeartbeat();
            // This is transport loss, not terminal session failure. Keep UI/clipboard/
            // file-transfer state so a recoverable failure can resume the same
            // operation on a replacement path.
            _log($"transporte generation={Generation} desconectado; sessao logica preservada para recovery");
            // Do not dispose the window from transport callbacks; the window's own
            // close path ends the session.
        });
    }

    /// <summary>P2P já estabelecido: anexa a janela, o clipboard e a transferência de
    /// arquivos e, se pedido, liga a telemetria (heartbeat + relatório de ICE).</summary>
    public void AttachEstablished(ViewerWindow window, ClipboardService clipboard,
        FileTransferService fileTransfer, bool startLiveTelemetry = true)
    {
        Window = window;
        _clipboard = clipboard;
        _fileTransfer = fileTransfer;

        // Dispose the session the moment its own window closes.
        // The auto-reconnect must NEVER revive a window someone closed on purpose.
        window.Closed += (_, _) => Dispose();

        window.Reconnected += OnWindowReconnected;
        if (startLiveTelemetry)
            // The viewer starts exactly one telemetry sender here.
            StartLiveTelemetry();
    }

    private void OnWindowReconnected()
    {
        // CompareExchange with equal values is an atomic read of _disposed.
        if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
        _log("reconexao estabelecida - reativando heartbeat e relatorio ICE");
        StartLiveTelemetry();
    }

    /// <summary>Idempotently starts or resumes the single viewer telemetry source.
    /// Its loop stops when the session is disposed and is resumed on explicit reconnect.</summary>
    public void StartLiveTelemetry()
    {
        CancellationToken heartbeatToken;
        lock (_heartbeatLock)
        {
            // The disposed check and the CTS creation share the lock with StopHeartbeat. A start
            // that passes this check before Dispose sets the flag still has its CTS cancelled by
            // Dispose's StopHeartbeat.
            if (Interlocked.CompareExchange(ref _disposed, 0, 0) != 0) return;
            // An existing CTS means a loop is already running, so repeated calls start no second
            // sender.
            if (_heartbeatCts != null) return;
            _heartbeatCts = new CancellationTokenSource();
            heartbeatToken = _heartbeatCts.Token;
        }
        _ = HeartbeatLoopAsync(heartbeatToken);
        // The ICE-type report is sent once per telemetry start, so again after each reconnect.
        _ = SafeRun.SafeAsync(ReportIceTypeAsync);
        _log("sessao estabelecida (heartbeat + ice-type report ligados)");
    }

    /// <summary>
    /// Waits up to <paramref name="timeoutSeconds"/> for the host's answer to the offer this
    /// session posted under <see cref="FromId"/>. The wait is registered before the caller sends
    /// its invite, so an answer that comes while the invite is still being sent is kept. An answer
    /// is also handed to <see cref="Peer"/> (<see cref="PeerService.SetAnswerFromInvite"/>), whose
    /// connect applies it without a second poll. Null on timeout, cancellation, or when
    /// <see cref="DiscardPendingWait"/> ends it first.
    /// </summary>
    public Task<string?> WaitForAnswerAsync(int timeoutSeconds, CancellationToken ct)
    {
        var pending = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A wait of an earlier generation still pending ends with no answer.
        Interlocked.Exchange(ref _pendingAnswer, pending)?.TrySetResult(null);
        var key = FromId;
        _ = SafeRun.SafeAsync(async () =>
        {
            // Without an offer key there is nothing to poll.
            var answer = string.IsNullOrEmpty(key)
                ? null
                : await HttpSignaling.PollAnswerAsync(key, Math.Max(1, timeoutSeconds), ct).ConfigureAwait(false);
            if (answer != null)
            {
                _log($"answer recebida ({answer.Length}B)");
                Peer.SetAnswerFromInvite(answer);
            }
            pending.TrySetResult(answer);
        });
        return pending.Task;
    }

    /// <summary>Ends the pending answer wait, if any, with no answer.</summary>
    public void DiscardPendingWait()
        => Interlocked.Exchange(ref _pendingAnswer, null)?.TrySetResult(null);

    /// <summary>Traz a janela desta sessão para frente (restaura se minimizada) se
    /// realmente está viva e visível. Retorna false se não há janela visível — o
    /// chamador usa isso para decidir entre focar (P2P já vivo) ou iniciar uma
    /// conexão nova (janela fechada, morta ou falhada): nunca um no-op que ignora
    /// o "Conectar" do usuário sem iniciar nada.</summary>
    public bool TryActivateWindow()
    {
        var w = Window;
        if (w is null) return false;
        try
        {
            // A hidden or closed window, or one whose peer is no longer connected, counts as
            // unavailable, so the caller starts a new connection.
            if (!w.IsVisible || !Peer.IsEstablished) return false;
            if (w.WindowState == System.Windows.WindowState.Minimized)
                w.WindowState = System.Windows.WindowState.Normal;
            w.Activate();
            _log("Conectar ignorado: janela desta sessao trazida pra frente");
            return true;
        }
        catch (InvalidOperationException)
        {
            // Dispatcher encerrado (app fechando) — trate como indisponível.
            return false;
        }
    }

    /// <summary>
    /// Posts presence every 15 seconds. Network errors and timeouts are swallowed so the loop keeps
    /// trying.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // The loop ends on cancellation, on disconnect_required, or when the delay's token is
        // cancelled or disposed.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var url = _directoryBase + "/heartbeat";
                var body = SignalingPayloadCore.Heartbeat(
                    ConnUuid, _identityId, ToId, Generation);
                using var resp = await PostP2PAsync(url, body, ct).ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                {
                    // disconnect_required=true: o servidor pede o encerramento deste viewer.
                    try
                    {
                        using var doc = System.Text.Json.JsonDocument.Parse(
                            await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
                        if (doc.RootElement.TryGetProperty("disconnect_required", out var dr)
                            && dr.ValueKind == System.Text.Json.JsonValueKind.True)
                        {
                            // A missing or non-string reason is logged as "license_expired".
                            var reason = doc.RootElement.TryGetProperty("reason", out var rr) && rr.ValueKind == System.Text.Json.JsonValueKind.String
                                ? rr.GetString() ?? "license_expired" : "license_expired";
                            _log($"servidor encerrou viewer: {reason}");
                            var w = Window;
                            // Dispose on the window's own dispatcher so the P2P/panel
                            // teardown never races the UI thread.
                            // break leaves the loop right away, so no busy post follows a server
                            // disconnect request, while Dispose may still be queued on the
                            // dispatcher.
                            if (w is not null && !w.Dispatcher.CheckAccess())
                                SafeRun.Safe(() => w.Dispatcher.BeginInvoke(Dispose));
                            else SafeRun.Safe(Dispose);
                            break;
                        }
                    }
                    catch (System.Text.Json.JsonException) { /* body vazio em race-conditions, mantém antigo */ }
                }
                // Busy/resource admission is orthogonal to the directory heartbeat
                // and is reported on every round, whatever the heartbeat result.
                await PostBusyAsync(true, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException) { /* rede transitória, segue tentando */ }
            catch (TaskCanceledException) { /* timeout */ }
            catch (JsonException) { }

            // WebRTC owns SCTP liveness. This 15-second directory presence must
            // not expire an otherwise healthy transfer or clipboard-text operation.
            try { await Task.Delay(15_000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
        }
    }

    /// <summary>Envia ao servidor, 500 ms após ligar a telemetria, o tipo de ICE do
    /// caminho ativo, com o protocolo e a família desse caminho.</summary>
    private async Task ReportIceTypeAsync()
    {
        try
        {
            // The report waits 500 ms after telemetry starts and takes no cancellation token.
            await Task.Delay(500).ConfigureAwait(false);
            var iceType = Peer.GetActiveIceCandidateType();
            if (string.IsNullOrEmpty(iceType)) { _log("ReportIceType: tipo indisponivel"); return; }
            // The ICE type is lowercased before it is sent and logged.
            iceType = iceType.ToLowerInvariant();
            var url = _directoryBase + "/report-ice-type";
            var activePath = Peer.GetActiveIcePath();
            var body = SignalingPayloadCore.IceTypeReport(
                ConnUuid, _identityId, iceType, Generation,
                activePath?.Protocol, activePath?.Family);
            // The status code is not checked; only exceptions reach the log.
            using var resp = await PostP2PAsync(url, body).ConfigureAwait(false);
            _log($"ReportIceType sent: ice_type={iceType} protocol={activePath?.Protocol ?? "?"} family={activePath?.Family ?? "?"}");
        }
        catch (Exception ex) { _log("ReportIceType ERR: " + ex.Message); }
    }

    private async Task PostConnectionEndAsync(string? uuid, string? toId,
        CancellationToken ct = default)
    {
        var url = _directoryBase + "/connection-end";
        var body = SignalingPayloadCore.ConnectionEnd(
            uuid, _identityId, toId, Generation);
        using var resp = await PostP2PAsync(url, body, ct).ConfigureAwait(false);
        // A non-success status throws, so RetryConnectionEndAsync callers and the task behind
        // ConnectionEndCompleted see the failure.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Single bounded retry owned by AppController while this viewer object
    /// remains alive. It can never repair a dispose that already happened.</summary>
    public Task RetryConnectionEndAsync(string uuid, CancellationToken ct)
        => PostConnectionEndAsync(uuid, ToId, ct);

    /// <summary>Encerra este viewer sem enviar connection-end: os ids são limpos antes
    /// do Dispose.</summary>
    public void DisposeForTransportReplacement()
    {
        // Clearing both ids makes Dispose skip the connection-end post.
        ConnUuid = null;
        ToId = null;
        Dispose();
    }

    /// <summary>Explicit application close/orderly remote termination. Idempotent and
    /// irreversible. Never call this from native/WebRTC/SCTP callbacks.</summary>
    public void Dispose()
    {
        // Exchange makes Dispose run its body once; later calls, including the one raised by the
        // window's own Closed event, return here. The heartbeat stops first so no further
        // heartbeat or busy post follows the connection-end.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        StopHeartbeat();
        // Both ids are captured before ConnUuid is cleared below, so the background connection-end
        // carries the values present at dispose time.
        var endUuid = ConnUuid;
        var endTo = ToId;
        // With neither id set, as after DisposeForTransportReplacement, no connection-end is sent
        // and ConnectionEndCompleted stays a completed task.
        if (!string.IsNullOrEmpty(endUuid) || !string.IsNullOrEmpty(endTo))
            Volatile.Write(ref _connectionEndTask, SafeRun.SafeAsync(()
                => PostConnectionEndAsync(endUuid, endTo)));
        ConnUuid = null;
        SafeRun.Safe(() => _clipboard?.Dispose());
        SafeRun.Safe(() => _fileTransfer?.Dispose());
        var w = Window;
        // Desliga o reconnect antes de fechar a janela.
        if (w is not null) w.Reconnected -= OnWindowReconnected;
        if (w is not null)
        {
            // Window.Close() precisa rodar na thread da janela: fora dela, marshala
            // pro Dispatcher da janela.
            SafeRun.Safe(() =>
            {
                if (w.Dispatcher.CheckAccess())
                {
                    // When Dispose is raised by the window's own Closed event, the window is no
                    // longer visible, so Close is not entered again.
                    if (w.IsVisible) w.Close();
                }
                else
                    w.Dispatcher.BeginInvoke(() => { if (w.IsVisible) w.Close(); });
            });
        }
        // The peer is disposed only after the window close is run or queued.
        SafeRun.Safe(() => Peer.Dispose());
        // Closed fires last, after every resource has been released.
        SafeRun.Safe(() => Closed?.Invoke(this));
        _log("sessao encerrada");
    }
}
