/*
 * Turns viewer mouse, scroll and keyboard events into sequenced JSON input messages and sends them
 * to the host over the peer's input channels. UI callers hold _connectionGate while they hand
 * messages to InputSendQueueCore. Free moves go to a pending-move slot. Clicks, keys, scroll and
 * drag moves go to the high queue. One dedicated writer thread drains both, paces moves to at most
 * 60 per second and drops moves while the move channel's buffer is backed up. Messages that
 * request an ACK are tracked in _pendingAcks and retried on timeout; once retries run out, a
 * recovery probe and a disconnect notice may follow. Acked inputs can then wait in _pendingRender
 * until a rendered frame or a host reply closes them, feeding latency distributions and periodic
 * telemetry. SetConnectionActive(false) bumps the connection generation, so every message created
 * before it becomes inert.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// Viewer -> Host input sender.
///
/// Cada ponteiro movido pelo usuario nao vira mais uma task solta no thread
/// pool: UMA thread dedicada (Highest) detem toda a ordem de escrita e aplica
/// backpressure no buffer do canal de movimento. Um move aplicado na ordem e
/// sempre valido e recente: sem replay, sem salto pra tras. Moves em
/// excesso no buffer simplesmente nao sao enviados - o proximo pointer_moved
/// da UI ja traz a posicao atual (coalescing natural da intencao).
/// </summary>
internal sealed class ViewerInputSender : IDisposable
{
    /// <summary>
    /// Every diagnostic line from this class goes to one shared log file, resolved once for all
    /// instances.
    /// </summary>
    private static readonly string _logFile = LogHelper.GetPath("nortarel-p2p.log");

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    /// <summary>
    /// Supplies the send calls, channel buffer sizes, session epoch, RTT and message handler
    /// registration that the whole class depends on.
    /// </summary>
    private readonly PeerService _peer;

    /// <summary>
    /// Carries one input event; the same object serves as the wire payload and as the in-process
    /// tracking record. The JsonIgnore attributes decide which properties leave the process.
    /// </summary>
    private sealed class InputMessage
    {
        public required string action { get; init; }

        // 0 === ausente/default: este JSON vai por todo o caminho quente do
        // viewer (dezenas de eventos/s em drag/scroll); o Host trata ausente == 0.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int x { get; set; }

        /// <summary>
        /// As with x, a zero coordinate is left out of the JSON, and the Host reads the missing
        /// field as 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int y { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int vw { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int vh { get; set; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int delta { get; set; }

        /// <summary>
        /// vk is init-only because nothing changes it after creation, while x, y, vw, vh and delta
        /// have setters so MergeConsecutiveScroll can rewrite a queued scroll in place.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int vk { get; init; }

        // Sequencia do input - usada pelo Host para ACK e correlacao de render.
        // Long: monotonico por sender, pode estourar Int32 numa sessao longa.
        public long input_seq { get; init; }

        // So emitido quando 1 (acoes High); ausente no wire cai no default 0.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int ack_requested { get; init; }

        // true quando o move foi capturado com botao de mouse pressionado.
        public bool ordered_move { get; init; }

        // Campos internos de controle nao viram JSON.
        [JsonIgnore] public int SessionEpoch { get; init; }
        /// <summary>
        /// Copy of _connectionGeneration at creation; EnqueueHigh, the writer's retry check and
        /// SendOneCore treat the message as dead once this no longer matches the live value.
        /// </summary>
        [JsonIgnore] public int ConnectionGeneration { get; init; }
        /// <summary>
        /// Recomputed in SendOneCore just before every transmission, retries included, as the
        /// milliseconds since CreatedTicks; it is omitted while still 0.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public double viewer_queue_ms { get; set; }
        /// <summary>
        /// Stopwatch timestamp taken at creation; the ACK, render and queue latencies are all
        /// measured from it, so time spent in retries counts toward them.
        /// </summary>
        [JsonIgnore] public long CreatedTicks { get; init; }
        [JsonIgnore] public bool IsMove { get; init; }
        /// <summary>
        /// Zero on the first attempt; SweepAckTimeoutsCore increments it on each ACK retry, and
        /// SendOneCore uses it to tell a first send from a resend.
        /// </summary>
        [JsonIgnore] public int AckRetryCount { get; set; }
        /// <summary>
        /// Set once, on the first send attempt, and left unchanged by retries.
        /// </summary>
        [JsonIgnore] public long FirstSentTicks { get; set; }

        /// <summary>
        /// Always "input"; the rendered-frame reply in ObserveRenderedFrame uses a different type
        /// value.
        /// </summary>
        public string type { get; init; } = "input";
    }

    /// <summary>
    /// One entry per message awaiting an ACK, keyed by input_seq. SentTicks is set to -1 by the
    /// sweep while a retry is queued, which tells later sweeps to leave that entry alone.
    /// </summary>
    private readonly record struct PendingAck(
        long CreatedTicks,
        long SentTicks,
        bool IsMove,
        string Action,
        InputMessage Message);
    /// <summary>
    /// An acked input awaiting a rendered frame. ExpectedRtpTimestamp stays 0 until the host binds
    /// the input to a frame, and ObserveRenderedFrame ignores unbound entries.
    /// </summary>
    private readonly record struct PendingRender(
        long CreatedTicks,
        string Action,
        uint ExpectedRtpTimestamp = 0,
        double ApplyToCaptureMs = 0);

    /// <summary>
    /// Frame binding that arrived before its ACK, held until HandleInputAck moves it into
    /// _pendingRender.
    /// </summary>
    private readonly record struct FrameBinding(uint RtpTimestamp, double ApplyToCaptureMs);

    /// <summary>
    /// Point-in-time copy of the counters, queue depths, channel buffer sizes and latency
    /// distributions, built by GetTelemetrySnapshot.
    /// </summary>
    internal readonly record struct InputTelemetrySnapshot(
        long MoveCreated,
        long MoveSent,
        long MoveCoalesced,
        long MoveBackpressureDropped,
        long HighCreated,
        long HighSent,
        long HighFailed,
        long ScrollCoalesced,
        long AckReceived,
        long AckTimeouts,
        long AckRetries,
        long AckCoalesced,
        long AckCancelledOnDisconnect,
        long RenderReceived,
        long RenderTimeouts,
        int PendingHigh,
        bool PendingMove,
        ulong MoveBufferedBytes,
        ulong HighBufferedBytes,
        TelemetryDistributionSnapshot MoveLatency,
        TelemetryDistributionSnapshot HighLatency,
        TelemetryDistributionSnapshot ViewerQueueLatency,
        TelemetryDistributionSnapshot HostQueueLatency,
        TelemetryDistributionSnapshot AgentLatency,
        TelemetryDistributionSnapshot InputToRenderLatency)
    {
        /// <summary>
        /// Renders one space-separated key=value line with one-decimal latencies. The
        /// input-to-render, move and high groups get p50/p95/p99, the other distributions only p95,
        /// and PendingMove is written as 1 or 0.
        /// </summary>
        public string ToTelemetry() =>
            $"move_created={MoveCreated} move_sent={MoveSent} move_coalesced={MoveCoalesced} move_backpressure_drop={MoveBackpressureDropped} " +
            $"high_created={HighCreated} high_sent={HighSent} high_failed={HighFailed} scroll_coalesced={ScrollCoalesced} ack_received={AckReceived} ack_timeouts={AckTimeouts} ack_retries={AckRetries} ack_coalesced={AckCoalesced} ack_cancelled_disconnect={AckCancelledOnDisconnect} " +
            $"render_received={RenderReceived} render_timeouts={RenderTimeouts} input_to_render_p50_ms={SessionQualityTelemetry.F(InputToRenderLatency.P50, "F1")} input_to_render_p95_ms={SessionQualityTelemetry.F(InputToRenderLatency.P95, "F1")} input_to_render_p99_ms={SessionQualityTelemetry.F(InputToRenderLatency.P99, "F1")} " +
            $"pending_high={PendingHigh} pending_move={(PendingMove ? 1 : 0)} move_buffered_bytes={MoveBufferedBytes} high_buffered_bytes={HighBufferedBytes} " +
            $"move_p50_ms={SessionQualityTelemetry.F(MoveLatency.P50, "F1")} move_p95_ms={SessionQualityTelemetry.F(MoveLatency.P95, "F1")} move_p99_ms={SessionQualityTelemetry.F(MoveLatency.P99, "F1")} " +
            $"high_p50_ms={SessionQualityTelemetry.F(HighLatency.P50, "F1")} high_p95_ms={SessionQualityTelemetry.F(HighLatency.P95, "F1")} high_p99_ms={SessionQualityTelemetry.F(HighLatency.P99, "F1")} " +
            $"viewer_queue_p95_ms={SessionQualityTelemetry.F(ViewerQueueLatency.P95, "F1")} host_queue_p95_ms={SessionQualityTelemetry.F(HostQueueLatency.P95, "F1")} agent_p95_ms={SessionQualityTelemetry.F(AgentLatency.P95, "F1")}";
    }

    // Concorrentes para possibilitar observacao sem bloquear o caminho de input.
    private readonly ConcurrentDictionary<long, PendingAck> _pendingAcks = new();
    /// <summary>
    /// Acked inputs awaiting a rendered frame; the entry is closed by whichever of
    /// ObserveRenderedFrame, HandleInputRendered or the 3 s sweep timeout removes it first.
    /// </summary>
    private readonly ConcurrentDictionary<long, PendingRender> _pendingRender = new();
    /// <summary>
    /// Frame bindings keyed by input_seq that arrived before the ACK; capped at 32 entries in
    /// HandleInputFrameBound and pruned by the sweep.
    /// </summary>
    private readonly ConcurrentDictionary<long, FrameBinding> _earlyFrameBindings = new();
    /// <summary>
    /// Full ACK round trip from creation, for moves that were not coalesced on the host.
    /// </summary>
    private readonly TelemetryDistribution _moveLatency = new();
    private readonly TelemetryDistribution _highLatency = new();
    /// <summary>
    /// Local time from creation to hand-off to the channel, one sample per send attempt.
    /// </summary>
    private readonly TelemetryDistribution _viewerQueueLatency = new();
    /// <summary>
    /// Queue and agent timings as the host reports them in each ACK, 0 when a field is absent.
    /// </summary>
    private readonly TelemetryDistribution _hostQueueLatency = new();
    private readonly TelemetryDistribution _agentLatency = new();
    /// <summary>
    /// Creation to presented frame, fed by both the viewer-present and host-rendered paths; unlike
    /// the other distributions it is not reset on reconnect.
    /// </summary>
    private readonly TelemetryDistribution _inputToRenderLatency = new();
    /// <summary>
    /// Holds pending moves and high messages. It is touched by producers under _connectionGate and
    /// by the writer thread.
    /// </summary>
    private readonly InputSendQueueCore _queue = new();
    /// <summary>
    /// Tracks which buttons and keys the host believes are down, so the release paths can
    /// synthesize matching up events.
    /// </summary>
    private readonly PressedInputState _pressedInput = new();
    private readonly IDisposable _ackRegistration;
    private readonly IDisposable _renderRegistration;
    private readonly IDisposable _frameBindingRegistration;
    private readonly SessionQualityTelemetry _qualityTelemetry;
    /// <summary>
    /// One sequence shared by moves and high events; the first value handed out is 1, which is why
    /// HandleInputAck rejects seq &lt;= 0.
    /// </summary>
    private long _nextSequence;
    private long _moveCreated;
    private long _moveSent;
    private long _moveCoalesced;
    private long _moveBackpressureDropped;
    private long _highCreated;
    private long _highSent;
    private long _highFailed;
    private long _scrollCoalesced;
    private long _ackReceived;
    private long _ackTimeouts;
    private long _ackRetries;
    private long _ackCoalesced;
    private long _ackCancelledOnDisconnect;
    private long _renderReceived;
    private long _renderTimeouts;
    /// <summary>
    /// Environment.TickCount64 of the last ack sweep; it limits sweeps to one per second no matter
    /// how often SweepAckTimeouts is called.
    /// </summary>
    private long _lastAckSweepTick;
    /// <summary>
    /// Stopwatch timestamp of the latest ACK with a valid sequence, including ACKs for sequences no
    /// longer tracked.
    /// </summary>
    private long _lastAckReceivedTicks;
    /// <summary>
    /// Stopwatch timestamp of the first high ACK to time out for good in this connection; 0 means
    /// none. It arms both the recovery probe and the unresponsive-channel check.
    /// </summary>
    private long _exhaustedAckSentTicks;
    /// <summary>
    /// Zero/one latch so that only one disconnect notice is queued until an ACK arrives or the
    /// connection is reset.
    /// </summary>
    private int _ackRecoveryRequested;
    private long _lastTelemetryLogTick;
    /// <summary>
    /// The only thread that takes messages off _queue, so the send order is the order the queue
    /// yields.
    /// </summary>
    private readonly Thread _writer;
    /// <summary>
    /// Auto-reset, so one Set wakes the writer once. Producers, the sweep, SetConnectionActive and
    /// Dispose all signal it, and the writer also wakes on its own timeouts.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// 0/1 flag flipped once by Dispose with Interlocked.Exchange; producers and
    /// ObserveRenderedFrame bail out once it is 1.
    /// </summary>
    private volatile int _disposed;
    // 1 == conexao ativa; 0 == conexao encerrada: produtores e writer param de
    // enviar e o input da epoca anterior e descartado.
    private volatile int _connectionActive = 1;
    /// <summary>
    /// Incremented only on deactivation. Messages stamped with an older value are rejected before
    /// queueing and skipped by SendOneCore, which reports them as sent so the writer does not retry
    /// them.
    /// </summary>
    private int _connectionGeneration;

    // Serializa produtores da UI, a thread _writer e SetConnectionActive sobre a
    // fila, o estado pressionado e _pendingAcks/_pendingRender.
    private readonly object _connectionGate = new();
    /// <summary>
    /// int.MinValue is a sentinel no real coordinate matches, so the first move after construction
    /// or a connection change is always sent.
    /// </summary>
    private int _lastMoveX = int.MinValue;
    private int _lastMoveY = int.MinValue;
    /// <summary>
    /// Stopwatch timestamp of the last move the writer sent successfully; only the writer and
    /// SetConnectionActiveCore touch it, and 0 disables pacing for the next move.
    /// </summary>
    private long _lastMoveSentTicks;
    /// <summary>
    /// The counter and window start for AllowHighEvent; both are changed only under
    /// _connectionGate.
    /// </summary>
    private int _highRateCount;
    private long _highRateWindowStart = Environment.TickCount64;
    /// <summary>
    /// Environment.TickCount64 of the last rate-drop log, keeping that message to one per second.
    /// </summary>
    private long _lastRateDropLog;
    /// <summary>
    /// Ceiling for non-critical high events in each one-second window of AllowHighEvent.
    /// </summary>
    private const int MaxHighEventsPerSecond = 500;
    /// <summary>
    /// Consecutive moves dropped for backpressure; written only by the writer, logged and reset by
    /// the next SendMove.
    /// </summary>
    private long _droppedMovesStreak;
    /// <summary>
    /// Makes the closed-channel and restored-channel messages log once per transition instead of
    /// once per message.
    /// </summary>
    private bool _loggedClosedChannel;
    /// <summary>
    /// Backpressure must last this long, measured from _backpressureSinceTicks, before the
    /// sustained-congestion line is logged.
    /// </summary>
    private const int SustainedMoveBackpressureLogMs = 5000;
    private long _backpressureSinceTicks;
    private bool _sustainedMoveBackpressureLogged;

    // Minimo entre moves: 60/s - bastante acima da taxa util de captura de
    // mouse e irrelevante para o caminho de controle.
    private static readonly long MinMoveTicks = Math.Max(1, (long)(Stopwatch.Frequency / 60.0));

    /// <summary>
    /// Registers the three host reply handlers before starting the writer, then runs the writer as
    /// a background thread so it never keeps the process alive.
    /// </summary>
    public ViewerInputSender(PeerService peer)
    {
        _peer = peer;
        _qualityTelemetry = new SessionQualityTelemetry("input-viewer", peer.TelemetrySessionId);
        _ackRegistration = _peer.RegisterMessageHandler("input_ack", HandleInputAck);
        _renderRegistration = _peer.RegisterMessageHandler("input_rendered", HandleInputRendered);
        _frameBindingRegistration = _peer.RegisterMessageHandler("input_frame_bound", HandleInputFrameBound);

        _writer = new Thread(WriterLoop)
        {
            IsBackground = true,
            Name = "ViewerInputSender.Writer",
            Priority = ThreadPriority.Highest
        };
        _writer.Start();
    }

    public void SendMove(int x, int y, int vw, int vh)
    {
        // Every public producer takes _connectionGate, so state updates, message creation and
        // enqueueing are atomic with respect to SetConnectionActive and the writer's retries.
        lock (_connectionGate) SendMoveCore(x, y, vw, vh);
    }

    /// <summary>
    /// Drops duplicate positions, then routes the move by button state. With a button held, it
    /// becomes a "drag_move" high message so the trajectory survives; otherwise it goes to the
    /// replaceable move slot. Example: (10,20) followed by (10,20) yields one message; (10,20),
    /// (11,20) yields two.
    /// </summary>
    private void SendMoveCore(int x, int y, int vw, int vh)
    {
        if (_disposed != 0 || _connectionActive == 0) return;

        // The pressed-input state gets the pointer before the duplicate check, so it sees every
        // position even when nothing is sent.
        _pressedInput.UpdatePointer(x, y, vw, vh);

        // Ponteiro parado nao gera trafego.
        if (x == _lastMoveX && y == _lastMoveY) return;

        _lastMoveX = x;
        _lastMoveY = y;

        try
        {
            // The sequence is taken only after the duplicate check, so skipped duplicates consume
            // no numbers.
            var seq = Interlocked.Increment(ref _nextSequence);
            var msg = new InputMessage
            {
                action = "move",
                ordered_move = _pressedInput.AnyMouseButtonPressed,
                SessionEpoch = _peer.CurrentSessionEpoch,
                // Lido sob _connectionGate: um move com geracao morta fica inerte.
                ConnectionGeneration = Volatile.Read(ref _connectionGeneration),
                x = x,
                y = y,
                vw = vw,
                vh = vh,
                input_seq = seq,
                ack_requested = 0,
                CreatedTicks = Stopwatch.GetTimestamp(),
                IsMove = true
            };

            // Counted at creation; a move later coalesced or dropped still counts here.
            Interlocked.Increment(ref _moveCreated);

            if (msg.ordered_move)
            {
                // Drag é intenção ininterrupta. Diferente de free-move/hover (onde
                // substituir o pendente em troca da posição mais fresca é correto),
                // aqui jogar fora o move anterior destrói a trajetória no alvo.
                _queue.DiscardPendingMove();

                // The merge callback keeps the incoming message, so when the queue reports
                // Coalesced the newer drag position has taken the place of the pending one under
                // the same key.
                if (_queue.OfferCoalescibleHigh("drag_move", msg,
                        static (_, incoming) => incoming) == InputSendQueueCore.OfferHighResult.Coalesced)
                    Interlocked.Increment(ref _moveCoalesced);
            }
            else if (_queue.OfferMove(msg))
            {
                // A true result from OfferMove is counted as a coalesced move.
                Interlocked.Increment(ref _moveCoalesced);
            }

            // Wakes the writer so the move does not wait for the 50 ms idle timeout.
            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
            // Dispose concorrente com esta chamada: o input e perdido - o
            // proximo movimento da conexao nova nasce limpo.
        }
    }

    public void SendMouseDown(string action, int x, int y, int vw, int vh)
    {
        lock (_connectionGate) SendMouseDownCore(action, x, y, vw, vh);
    }

    private void SendMouseDownCore(string action, int x, int y, int vw, int vh)
    {
        if (_disposed != 0 || _connectionActive == 0) return;
        // When the pressed state already holds this button, an up is queued first at the stored
        // position, then the new down. Example: "left_down" minus its 5-character "_down" suffix
        // plus "_up" gives "left_up".
        if (_pressedInput.TryTakeStaleButtonDown(action, out var sx, out var sy, out var svw, out var svh))
        {
            var upAction = action[..^"_down".Length] + "_up";
            EnqueueHigh(CreateHigh(upAction, sx, sy, svw, svh), criticalRelease: true);
            Log("ViewerInputSender: DOWN duplicado recuperado antes do click (" + action + ")");
        }

        // Unrecognized actions leave the pressed state unchanged but are still queued below.
        switch (action)
        {
            case "left_down": _pressedInput.SetLeftPressed(true, x, y, vw, vh); break;
            case "right_down": _pressedInput.SetRightPressed(true, x, y, vw, vh); break;
            case "middle_down": _pressedInput.SetMiddlePressed(true, x, y, vw, vh); break;
            case "x1_down": _pressedInput.SetX1Pressed(true, x, y, vw, vh); break;
            case "x2_down": _pressedInput.SetX2Pressed(true, x, y, vw, vh); break;
        }

        // A down is not a critical release, so it counts against the high-event rate limit.
        EnqueueHigh(CreateHigh(action, x, y, vw, vh));
    }

    public void SendMouseUp(string action, int x, int y, int vw, int vh)
    {
        lock (_connectionGate) SendMouseUpCore(action, x, y, vw, vh);
    }

    private void SendMouseUpCore(string action, int x, int y, int vw, int vh)
    {
        if (_disposed != 0 || _connectionActive == 0) return;

        // Some do estado ANTES de enfileirar para um recovery intercalado nao
        // reenviar o mesmo UP.
        switch (action)
        {
            case "left_up": _pressedInput.SetLeftPressed(false, x, y, vw, vh); break;
            case "right_up": _pressedInput.SetRightPressed(false, x, y, vw, vh); break;
            case "middle_up": _pressedInput.SetMiddlePressed(false, x, y, vw, vh); break;
            case "x1_up": _pressedInput.SetX1Pressed(false, x, y, vw, vh); break;
            case "x2_up": _pressedInput.SetX2Pressed(false, x, y, vw, vh); break;
        }

        // Critical releases skip the rate limit in AllowHighEvent, so a button up is queued even
        // during a burst.
        EnqueueHigh(CreateHigh(action, x, y, vw, vh), criticalRelease: true);
    }

    /// <summary>
    /// Compares the physical state passed in with what the host was told is pressed, and queues an
    /// up for each button or key that is physically released but still marked down. Examples:
    /// leftDown false while left is tracked as pressed queues "left_up"; a key still physically
    /// down is left alone.
    /// </summary>
    public void ReconcilePhysicalInput(
        bool leftDown,
        bool rightDown,
        bool middleDown,
        bool x1Down,
        bool x2Down,
        bool shiftDown,
        bool ctrlDown,
        bool altDown,
        bool windowsDown)
    {
        lock (_connectionGate)
        {
            if (_disposed != 0 || _connectionActive == 0) return;

            // Takes the released items out of the tracked state in one call, so a repeated
            // reconcile does not send the same up twice.
            var snapshot = _pressedInput.TakePhysicallyReleasedInputs(
                leftDown, rightDown, middleDown, x1Down, x2Down,
                shiftDown, ctrlDown, altDown, windowsDown);
            if (snapshot.IsEmpty)
                return;

            // All synthesized releases share the one position in the snapshot and go out as
            // critical releases, immune to the rate limit.
            if (snapshot.LeftPressed)
                EnqueueHigh(CreateHigh("left_up", snapshot.X, snapshot.Y,
                    snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
            if (snapshot.RightPressed)
                EnqueueHigh(CreateHigh("right_up", snapshot.X, snapshot.Y,
                    snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
            if (snapshot.MiddlePressed)
                EnqueueHigh(CreateHigh("middle_up", snapshot.X, snapshot.Y,
                    snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
            if (snapshot.X1Pressed)
                EnqueueHigh(CreateHigh("x1_up", snapshot.X, snapshot.Y,
                    snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
            if (snapshot.X2Pressed)
                EnqueueHigh(CreateHigh("x2_up", snapshot.X, snapshot.Y,
                    snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
            foreach (var vk in snapshot.Keys)
                EnqueueHigh(CreateHigh("key_up", vk: vk), criticalRelease: true);

            Log($"ViewerInputSender: reconciliou input fisico: left={snapshot.LeftPressed} right={snapshot.RightPressed} middle={snapshot.MiddlePressed} x1={snapshot.X1Pressed} x2={snapshot.X2Pressed} modifiers={string.Join(",", snapshot.Keys)}");
        }
    }

    // Chamada quando o viewer perde a captura do mouse: um drag perdido ficaria
    // com o botão "preso" no host. Solta todos os botões do mouse e mantém o
    // estado dos modificadores do teclado como está.
    public void ReleaseMouseButtonsOnCaptureLoss()
    {
        // Passing true for every modifier means none of them counts as physically released, so
        // only mouse buttons are let go.
        ReconcilePhysicalInput(
            leftDown: false, rightDown: false, middleDown: false,
            x1Down: false, x2Down: false,
            shiftDown: true, ctrlDown: true, altDown: true, windowsDown: true);
    }

    public void SendScroll(int x, int y, int delta, int vw, int vh)
    {
        lock (_connectionGate) SendScrollCore(x, y, delta, vw, vh);
    }

    private void SendScrollCore(int x, int y, int delta, int vw, int vh)
    {
        if (_disposed != 0 || _connectionActive == 0) return;
        // The rate check runs before the message is built, so a dropped scroll consumes no
        // sequence number and does not count as created.
        if (!AllowHighEvent(criticalRelease: false))
        {
            MaybeLogRateDrop();
            return;
        }

        // Pending free move is discarded before the scroll is queued.
        _queue.DiscardPendingMove();

        // A scroll that is later merged into a pending one still consumes a sequence number and
        // counts as created.
        var scrollMsg = CreateHigh("scroll", x, y, vw, vh, delta);

        try
        {
            // Consecutive scrolls share the "scroll" key, so a burst can collapse into one queued
            // message carrying the summed delta.
            var result = _queue.OfferCoalescibleHigh("scroll", scrollMsg, MergeConsecutiveScroll);

            // A full high queue drops this scroll and counts it as a failed high event.
            if (result == InputSendQueueCore.OfferHighResult.RejectedFull)
            {
                Interlocked.Increment(ref _highFailed);
                MaybeLogRateDrop();
                return;
            }
            if (result == InputSendQueueCore.OfferHighResult.Coalesced)
                Interlocked.Increment(ref _scrollCoalesced);

            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
            // Dispose concorrente do sender
        }
    }

    /// <summary>
    /// Folds a newer scroll into the queued one: deltas add, and position and viewport take the
    /// newer values. The queued message keeps its own input_seq and CreatedTicks, so queue latency
    /// runs from the first scroll. Example: 120 + 120 gives 240; int.MaxValue + 1 is computed as a
    /// long and clamped back to int.MaxValue.
    /// </summary>
    private static object MergeConsecutiveScroll(object existing, object incoming)
    {
        var e = (InputMessage)existing;
        var next = (InputMessage)incoming;
        var sum = (long)e.delta + next.delta;
        e.delta = (int)Math.Clamp(sum, int.MinValue, int.MaxValue);
        e.x = next.x;
        e.y = next.y;
        e.vw = next.vw;
        e.vh = next.vh;
        return e;
    }

    public void SendKeyDown(int vk)
    {
        lock (_connectionGate) SendKeyDownCore(vk);
    }

    private void SendKeyDownCore(int vk)
    {
        if (_disposed != 0 || _connectionActive == 0) return;
        // Registra a tecla pressionada antes de enfileirar, para que uma
        // liberacao posterior saiba que precisa de key_up.
        _pressedInput.KeyDown(vk);
        // A key down is not a critical release, so it is subject to the high-event rate limit.
        EnqueueHigh(CreateHigh("key_down", vk: vk));
    }

    public void SendKeyUp(int vk)
    {
        lock (_connectionGate) SendKeyUpCore(vk);
    }

    private void SendKeyUpCore(int vk)
    {
        if (_disposed != 0 || _connectionActive == 0) return;

        // Removed from the tracked state before the up is queued, as with mouse ups, so a release
        // path running later does not send a second up.
        _pressedInput.KeyUp(vk);
        EnqueueHigh(CreateHigh("key_up", vk: vk), criticalRelease: true);
    }

    public void ReleasePressedInput(string reason)
    {
        lock (_connectionGate) ReleasePressedInputCore(reason);
    }

    private void ReleasePressedInputCore(string reason)
    {
        // State is taken and cleared first, even when the session is inactive, so stale pressed
        // state never carries over into the next connection.
        var snapshot = _pressedInput.TakeAndClear();
        if (snapshot.IsEmpty)
            return;

        // With no active connection the snapshot is logged and discarded; the ups are not sent.
        if (_disposed != 0 || _connectionActive == 0)
        {
            Log($"ViewerInputSender: estado pressionado limpo sem envio ({reason}; sessao inativa; keys={snapshot.Keys.Count}; left={snapshot.LeftPressed}; right={snapshot.RightPressed}; middle={snapshot.MiddlePressed}; x1={snapshot.X1Pressed}; x2={snapshot.X2Pressed})");
            return;
        }

        // The same release sequence as in reconciliation, but for everything tracked: each button,
        // then each key, all as critical releases.
        if (snapshot.LeftPressed)
            EnqueueHigh(CreateHigh("left_up", snapshot.X, snapshot.Y, snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
        if (snapshot.RightPressed)
            EnqueueHigh(CreateHigh("right_up", snapshot.X, snapshot.Y, snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
        if (snapshot.MiddlePressed)
            EnqueueHigh(CreateHigh("middle_up", snapshot.X, snapshot.Y, snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
        if (snapshot.X1Pressed)
            EnqueueHigh(CreateHigh("x1_up", snapshot.X, snapshot.Y, snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
        if (snapshot.X2Pressed)
            EnqueueHigh(CreateHigh("x2_up", snapshot.X, snapshot.Y, snapshot.ViewportWidth, snapshot.ViewportHeight), criticalRelease: true);
        foreach (var vk in snapshot.Keys)
            EnqueueHigh(CreateHigh("key_up", vk: vk), criticalRelease: true);

        Log($"ViewerInputSender: liberou input ao perder foco ({reason}; keys={snapshot.Keys.Count}; left={snapshot.LeftPressed}; right={snapshot.RightPressed}; middle={snapshot.MiddlePressed}; x1={snapshot.X1Pressed}; x2={snapshot.X2Pressed})");
    }

    public void SendCtrlAltDel()
    {
        lock (_connectionGate) SendCtrlAltDelCore();
    }

    private void SendCtrlAltDelCore()
    {
        if (_disposed != 0 || _connectionActive == 0) return;
        // Sent as one high action with no coordinates; it is not a critical release, so the rate
        // limit applies.
        EnqueueHigh(CreateHigh("ctrl_alt_del"));
    }

    /// <summary>
    /// Builds a high message and counts it as created. Zero fields stay off the wire, and
    /// ack_requested is 1 only when InputAckTimeoutPolicy asks for ACKs on non-move input;
    /// SendOneCore tracks only those.
    /// </summary>
    private InputMessage CreateHigh(
        string action,
        int x = 0, int y = 0, int vw = 0, int vh = 0,
        int delta = 0, int vk = 0)
    {
        var seq = Interlocked.Increment(ref _nextSequence);
        Interlocked.Increment(ref _highCreated);

        return new InputMessage
        {
            action = action,
            SessionEpoch = _peer.CurrentSessionEpoch,
            ConnectionGeneration = Volatile.Read(ref _connectionGeneration),
            x = x,
            y = y,
            vw = vw,
            vh = vh,
            delta = delta,
            vk = vk,
            input_seq = seq,
            ack_requested = InputAckTimeoutPolicy.ShouldRequestAck(isMove: false) ? 1 : 0,
            CreatedTicks = Stopwatch.GetTimestamp(),
            IsMove = false
        };
    }

    /// <summary>
    /// Limite global de eventos High por segundo.
    /// Moves ficam de fora (coalesced e ja limitados a 60/s);
    /// releases criticos (keyup/button up) nunca sao cortados.
    /// </summary>
    private bool AllowHighEvent(bool criticalRelease)
    {
        // Critical releases pass without touching the counter, so they neither consume nor are
        // limited by the budget.
        if (criticalRelease) return true;

        // Fixed window, not sliding. Example: the first 500 calls within 1000 ms pass and the
        // 501st returns false; rejected calls still increment the counter, until a call 1000 ms or
        // more after the window start resets it.
        var now = Environment.TickCount64;
        if (now - _highRateWindowStart >= 1000)
        {
            _highRateWindowStart = now;
            _highRateCount = 0;
        }

        return ++_highRateCount <= MaxHighEventsPerSecond;
    }

    /// <summary>
    /// Gate for every non-scroll high message. It rejects the message when the connection is off,
    /// when it was created under an older generation, or when the rate limit says no.
    /// </summary>
    private void EnqueueHigh(InputMessage msg, bool criticalRelease = false)
    {
        if (_connectionActive == 0 || msg.ConnectionGeneration != Volatile.Read(ref _connectionGeneration) || !AllowHighEvent(criticalRelease))
        {
            MaybeLogRateDrop();
            return;
        }

        try
        {
            // Pointer actions drop any pending free move before they are queued.
            if (InputPointerOrderState.IsPointerAction(msg.action))
                _queue.DiscardPendingMove();

            // A false result means the queue refused the message; it is only logged, not counted
            // as failed.
            if (!_queue.EnqueueHigh(msg, criticalRelease))
            {
                MaybeLogRateDrop();
                return;
            }

            _wake.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Read-then-exchange throttle: concurrent callers may both log, but steady drops produce about
    /// one line per second. The "max=512" text is fixed and not read from the queue.
    /// </summary>
    private void MaybeLogRateDrop()
    {
        var now = Environment.TickCount64;
        if (now - Interlocked.Read(ref _lastRateDropLog) < 1000) return;
        Interlocked.Exchange(ref _lastRateDropLog, now);
        Log($"ViewerInputSender: input HIGH limitado (pendentes={_queue.PendingHighCount}, max=512)");
    }

    public void SetConnectionActive(bool active)
    {
        lock (_connectionGate) SetConnectionActiveCore(active);
    }

    /// <summary>
    /// Deactivation bumps the generation, clears the ACK-exhaustion state, empties the queue and
    /// forgets pressed input without sending ups. The last-move sentinel and pacing reset on both
    /// transitions; latency distributions reset only on an inactive-to-active change.
    /// </summary>
    private void SetConnectionActiveCore(bool active)
    {
        var newValue = active ? 1 : 0;
        var old = Interlocked.Exchange(ref _connectionActive, newValue);
        var dropped = 0;

        if (!active)
        {
            Interlocked.Increment(ref _connectionGeneration);
            Interlocked.Exchange(ref _exhaustedAckSentTicks, 0);
            Interlocked.Exchange(ref _lastAckReceivedTicks, 0);
            Interlocked.Exchange(ref _ackRecoveryRequested, 0);
            // The count of discarded queued events is only used for the log line below.
            dropped = _queue.Clear();
            _pressedInput.Clear();
        }

        // Pendentes de render de moves antigos não têm mais sentido após desconexão.
        if (!active && !_pendingRender.IsEmpty)
            _pendingRender.Clear();
        if (!active && !_earlyFrameBindings.IsEmpty)
            _earlyFrameBindings.Clear();

        // ACK nunca chega para input da sessão anterior.
        if (!active && !_pendingAcks.IsEmpty)
        {
            var cancelled = 0;
            foreach (var seq in _pendingAcks.Keys)
            {
                if (_pendingAcks.TryRemove(seq, out _))
                    cancelled++;
            }
            if (cancelled > 0)
                Interlocked.Add(ref _ackCancelledOnDisconnect, cancelled);
        }

        // Reconectar precisa zerar também o estado de wire, senão o primeiro move
        // da nova sessão compara contra a posição da sessão antiga e nunca envia.
        _lastMoveX = int.MinValue;
        _lastMoveY = int.MinValue;
        _lastMoveSentTicks = 0;
        // Checking old == 0 keeps a repeated SetConnectionActive(true) from wiping distributions
        // mid-session.
        if (active && old == 0)
        {
            _moveLatency.Reset();
            _highLatency.Reset();
            _viewerQueueLatency.Reset();
            _hostQueueLatency.Reset();
            _agentLatency.Reset();
        }

        // Wakes the writer so it sees the new state immediately; this can run during Dispose after
        // the event is closed.
        try { _wake.Set(); }
        catch (ObjectDisposedException) { }

        // Logs only on a real state change or when queued events were discarded, so repeated calls
        // stay quiet.
        if (old != newValue || dropped > 0)
            Log($"ViewerInputSender: connectionActive={active}; descartados={dropped} eventos da epoca anterior");
    }

    // ================================================================
    // Motor de envio - thread dedicada unica (ordem preservada)
    // ================================================================
    private void WriterLoop()
    {
        // Keeps the writer in a real-time scheduling scope for its whole life; the scope ends when
        // the loop exits.
        using var _rt = RealtimeThreadScope.Enter("Games", RealtimeThreadPriority.Critical, Log);
        var ct = _cts.Token;
        object? next = null;

        while (!ct.IsCancellationRequested)
        {
            // The queue picks a high message, a move, a backpressure drop, or nothing, given the
            // move channel's current buffered byte count.
            var result = _queue.TryTakeNext(
                _peer.InputMoveChannelBufferedAmount,
                out next);

            if (result == InputSendQueueCore.TakeResult.SendHigh)
            {
                // SendOne returns true for stale messages, so this branch only sees real send
                // failures or exceptions.
                if (!SendOne(next!))
                {
                    // Retry só sob o gate de conexão: uma reconexão concorrente
                    // limpa a fila antes ou veta este retry.
                    lock (_connectionGate)
                    {
                        // Re-queues the message only if the connection, its generation and the
                        // peer's session epoch all still match; otherwise the failed message is
                        // dropped.
                        if (_connectionActive != 0 &&
                            next is InputMessage msg &&
                            msg.ConnectionGeneration == Volatile.Read(ref _connectionGeneration) &&
                            msg.SessionEpoch == _peer.CurrentSessionEpoch)
                            _queue.RetryHigh(next!);
                    }

                    // 100ms entre tentativas após falha de envio.
                    try { _wake.WaitOne(100); } catch (ObjectDisposedException) { return; }
                }
                // After a failure the writer waits up to 100 ms, cut short by any Set, before
                // taking the next message.
                continue;
            }

            if (result == InputSendQueueCore.TakeResult.SendMove)
            {
                // The first successful take after a drop streak logs how many moves were skipped,
                // then clears the streak and the backpressure timer.
                if (_droppedMovesStreak > 0)
                {
                    Log($"ViewerInputSender: canal recuperado - {_droppedMovesStreak} moves velhos descartados durante o engasgo (cursor teleporta em vez de replicar)");
                    _droppedMovesStreak = 0;
                }
                _backpressureSinceTicks = 0;
                _sustainedMoveBackpressureLogged = false;

                // Pacing pelo último envio efetivo: se o intervalo mínimo ainda
                // não passou, o move volta para a fila (ou é substituído por um
                // mais novo) e o writer espera só o restante.
                if (_connectionActive != 0)
                {
                    // Example with Frequency = 10,000,000: MinMoveTicks is 166,666. If 100,000
                    // ticks have passed since the last move, 66,666 remain, ceil(6.67) gives a 7
                    // ms wait, and waits are capped at 17 ms.
                    var writerNow = Stopwatch.GetTimestamp();
                    var writerRemaining = MinMoveTicks - (writerNow - _lastMoveSentTicks);
                    if (_lastMoveSentTicks != 0 && writerRemaining > 0)
                    {
                        // A false result means a newer move replaced this one while it was out, so
                        // it is counted as coalesced.
                        if (!_queue.RestoreMoveIfCurrent(next!))
                            Interlocked.Increment(ref _moveCoalesced);

                        var writerDelayMs = Math.Max(1,
                            (int)Math.Ceiling(writerRemaining * 1000.0 / Stopwatch.Frequency));
                        try { _wake.WaitOne(Math.Min(writerDelayMs, 17)); }
                        catch (ObjectDisposedException) { return; }
                        continue;
                    }

                    // The timestamp is taken before sending and kept only on success, so a failed
                    // move does not delay the next one. While the connection is inactive, the
                    // taken move is simply discarded.
                    if (SendOne(next!, preferMoveChannel: true))
                        _lastMoveSentTicks = writerNow;
                }
                continue;
            }

            if (result == InputSendQueueCore.TakeResult.MoveDroppedBackpressure)
            {
                // The queue has already let go of the move; this branch only counts and logs it.
                Interlocked.Increment(ref _moveBackpressureDropped);
                // Buffer nao esvaziou a tempo: DESCARTA EM VEZ DE ENFILEIRAR.
                // O proximo pointer_moved da UI chega com a posicao atual.
                if (_droppedMovesStreak++ == 0)
                {
                    _backpressureSinceTicks = Stopwatch.GetTimestamp();
                    _sustainedMoveBackpressureLogged = false;
                    Log($"ViewerInputSender: canal de movimento congestionado - moves passam a ser descartados na origem");
                }
                else
                {
                    MaybeLogSustainedMoveBackpressure();
                }

                continue;
            }

            // Idle: sem input pendente. Acordado por Set() de qualquer produtor.
            SweepAckTimeouts();
            try
            {
                _wake.WaitOne(50);
            }
            catch (ObjectDisposedException)
            {
                // A disposed wait handle ends the writer; Dispose may already have given up on
                // Join.
                break;
            }
        }
    }

    /// <summary>
    /// Logs once per congestion episode, after it has lasted 5000 ms. Example: drops starting at t
    /// = 0 and still happening at t = 5200 ms log "5200ms"; the flags reset on the next sent move.
    /// </summary>
    private void MaybeLogSustainedMoveBackpressure()
    {
        if (_sustainedMoveBackpressureLogged || _backpressureSinceTicks == 0)
            return;

        var elapsedMs = (long)(
            (Stopwatch.GetTimestamp() - _backpressureSinceTicks) * 1000.0 / Stopwatch.Frequency);
        if (elapsedMs < SustainedMoveBackpressureLogMs)
            return;

        _sustainedMoveBackpressureLogged = true;
        Log($"ViewerInputSender: canal de movimento congestionado ha {elapsedMs}ms - mantendo sessao; clique/teclado e video continuam independentes");
    }

    private bool SendOne(
        object msg,
        bool preferMoveChannel = false)
    {
        // Serializa o envio contra a limpeza em SetConnectionActiveCore e contra
        // leituras de _pendingAcks em outras threads.
        lock (_connectionGate) return SendOneCore(msg, preferMoveChannel);
    }

    private bool SendOneCore(object msg, bool preferMoveChannel)
    {
        // Returns true for a stale message so the writer treats it as done and never retries it.
        // Non-InputMessage payloads are only checked against the connection flag.
        if (_connectionActive == 0 ||
            msg is InputMessage inputMessage && (
                inputMessage.ConnectionGeneration != Volatile.Read(ref _connectionGeneration) ||
                inputMessage.SessionEpoch != _peer.CurrentSessionEpoch))
            return true;

        var now = Stopwatch.GetTimestamp();

        if (msg is InputMessage im)
        {
            // Latencia local da fila UI -> canal inclui coalescing e backlog do canal;
            // nao afirma clock sincronizado com o Host.
            im.viewer_queue_ms = Math.Max(0, (now - im.CreatedTicks) * 1000.0 / Stopwatch.Frequency);
            _viewerQueueLatency.Add(im.viewer_queue_ms);
            if (im.FirstSentTicks == 0) im.FirstSentTicks = now;

            // Registrar antes do envio evita corrida de o ACK chegar antes do registro.
            if (im.ack_requested == 1)
            {
                var pending = new PendingAck(im.CreatedTicks, now, im.IsMove, im.action, im);
                // A first send overwrites any entry. A retry must swap in its new SentTicks
                // against the exact entry the sweep left; if the ACK already removed it, the retry
                // is not sent.
                if (im.AckRetryCount == 0)
                {
                    _pendingAcks[im.input_seq] = pending;
                }
                else if (!_pendingAcks.TryGetValue(im.input_seq, out var previous) ||
                         !_pendingAcks.TryUpdate(im.input_seq, pending, previous))
                {
                    // O pending ja foi resolvido; nao revive um retry antigo.
                    return true;
                }
            }
        }

        try
        {
            // Moves use the dedicated move channel; everything else, drag moves and retries
            // included, goes on the regular input channel.
            var sendResult = preferMoveChannel
                ? _peer.SendInputMoveJson(msg)
                : _peer.SendInputJson(msg);
            if (!sendResult)
            {
                if (msg is InputMessage fail)
                {
                    // Only a first attempt's pending entry is removed; a retry's entry stays for
                    // the sweep to time out or finish.
                    if (fail.AckRetryCount == 0)
                    {
                        _pendingAcks.TryRemove(fail.input_seq, out _);
                    }

                    // A failed move send counts as a backpressure drop, since moves are never
                    // retried.
                    if (fail.IsMove)
                        Interlocked.Increment(ref _moveBackpressureDropped);
                    else
                        Interlocked.Increment(ref _highFailed);
                }
                // Logged once until a later send succeeds and logs the restore.
                if (!_loggedClosedChannel)
                {
                    _loggedClosedChannel = true;
                    Log("ViewerInputSender: canal de input fechado - input nao enviado (watchdog vai recuperar)");
                }
            }
            else
            {
                if (msg is InputMessage sent)
                {
                    if (sent.IsMove)
                        Interlocked.Increment(ref _moveSent);
                    else
                        Interlocked.Increment(ref _highSent);
                }
                if (_loggedClosedChannel)
                {
                    _loggedClosedChannel = false;
                    Log("ViewerInputSender: canal de input restabelecido - envio normalizado");
                }
            }
            // Every send attempt also drives the ACK sweep and the 5 s telemetry sample, both
            // throttled internally.
            SweepAckTimeouts();
            MaybeLogTelemetry();
            return sendResult;
        }
        catch (Exception ex)
        {
            // An exception returns false, so the writer may re-queue a high message; a move is
            // just lost, and this branch does not count it.
            if (msg is InputMessage fail)
            {
                if (fail.AckRetryCount == 0)
                {
                    _pendingAcks.TryRemove(fail.input_seq, out _);
                }

                if (!fail.IsMove)
                    Interlocked.Increment(ref _highFailed);
            }
            Log($"ViewerInputSender SendOne ERR: {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Handles the host's ACK. Any valid positive sequence refreshes the last-ACK time and clears
    /// the recovery latch, even when the sequence is no longer tracked.
    /// </summary>
    private void HandleInputAck(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("input_seq", out var seqEl) ||
                !seqEl.TryGetInt64(out var seq) || seq <= 0) return;

            Interlocked.Exchange(ref _lastAckReceivedTicks, Stopwatch.GetTimestamp());
            Interlocked.Exchange(ref _ackRecoveryRequested, 0);
            // Unknown or already resolved sequences stop here, so duplicate ACKs add no latency
            // samples.
            if (!_pendingAcks.TryRemove(seq, out var pending)) return;

            // Measured from creation, so viewer queueing and any retries are part of the total.
            var total = (Stopwatch.GetTimestamp() - pending.CreatedTicks)
                      * 1000.0 / Stopwatch.Frequency;

            // Only a JSON literal true counts as applied; a missing field or any other value means
            // not applied.
            var applied = root.TryGetProperty("applied", out var appliedEl)
                          && appliedEl.ValueKind == JsonValueKind.True;
            var queue = root.TryGetProperty("host_queue_ms", out var qEl)
                        && qEl.TryGetDouble(out var q) ? q : 0.0;
            var agent = root.TryGetProperty("agent_ms", out var aEl)
                        && aEl.TryGetDouble(out var a) ? a : 0.0;
            var reply = root.TryGetProperty("reply", out var replyEl) &&
                        replyEl.ValueKind == JsonValueKind.String
                ? replyEl.GetString() ?? "unknown" : "unknown";
            // Host-coalesced inputs never ran, so they are counted apart instead of adding latency
            // samples.
            var coalesced = string.Equals(reply, "coalesced", StringComparison.Ordinal);
            if (!coalesced)
            {
                // Eventos substituídos nunca chegaram a ser aplicados no Host; não
                // entram nas distribuições de latência.
                if (pending.IsMove) _moveLatency.Add(total);
                else _highLatency.Add(total);
            }
            else
                Interlocked.Increment(ref _ackCoalesced);

            _hostQueueLatency.Add(queue);
            _agentLatency.Add(agent);
            Interlocked.Increment(ref _ackReceived);

            // An applied input chosen by the correlation policy moves to render tracking and picks
            // up any frame binding that arrived before the ACK; without one it starts unbound.
            if (applied && InputRenderCorrelationPolicy.ShouldCorrelate(pending.Action, seq))
            {
                var binding = _earlyFrameBindings.TryRemove(seq, out var bound)
                    ? bound : default;
                _pendingRender[seq] = new PendingRender(
                    pending.CreatedTicks,
                    pending.Action,
                    binding.RtpTimestamp,
                    binding.ApplyToCaptureMs);
            }
            _qualityTelemetry.Event("input_ack",
                $"seq={seq} type={(pending.IsMove ? "move" : "high")} action={pending.Action} applied={(applied ? 1 : 0)} " +
                $"total_ms={SessionQualityTelemetry.F(total, "F1")} host_queue_ms={SessionQualityTelemetry.F(queue, "F1")} " +
                $"agent_ms={SessionQualityTelemetry.F(agent, "F1")} reply={reply.Replace(' ', '_')}");
            AnomalyTelemetryRecorder.Record("input_ack",
                $"type={(pending.IsMove ? "move" : "high")} total_ms={total:F1} applied={(applied ? 1 : 0)}");
            // Example: a high ACK with total 160 ms crosses the 150 ms line and triggers
            // input_latency_high; an unapplied, uncoalesced ACK triggers input_apply_failed at any
            // latency.
            var ackThreshold = pending.IsMove ? 250 : 150;
            if ((!applied && !coalesced) || total >= ackThreshold)
            {
                AnomalyTelemetryRecorder.Trigger(
                    !applied && !coalesced ? "input_apply_failed" : "input_latency_high",
                    $"type={(pending.IsMove ? "move" : "high")} action={pending.Action} total_ms={total:F1} reply={reply}",
                    _peer.TelemetrySessionId);
            }
        }
        catch (InvalidOperationException ex)
        {
            Log($"input_ack value ERR: {ex.Message}");
        }
        catch (JsonException ex)
        {
            Log($"input_ack json ERR: {ex.Message}");
        }
    }

    private void HandleInputFrameBound(JsonElement root)
    {
        try
        {
            // Both the sequence and a frame RTP timestamp that fits a uint are required; otherwise
            // the message is ignored.
            if (!root.TryGetProperty("input_seq", out var seqEl) ||
                !seqEl.TryGetInt64(out var seq) ||
                !root.TryGetProperty("frame_rtp_ts", out var rtpEl) ||
                !rtpEl.TryGetUInt32(out var rtp))
                return;

            // A missing, non-numeric or negative capture delay becomes 0.
            var applyToCapture = root.TryGetProperty("apply_to_capture_ms", out var apply)
                && apply.TryGetDouble(out var applyValue)
                ? Math.Max(0.0, applyValue)
                : 0.0;
            var binding = new FrameBinding(rtp, applyToCapture);
            // If the ACK has already been handled, the binding updates the pending render entry;
            // otherwise it waits in _earlyFrameBindings for HandleInputAck.
            if (_pendingRender.TryGetValue(seq, out var pending))
            {
                _pendingRender[seq] = pending with
                {
                    ExpectedRtpTimestamp = rtp,
                    ApplyToCaptureMs = applyToCapture
                };
            }
            else
            {
                _earlyFrameBindings[seq] = binding;
                // Keeps at most 32 early bindings by evicting the smallest sequence. Example: a
                // 33rd binding removes the lowest seq. A 0 from FirstOrDefault on an empty set, or
                // a failed removal, ends the loop.
                while (_earlyFrameBindings.Count > 32)
                {
                    var oldest = _earlyFrameBindings.Keys
                        .OrderBy(value => value)
                        .FirstOrDefault();
                    if (oldest <= 0 ||
                        !_earlyFrameBindings.TryRemove(oldest, out _))
                        break;
                }
            }
        }
        catch (InvalidOperationException ex)
        {
            Log($"input_frame_bound value ERR: {ex.Message}");
        }
        catch (JsonException ex)
        {
            Log($"input_frame_bound json ERR: {ex.Message}");
        }
    }

    /// <summary>
    /// Fecha o medidor de input-to-render pelo frame efetivamente apresentado
    /// no viewer e confirma ao Host.
    /// </summary>
    public void ObserveRenderedFrame(uint renderedRtpTimestamp)
    {
        // A 0 timestamp is treated as no frame.
        if (_disposed != 0 || renderedRtpTimestamp == 0)
            return;

        var now = Stopwatch.GetTimestamp();
        // Closes every bound entry whose expected frame is at or before the presented one; unbound
        // entries are skipped and stay for HandleInputRendered or the sweep timeout.
        foreach (var entry in _pendingRender)
        {
            var pending = entry.Value;
            if (pending.ExpectedRtpTimestamp == 0 ||
                !InputRenderCorrelationPolicy.IsRtpAtOrAfter(
                    renderedRtpTimestamp,
                    pending.ExpectedRtpTimestamp) ||
                !_pendingRender.TryRemove(entry.Key, out pending))
                continue;

            // Clamped at 0, then recorded and reported back to the host together with both RTP
            // timestamps.
            var total = Math.Max(0,
                (now - pending.CreatedTicks) * 1000.0 / Stopwatch.Frequency);
            _inputToRenderLatency.Add(total);
            Interlocked.Increment(ref _renderReceived);
            _qualityTelemetry.Event("input_to_render",
                $"seq={entry.Key} action={pending.Action} total_ms={SessionQualityTelemetry.F(total, "F1")} " +
                $"apply_to_capture_ms={SessionQualityTelemetry.F(pending.ApplyToCaptureMs, "F1")} " +
                $"frame_rtp_ts={pending.ExpectedRtpTimestamp} rendered_rtp_ts={renderedRtpTimestamp} source=viewer_present");
            AnomalyTelemetryRecorder.Record("input_to_render",
                $"action={pending.Action} total_ms={total:F1}");
            // The reply goes out directly, not through the queue or writer, and its send result is
            // not checked.
            _peer.SendInputJson(new
            {
                type = "input_rendered_ack",
                input_seq = entry.Key,
                action = pending.Action,
                total_ms = total,
                apply_to_capture_ms = pending.ApplyToCaptureMs,
                frame_rtp_ts = pending.ExpectedRtpTimestamp,
                rendered_rtp_ts = renderedRtpTimestamp
            });
            if (total >= 500)
                AnomalyTelemetryRecorder.Trigger("input_to_render_high",
                    $"action={pending.Action} total_ms={total:F1}", _peer.TelemetrySessionId);
        }
    }

    /// <summary>
    /// Host-side close of a render measurement. Whichever of this handler or ObserveRenderedFrame
    /// removes the entry first records the sample; the other finds nothing.
    /// </summary>
    private void HandleInputRendered(JsonElement root)
    {
        try
        {
            if (!root.TryGetProperty("input_seq", out var seqEl) ||
                !seqEl.TryGetInt64(out var seq) ||
                !_pendingRender.TryRemove(seq, out var pending))
                return;

            var total = Math.Max(0,
                (Stopwatch.GetTimestamp() - pending.CreatedTicks)
                * 1000.0 / Stopwatch.Frequency);
            // Both host timings default to 0 when missing and are used only in the telemetry
            // event.
            var applyToCapture = root.TryGetProperty("apply_to_capture_ms", out var applyEl)
                && applyEl.TryGetDouble(out var apply) ? apply : 0.0;
            var hostAck = root.TryGetProperty("host_apply_to_render_ack_ms", out var ackEl)
                && ackEl.TryGetDouble(out var ack) ? ack : 0.0;

            _inputToRenderLatency.Add(total);
            Interlocked.Increment(ref _renderReceived);
            _qualityTelemetry.Event("input_to_render",
                $"seq={seq} action={pending.Action} total_ms={SessionQualityTelemetry.F(total, "F1")} " +
                $"apply_to_capture_ms={SessionQualityTelemetry.F(applyToCapture, "F1")} " +
                $"host_apply_to_render_ack_ms={SessionQualityTelemetry.F(hostAck, "F1")}");
            AnomalyTelemetryRecorder.Record("input_to_render",
                $"action={pending.Action} total_ms={total:F1}");
            if (total >= 500)
                AnomalyTelemetryRecorder.Trigger("input_to_render_high",
                    $"action={pending.Action} total_ms={total:F1}", _peer.TelemetrySessionId);
        }
        catch (InvalidOperationException ex)
        {
            Log($"input_rendered value ERR: {ex.Message}");
        }
        catch (JsonException ex)
        {
            Log($"input_rendered json ERR: {ex.Message}");
        }
    }

    private void SweepAckTimeouts()
    {
        // Mesmo _connectionGate que SendOneCore/SetConnectionActiveCore.
        lock (_connectionGate) SweepAckTimeoutsCore();
    }

    /// <summary>
    /// Runs at most once a second, and the compare-exchange lets only one caller through per
    /// window. It times out pending ACKs, retries or fails them, checks whether the channel has
    /// gone unresponsive, and prunes render tracking.
    /// </summary>
    private void SweepAckTimeoutsCore()
    {
        var now64 = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastAckSweepTick);
        if (now64 - last < 1000 ||
            Interlocked.CompareExchange(ref _lastAckSweepTick, now64, last) != last)
            return;

        var now = Stopwatch.GetTimestamp();
        foreach (var entry in _pendingAcks)
        {
            var pending = entry.Value;
            // The timeout depends on move versus high and on the peer's current RTT.
            var timeoutMs = InputAckTimeoutPolicy.ResolveTimeoutMs(pending.IsMove, _peer.RttMs);
            // Measured from the last send. A retry marker of -1 falls back to CreatedTicks and is
            // then skipped below.
            if (!InputAckTimeoutPolicy.IsTimedOut(
                    pending.SentTicks > 0 ? pending.SentTicks : pending.CreatedTicks, now, Stopwatch.Frequency, timeoutMs)) continue;
            if (pending.SentTicks < 0)
            {
                // Retry entrou na fila antes desta varredura observar o resultado;
                // fazer nova transição reenviava o mesmo input em duplicidade.
                continue;
            }

            // ACK perdido nao significa input perdido. Repete High elegivel a retry
            // (ate 2x) antes de virar falha final. Move nao retenta (coalescencia
            // natural).
            if (!pending.IsMove && _connectionActive != 0 && pending.Message.AckRetryCount < InputAckTimeoutPolicy.HighMaxRetries)
            {
                // Swapping in SentTicks = -1 claims the retry; if the entry changed, such as an
                // ACK removing it, the swap fails and nothing is resent.
                if (!_pendingAcks.TryUpdate(entry.Key, pending with { SentTicks = -1 }, pending))
                    continue;

                // Increments the count on the shared message object, so SendOneCore takes the next
                // send as a retry and the retry limit is measured against it.
                pending.Message.AckRetryCount++;
                // Release actions are retried as critical so the queue accepts them even under
                // load.
                var criticalRetry = pending.Action is "key_up" or "left_up"
                    or "right_up" or "middle_up" or "x1_up" or "x2_up";
                // If the queue refuses the retry, the entry falls through to final failure below.
                if (_queue.EnqueueHigh(pending.Message, criticalRetry))
                {
                    Interlocked.Increment(ref _ackRetries);
                    try { _wake.Set(); } catch (ObjectDisposedException) { }
                    _qualityTelemetry.Event("input_ack_retry",
                        $"seq={entry.Key} action={pending.Action} retry={pending.Message.AckRetryCount} timeout_ms={timeoutMs}");
                    continue;
                }
            }

            // Final failure for this sequence. Only high events count as timeouts; the first such
            // failure in a connection stamps _exhaustedAckSentTicks and asks the peer for one
            // recovery probe.
            if (!_pendingAcks.TryRemove(entry.Key, out _)) continue;
            if (!pending.IsMove)
            {
                Interlocked.Increment(ref _ackTimeouts);
                if (Interlocked.CompareExchange(ref _exhaustedAckSentTicks, now, 0) == 0)
                {
                    _peer.RequestInputRecoveryProbe(_peer.CurrentSessionEpoch);
                }
            }
            _qualityTelemetry.Event("input_ack_timeout",
                $"seq={entry.Key} type={(pending.IsMove ? "move" : "high")} action={pending.Action} timeout_ms={timeoutMs}");
            if (!pending.IsMove)
                AnomalyTelemetryRecorder.Trigger("input_ack_timeout",
                    $"type=high action={pending.Action} timeout_ms={timeoutMs}",
                    _peer.TelemetrySessionId);
        }

        // Se esta sessão esgotou retries e nenhum ACK voltou depois disso,
        // o canal fica aberto mas inerte: notifica a desconexão do peer.
        var exhaustedSentTicks = Interlocked.Read(ref _exhaustedAckSentTicks);
        var lastAckReceivedTicks = Interlocked.Read(ref _lastAckReceivedTicks);
        // An ACK at or after the exhaustion time proves the channel alive, so exhaustion is
        // cleared with a compare-exchange that will not overwrite a newer stamp.
        if (exhaustedSentTicks > 0 && lastAckReceivedTicks >= exhaustedSentTicks)
        {
            Interlocked.CompareExchange(ref _exhaustedAckSentTicks, 0, exhaustedSentTicks);
        }
        else if (InputAckRecoveryPolicy.ShouldRecover(
                     _connectionActive != 0 && _peer.IsEstablished,
                     exhaustedSentTicks,
                     lastAckReceivedTicks,
                     now,
                     Stopwatch.Frequency) &&
                 Interlocked.CompareExchange(ref _ackRecoveryRequested, 1, 0) == 0)
        {
            // The epoch is captured now so the notice targets this session. The notice is queued
            // on the thread pool, away from _connectionGate, and rechecks disposal, connection
            // state and fresh ACKs before firing.
            var epoch = _peer.CurrentSessionEpoch;
            Log("ViewerInputSender: retries esgotados sem ACK; recuperando canal de input");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (_disposed == 0 &&
                    _connectionActive != 0 &&
                    Interlocked.Read(ref _lastAckReceivedTicks) < exhaustedSentTicks)
                    _peer.NotifyPeerDisconnected(
                        "input channel unresponsive (ACK retries exhausted)", epoch);
            });
        }

        // Bindings e pendentes de render orfaos sao descartados para nao crescerem
        // indefinidamente numa sessao longa (timeout de render: 3s).
        var renderTimeout = Stopwatch.Frequency * Math.Max(1, 3);
        // An early binding survives only while its sequence still awaits an ACK or a render; any
        // other binding is orphaned and removed.
        foreach (var entry in _earlyFrameBindings)
        {
            if (!_pendingAcks.ContainsKey(entry.Key) &&
                !_pendingRender.ContainsKey(entry.Key))
                _earlyFrameBindings.TryRemove(entry.Key, out _);
        }
        // Render entries older than 3 s from creation are dropped; each one logs a timeout event,
        // but only those the policy accepts for the given timestamp increment the counter.
        foreach (var entry in _pendingRender)
        {
            if (now - entry.Value.CreatedTicks < renderTimeout ||
                !_pendingRender.TryRemove(entry.Key, out var stale)) continue;
            if (InputAckTimeoutPolicy.ShouldCountRenderTimeout(stale.ExpectedRtpTimestamp))
                Interlocked.Increment(ref _renderTimeouts);
            _qualityTelemetry.Event("input_render_timeout",
                $"seq={entry.Key} action={stale.Action} bound={(stale.ExpectedRtpTimestamp != 0 ? 1 : 0)}");
        }
    }

    /// <summary>
    /// Emits the full snapshot as one sample at most every 5000 ms, with the same compare-exchange
    /// throttle as the sweep.
    /// </summary>
    private void MaybeLogTelemetry()
    {
        var now = Environment.TickCount64;
        var last = Interlocked.Read(ref _lastTelemetryLogTick);
        if (now - last < 5000 || Interlocked.CompareExchange(ref _lastTelemetryLogTick, now, last) != last)
            return;

        var snapshot = GetTelemetrySnapshot();
        _qualityTelemetry.Event("input_sample", snapshot.ToTelemetry());
        AnomalyTelemetryRecorder.Record("input_sample", snapshot.ToTelemetry());
    }

    /// <summary>
    /// Each counter is read atomically on its own, but the set is not one consistent instant, so
    /// related counts may be off by in-flight events.
    /// </summary>
    public InputTelemetrySnapshot GetTelemetrySnapshot()
    {
        return new InputTelemetrySnapshot(
            Interlocked.Read(ref _moveCreated),
            Interlocked.Read(ref _moveSent),
            Interlocked.Read(ref _moveCoalesced),
            Interlocked.Read(ref _moveBackpressureDropped),
            Interlocked.Read(ref _highCreated),
            Interlocked.Read(ref _highSent),
            Interlocked.Read(ref _highFailed),
            Interlocked.Read(ref _scrollCoalesced),
            Interlocked.Read(ref _ackReceived),
            Interlocked.Read(ref _ackTimeouts),
            Interlocked.Read(ref _ackRetries),
            Interlocked.Read(ref _ackCoalesced),
            Interlocked.Read(ref _ackCancelledOnDisconnect),
            Interlocked.Read(ref _renderReceived),
            Interlocked.Read(ref _renderTimeouts),
            _queue.PendingHighCount,
            _queue.HasPendingMove,
            _peer.InputMoveChannelBufferedAmount,
            _peer.InputHighChannelBufferedAmount,
            _moveLatency.Snapshot(),
            _highLatency.Snapshot(),
            _viewerQueueLatency.Snapshot(),
            _hostQueueLatency.Snapshot(),
            _agentLatency.Snapshot(),
            _inputToRenderLatency.Snapshot()
        );
    }

    /// <summary>
    /// Runs once. It unregisters reply handlers first so no callbacks arrive during teardown, logs
    /// a final summary, then deactivates the connection to clear queued and pending state. It
    /// cancels and wakes the writer, waits up to 500 ms for it, and disposes the token source and
    /// event.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try { _ackRegistration.Dispose(); }
        catch (ObjectDisposedException) { }
        try { _renderRegistration.Dispose(); }
        catch (ObjectDisposedException) { }
        try { _frameBindingRegistration.Dispose(); }
        catch (ObjectDisposedException) { }

        _qualityTelemetry.Event("input_session_summary", GetTelemetrySnapshot().ToTelemetry());

        // Works after _disposed is set because SetConnectionActiveCore does not check it; the
        // queue, pressed state and pending maps are emptied here.
        SetConnectionActive(false);
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        try { _wake.Set(); } catch (ObjectDisposedException) { }
        // Join is bounded; if the writer is still inside a wait, disposing _wake makes that wait
        // throw, and the writer exits on it.
        try { _writer.Join(500); } catch (ThreadStateException) { }
        try { _cts.Dispose(); } catch (ObjectDisposedException) { }
        try { _wake.Dispose(); } catch (ObjectDisposedException) { }
    }
}
