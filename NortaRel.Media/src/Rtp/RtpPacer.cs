/*
 * Paces outgoing RTP packets against a byte budget and sends them from one dedicated background
 * thread. Callers hand in whole, validated frames through TryEnqueueFrame. Packets wait in a
 * normal queue and a priority queue, and ScheduleDrain wakes DrainWorkerLoop, which waits out the
 * earliest requested deadline and runs one drain pass. DrainLocked credits elapsed time to the
 * IntervalBudget, chooses between priority and normal packets, applies the staleness, stuck-frame,
 * keyframe-boost and flow-window rules, then invokes the send callback. _drainLock guards the
 * queues and frame state; _budgetLock guards the budget and boost credit and is taken inside
 * _drainLock wherever both are held. Nothing drains before Start, and Dispose stops the thread and
 * clears both queues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using NortaRel.Core;

namespace NortaRel.Media.Rtp;

internal sealed partial class RtpPacer : IDisposable
{
    /// <summary>
    /// Range for the budget rate as a multiple of the target bitrate. SetPacingFactor clamps into
    /// it, and ArmKeyframeBoostLocked treats a factor of 1.4 or more as the LAN profile.
    /// </summary>
    private const double DefaultPacingFactor = 1.0;
    private const double MinPacingFactor = 1.0;
    private const double MaxPacingFactor = 2.5;
    /// <summary>
    /// Longest pause between drains while packets wait: GetNextDrainDelayMs clamps every reschedule
    /// to at most this, and it is the default burst window handed to LimitPositiveCredit.
    /// </summary>
    private const int DRAIN_INTERVAL_MS = 5;
    /// <summary>
    /// Burst window the worker uses instead of DRAIN_INTERVAL_MS when it runs on Windows without a
    /// high-resolution wait.
    /// </summary>
    private const int COARSE_TIMER_BURST_MS = 20;

    /// <summary>
    /// Reserved slot counts, not live queue sizes. Slots are reserved before packets are enqueued
    /// and released as each packet leaves, so QueueCount can briefly run ahead of the queues.
    /// </summary>
    private int _priorityPacketCount;
    private int _normalPacketCount;
    /// <summary>
    /// Normal frames and keyframes share _normalPacketCount but are checked against different
    /// limits. A large keyframe can therefore hold the count above 384 and block normal frames
    /// until it drains.
    /// </summary>
    private const int MAX_NORMAL_QUEUE_SIZE = 384;
    private const int MAX_KEYFRAME_QUEUE_SIZE = 2048;
    private const int MAX_PRIORITY_QUEUE_SIZE = 96;
    /// <summary>
    /// Máximo de pacotes de prioridade seguidos enquanto há quadro normal na fila.
    /// </summary>
    private const int MAX_PRIORITY_BURST_PACKETS = 4;
    // A partir deste tamanho de fila o dreno espera até 1 ms pelo lock.
    private const int HIGH_QUEUE_FAST_DRAIN = 200;
    // Startup/recovery IDR can use a temporary pacer boost, capped by the link
    // profile: WAN remains conservative, LAN can burst higher.
    private const int STARTUP_KEYFRAME_TARGET_MS = 250;
    private const int RECOVERY_KEYFRAME_TARGET_MS = 180;
    private const int STARTUP_KEYFRAME_MIN_KBPS = 2000;
    private const int STARTUP_KEYFRAME_MAX_WAN_KBPS = 12000;
    private const int STARTUP_KEYFRAME_MAX_LAN_KBPS = 20000;
    /// <summary>
    /// Guards _budget, the pacing factor and the boost fields. Wherever _drainLock is also held,
    /// this lock is taken second, which keeps the two locks in one order.
    /// </summary>
    private readonly object _budgetLock = new();

    private readonly Queue<PacedPacket> _priorityQueue = new(MAX_PRIORITY_QUEUE_SIZE);
    private readonly Queue<PacedPacket> _queue = new(MAX_KEYFRAME_QUEUE_SIZE);
    private readonly IntervalBudget _budget;
    private readonly Action<PacedPacket> _sendCallback;
    private readonly Func<int, bool>? _sendWindowAllows;
    private readonly Action<uint, bool, int>? _frameSendFailed;
    private readonly Action<string>? _logger;
    /// <summary>
    /// Guards both queues, _lastDrainTicks and the in-flight frame fields; a drain pass holds it
    /// for its whole run.
    /// </summary>
    private readonly object _drainLock = new();
    /// <summary>
    /// Signalled by ScheduleDrain and by Dispose. The worker blocks on it while idle and also hands
    /// it to RtpPacerWakeWait for its timed waits.
    /// </summary>
    private readonly AutoResetEvent _drainWake = new(false);
    // Menor atraso pedido (ms) até o próximo dreno; int.MaxValue = nenhum pedido.
    private int _requestedDelayMs = int.MaxValue;
    private Thread? _drainThread;
    /// <summary>
    /// Stopwatch time up to which budget credit has been granted. DrainLocked advances it by whole
    /// milliseconds only.
    /// </summary>
    private long _lastDrainTicks;
    private int _disposed;
    private int _started;
    /// <summary>
    /// Set whenever a drain is requested. The worker clears it only when the queues are empty and
    /// no delay is pending, and DebugStats reports it.
    /// </summary>
    private int _drainScheduled;
    private int _targetBitrateKbps;
    private double _pacingFactor = DefaultPacingFactor;
    private long _totalEnqueued;
    private long _totalSent;
    private long _totalDroppedTooOld;
    private long _totalDroppedQueueFull;
    /// <summary>
    /// Contador de erros de transporte (exceções vindas do sendCallback).
    /// A primeira falha é logada imediatamente, depois a cada 50.
    /// </summary>
    private long _totalSendErrors;
    private string _lastSendErrorType = string.Empty;
    private int _lastSocketErrorCode;
    // Envios que retornaram ERROR_IO_PENDING sem completar sincrono.
    private long _totalSendPending;
    // ERROR_IO_PENDING seguidos, sem nenhum envio sincrono completado no meio.
    private int _consecutiveSendPending;
    /// <summary>
    /// Stopwatch time of the last send that returned without an exception. Together with
    /// _consecutiveSendPending it feeds the pending-send stall check.
    /// </summary>
    private long _lastSyncSendTicks;
    private long _totalSendStalls;
    /// <summary>
    /// Time of the last stuck-frame recovery, zero until the first one; it is used to space
    /// recoveries through PacerStallRecoveryPolicy.
    /// </summary>
    private long _lastStallRecoveryTicks;
    private long _totalStallRecoveries;
    private int _lastBoostRateKbps;
    private int _lastBoostRequestedKbps;
    /// <summary>
    /// Frame timestamp whose budget escapes are being counted. A different timestamp resets
    /// _budgetEscapesUsed to zero.
    /// </summary>
    private uint _budgetEscapeTimestamp;
    private int _budgetEscapesUsed;
    private long _totalBudgetEscapes;
    private long _totalDroppedPriorityFull;
    private long _totalDroppedSuperseded;
    private long _totalDroppedSupersededFrames;
    private long _totalDroppedStaleFrames;
    /// <summary>
    /// Queued byte totals, adjusted through RemoveQueuedBytes as packets leave. The public getters
    /// floor them at zero.
    /// </summary>
    private long _queuedNormalBytes;
    private long _queuedPriorityBytes;
    // Quadro normal em andamento; o MarkerBit fecha o quadro.
    private bool _normalFrameInFlight;
    private uint _normalFrameTimestamp;
    /// <summary>
    /// Priority packets sent since the last normal frame completed. Once this reaches
    /// MAX_PRIORITY_BURST_PACKETS, a waiting normal packet gets its turn.
    /// </summary>
    private int _priorityBurstPackets;
    /// <summary>
    /// Milliseconds of positive budget credit a drain may keep. It is also an input to the boost
    /// credit cap, and the worker sets it before each drain.
    /// </summary>
    private int _normalBurstLimitMs = DRAIN_INTERVAL_MS;
    // Startup/recovery keyframe boost: crédito de pacing separado para o IDR.
    private uint _startupBoostTimestamp;
    /// <summary>
    /// Boost state for one keyframe: bytes still to send, bytes sendable now, the Stopwatch time
    /// credit was last added, and the boost rate. All of them are zero when no boost is armed.
    /// </summary>
    private long _startupBoostRemainingBytes;
    private long _startupBoostCreditBytes;
    private long _startupBoostLastTicks;
    private int _startupBoostRateKbps;
    private long _startupBoostedFrames;
    private long _recoveryBoostedFrames;

    /// <summary>
    /// CompareExchange with equal compare and new values acts as an atomic read that never changes
    /// _disposed.
    /// </summary>
    private bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 0, 0) != 0;

    /// <summary>
    /// Total de erros de transporte (exceções do sendCallback que não são IO pendente).
    /// </summary>
    public long TotalSendErrors => Interlocked.Read(ref _totalSendErrors);
    /// <summary>
    /// Falls back to an empty string if the field is ever null.
    /// </summary>
    public string LastSendErrorType => Volatile.Read(ref _lastSendErrorType) ?? string.Empty;
    public int LastSocketErrorCode => Volatile.Read(ref _lastSocketErrorCode);
    /// <summary>Envios que bateram ERROR_IO_PENDING (pacote sai, mas sem confirmacao de entrega).</summary>
    public long TotalSendPending => Interlocked.Read(ref _totalSendPending);
    public long TotalSendStalls => Interlocked.Read(ref _totalSendStalls);
    public int LastBoostRateKbps => Volatile.Read(ref _lastBoostRateKbps);
    public int LastBoostRequestedKbps => Volatile.Read(ref _lastBoostRequestedKbps);
    public long TotalBudgetEscapes => Interlocked.Read(ref _totalBudgetEscapes);

    /// <summary>Total de pacotes que de fato sairam.</summary>
    public long TotalSent => Interlocked.Read(ref _totalSent);

    /// <summary>Total de pacotes enfileirados.</summary>
    public long TotalEnqueued => Interlocked.Read(ref _totalEnqueued);

    /// <summary>
    /// Requires a positive rate and a send callback. The logger and the other two callbacks may be
    /// null; they are then skipped through ?. calls. The budget starts at the rate times the
    /// default factor of 1.0, so 3000 kbps gives a 3000 kbps budget.
    /// </summary>
    public RtpPacer(int initialPacingRateKbps, Action<PacedPacket> sendCallback,
        Action<string>? logger = null, Func<int, bool>? sendWindowAllows = null,
        Action<uint, bool, int>? frameSendFailed = null)
    {
        if (initialPacingRateKbps <= 0)
        {
            throw new ArgumentException("initialPacingRateKbps must be > 0");
        }

        _sendCallback = sendCallback ?? throw new ArgumentNullException(nameof(sendCallback));
        _sendWindowAllows = sendWindowAllows;
        _frameSendFailed = frameSendFailed;
        _logger = logger;
        _targetBitrateKbps = initialPacingRateKbps;
        var initialPaceRate = ComputePacingRateKbps(initialPacingRateKbps, _pacingFactor);
        _budget = new IntervalBudget(initialPaceRate, canBuildUpUnderuse: false);
        // Seeds the drain clock so the first drain credits only the time since construction; Start
        // resets it again.
        _lastDrainTicks = Stopwatch.GetTimestamp();
    }

    public void Start()
    {
        if (IsDisposed)
        {
            return;
        }

        // Exchange lets exactly one caller proceed, even when Start races with itself; every later
        // call returns here.
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Resetting the drain clock and dropping positive credit keeps idle time before Start from
        // being credited on the first drain.
        lock (_drainLock)
        {
            _lastDrainTicks = Stopwatch.GetTimestamp();
            lock (_budgetLock)
            {
                // Crédito positivo acumulado antes do start não vira rajada;
                // o déficit (negativo) é preservado.
                _budget.DiscardPositiveCredit();
            }
        }

        // A wake requested between setting _started and starting the thread is not lost, because
        // the AutoResetEvent stays signalled until the worker's first WaitOne consumes it.
        _drainThread = new Thread(DrainWorkerLoop)
        {
            IsBackground = true,
            Name = "NortaRel.RtpPacer",
            // Drain must be responsive; it uses a dedicated thread, not ThreadPool.
            Priority = ThreadPriority.AboveNormal,
        };
        _drainThread.Start();

        // ScheduleDrain ignored the wake-ups of frames enqueued before Start, so those frames need
        // an immediate drain here.
        if (QueueCount > 0)
        {
            ScheduleDrain(0);
        }

        _logger?.Invoke($"RtpPacer started: budget {_budget.TargetRateKbps}kbps, dedicated MMCSS drain every {DRAIN_INTERVAL_MS}ms while busy");

    }

    /// <summary>
    /// Acorda o drenador em até <paramref name="dueTimeMs"/>; entre pedidos
    /// concorrentes, o prazo mais cedo prevalece.
    /// </summary>
    private void ScheduleDrain(int dueTimeMs)
    {
        if (IsDisposed || Volatile.Read(ref _started) == 0)
        {
            return;
        }

        // Negative delays are treated as zero.
        var dueMs = Math.Max(0, dueTimeMs);
        // Lowers _requestedDelayMs to dueMs only when dueMs is earlier, retrying the CAS if
        // another caller changed it in between. For example, a pending 5 with a request of 0
        // stores 0, while a pending 0 with a request of 5 leaves 0 and writes nothing.
        int previous;
        do
        {
            previous = Volatile.Read(ref _requestedDelayMs);
        }
        while (previous > dueMs &&
               Interlocked.CompareExchange(ref _requestedDelayMs, dueMs, previous) != previous);

        // If Dispose has already released the event, Set throws ObjectDisposedException and the
        // scheduled flag goes back to zero.
        Interlocked.Exchange(ref _drainScheduled, 1);
        try
        {
            _drainWake.Set();
        }
        catch (ObjectDisposedException)
        {
            Interlocked.Exchange(ref _drainScheduled, 0);
        }
    }

    /// <summary>
    /// Runs on the dedicated thread until disposal. Each cycle blocks for a wake, takes the pending
    /// delay, and waits until that deadline, which an earlier request can shorten. It then drains
    /// once and reschedules itself while packets remain. ObjectDisposedException from either wait
    /// ends the loop.
    /// </summary>
    private void DrainWorkerLoop()
    {
        // The realtime scope and the wait helper are disposed when the loop returns.
        using var rtpRealtimeScope = RealtimeThreadScope.Enter("Games", RealtimeThreadPriority.Critical, _logger);
        using var wakeWait = new RtpPacerWakeWait(_drainWake);
        _logger?.Invoke($"RtpPacer preciseWake={(wakeWait.HighResolutionAvailable ? 1 : 0)}");
        while (true)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                _drainWake.WaitOne();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            if (IsDisposed)
            {
                return;
            }

            // Exchange takes the delay and resets it to int.MaxValue in one step, so each request
            // is consumed once. A wake with nothing pending goes straight back to waiting.
            var firstDeadline = Interlocked.Exchange(ref _requestedDelayMs, int.MaxValue);
            if (firstDeadline == int.MaxValue)
            {
                continue;
            }

            // Converts the delay to an absolute Stopwatch deadline. For example, 5 ms at
            // 10,000,000 ticks per second lies 50,000 ticks ahead.
            var deadline = Stopwatch.GetTimestamp() +
                (long)(firstDeadline * (Stopwatch.Frequency / 1000.0));
            while (true)
            {
                if (IsDisposed)
                {
                    return;
                }

                var remainingTicks = deadline - Stopwatch.GetTimestamp();
                if (remainingTicks <= 0)
                {
                    break;
                }

                // Rounds the remaining time up to whole milliseconds with a floor of 1, so the
                // requested wait covers the remaining time and is never zero.
                var waitMs = (int)Math.Clamp(
                    Math.Ceiling(remainingTicks * 1000.0 / Stopwatch.Frequency), 1, int.MaxValue);
                bool signalled;
                try
                {
                    signalled = wakeWait.Wait(waitMs);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                // A timeout means the deadline has arrived; a true result counts as a new wake
                // signal.
                if (!signalled)
                {
                    break;
                }

                // A newer request can only move the deadline earlier. A later one is dropped here,
                // and its packets are picked up by the reschedule after this drain.
                var newerDeadline = Interlocked.Exchange(ref _requestedDelayMs, int.MaxValue);
                if (newerDeadline != int.MaxValue)
                {
                    var candidateTicks = Stopwatch.GetTimestamp() +
                        (long)(newerDeadline * (Stopwatch.Frequency / 1000.0));
                    if (candidateTicks < deadline)
                    {
                        deadline = candidateTicks;
                    }
                }
            }

            if (IsDisposed)
            {
                return;
            }

            // Hires waits cap below the next budget metering tick. On the rare
            // coarse timer fallback, keep the old 20 ms coalescing window.
            _normalBurstLimitMs = OperatingSystem.IsWindows() && !wakeWait.HighResolutionAvailable
                ? COARSE_TIMER_BURST_MS
                : DRAIN_INTERVAL_MS;
            DrainSafe();
            // While packets remain, the worker schedules its own next pass through
            // GetNextDrainDelayMs, at most DRAIN_INTERVAL_MS away.
            if (QueueCount > 0)
            {
                ScheduleDrain(GetNextDrainDelayMs());
            }
            else if (Volatile.Read(ref _requestedDelayMs) == int.MaxValue)
            {
                Interlocked.Exchange(ref _drainScheduled, 0);
            }
        }
    }

    /// <summary>
    /// Estimates how long until the head packet can go. For a boosted keyframe head, it is the time
    /// for boost credit to cover the missing bytes: 1200 bytes short at 3000 kbps is ceil(1200 * 8
    /// / 3000) = 4 ms. A null payload counts as 0 bytes. Otherwise the budget's estimate is used,
    /// and 0 from either branch becomes DRAIN_INTERVAL_MS.
    /// </summary>
    private int GetNextDrainDelayMs()
    {
        lock (_drainLock)
        {
            lock (_budgetLock)
            {
                int wait;
                if (_queue.TryPeek(out var head) && IsStartupBoostPacket(head))
                {
                    var squeezedBytes = Math.Max(
                        0,
                        (head.Payload?.Length ?? 0) - _startupBoostCreditBytes);
                    wait = squeezedBytes == 0
                        ? DRAIN_INTERVAL_MS
                        : (int)Math.Min(
                            int.MaxValue,
                            Math.Ceiling(squeezedBytes * 8.0 / Math.Max(1, _startupBoostRateKbps)));
                }
                else
                {
                    wait = _budget.TimeUntilBudgetAvailableMs;
                    if (wait == 0)
                    {
                        wait = DRAIN_INTERVAL_MS;
                    }
                }

                // Every result lands between 1 and DRAIN_INTERVAL_MS, so a 12 ms estimate still
                // rechecks after 5 ms.
                return Math.Clamp(wait, 1, DRAIN_INTERVAL_MS);
            }
        }
    }

    /// <summary>
    /// Called under _drainLock before a frame joins empty queues. The drain clock restarts at the
    /// enqueue time and positive budget credit is dropped, so the idle gap does not become a burst.
    /// With packets already queued it changes nothing.
    /// </summary>
    private void PrepareBudgetForEnqueueLocked(long nowTicks)
    {
        if (_queue.Count != 0 || _priorityQueue.Count != 0)
        {
            return;
        }

        _lastDrainTicks = nowTicks;
        lock (_budgetLock)
        {
            _budget.DiscardPositiveCredit();
        }
    }

    public int TargetBitrateKbps => Volatile.Read(ref _targetBitrateKbps);
    public long StartupBoostedFrames => Interlocked.Read(ref _startupBoostedFrames);
    public long RecoveryBoostedFrames => Interlocked.Read(ref _recoveryBoostedFrames);

    /// <summary>
    /// Ignores non-positive rates and calls after Dispose. The budget rate becomes the new target
    /// times the current factor. A waiting queue is drained at once, so a higher rate takes effect
    /// without waiting for the next scheduled pass.
    /// </summary>
    public void SetPacingRate(int targetBitrateKbps)
    {
        if (IsDisposed || targetBitrateKbps <= 0)
        {
            return;
        }

        lock (_budgetLock)
        {
            _targetBitrateKbps = targetBitrateKbps;
            var paceRate = ComputePacingRateKbps(_targetBitrateKbps, _pacingFactor);
            _budget.SetTargetRateKbps(paceRate);
        }

        if (QueueCount > 0)
        {
            ScheduleDrain(0);
        }
    }

    /// <summary>
    /// Fator absoluto aplicado à pacing rate, limitado a 1.0–2.5.
    /// </summary>
    public void SetPacingFactor(double factor)
    {
        if (IsDisposed)
        {
            return;
        }

        // Out-of-range factors are clamped rather than rejected: 3.0 becomes 2.5 and 0.5 becomes
        // 1.0.
        factor = Math.Clamp(factor, MinPacingFactor, MaxPacingFactor);
        lock (_budgetLock)
        {
            _pacingFactor = factor;
            var paceRate = ComputePacingRateKbps(_targetBitrateKbps, _pacingFactor);
            _budget.SetTargetRateKbps(paceRate);
        }

        if (QueueCount > 0)
        {
            ScheduleDrain(0);
        }

        _logger?.Invoke($"RtpPacer factor={factor:F2} budget={_budget.TargetRateKbps}kbps");
    }

    /// <summary>
    /// Rounds half away from zero and never returns less than 1. For example, 3000 kbps at 1.25
    /// gives 3750, and 3 kbps at 1.5 gives 4.5, rounded to 5.
    /// </summary>
    private static int ComputePacingRateKbps(int targetBitrateKbps, double factor)
    {
        return Math.Max(1, (int)Math.Round(targetBitrateKbps * factor, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Overload that discards the reject reason and never asks for a recovery boost.
    /// </summary>
    public bool TryEnqueueFrame(
        PacedPacket[] packets,
        int count,
        bool isKeyframe,
        bool startupPriority = false)
    {
        return TryEnqueueFrame(
            packets,
            count,
            isKeyframe,
            startupPriority,
            recoveryPriority: false,
            out _);
    }

    /// <summary>
    /// Overload that reports the reject reason, without recovery priority.
    /// </summary>
    public bool TryEnqueueFrame(
        PacedPacket[] packets,
        int count,
        bool isKeyframe,
        bool startupPriority,
        out RtpFrameEnqueueRejectReason rejectReason)
    {
        return TryEnqueueFrame(
            packets,
            count,
            isKeyframe,
            startupPriority,
            recoveryPriority: false,
            out rejectReason);
    }

    /// <summary>
    /// Admits a frame all or nothing. Every packet is validated before any lock is taken, then
    /// slots for the whole frame are reserved at once, so a rejected frame leaves nothing queued.
    /// rejectReason names the first failed check and is None on success.
    /// </summary>
    public bool TryEnqueueFrame(
        PacedPacket[] packets,
        int count,
        bool isKeyframe,
        bool startupPriority,
        bool recoveryPriority,
        out RtpFrameEnqueueRejectReason rejectReason)
    {
        ArgumentNullException.ThrowIfNull(packets);
        rejectReason = RtpFrameEnqueueRejectReason.None;

        if (IsDisposed)
        {
            rejectReason = RtpFrameEnqueueRejectReason.Disposed;
            return false;
        }
        // count may be smaller than the array, and only the first count entries are read.
        if (count <= 0 || count > packets.Length)
        {
            rejectReason = RtpFrameEnqueueRejectReason.InvalidCount;
            return false;
        }
        var maxQueueSize = isKeyframe ? MAX_KEYFRAME_QUEUE_SIZE : MAX_NORMAL_QUEUE_SIZE;
        if (count > maxQueueSize)
        {
            rejectReason = RtpFrameEnqueueRejectReason.FrameTooLarge;
            return false;
        }
        var frameTimestamp = packets[0].Timestamp;
        var expectedSeq = packets[0].SeqNum;
        // Quick boundary check before the full loop: the first packet must start the frame and the
        // last must carry the marker.
        if (!packets[0].IsFrameStart || packets[count - 1].MarkerBit == 0)
        {
            rejectReason = RtpFrameEnqueueRejectReason.MissingFrameBoundary;
            return false;
        }
        long frameBytesLong = 0;
        for (var index = 0; index < count; index++)
        {
            ref var packet = ref packets[index];
            if (packet.Payload == null || packet.Payload.Length == 0)
            {
                rejectReason = RtpFrameEnqueueRejectReason.InvalidPayload;
                return false;
            }
            if (packet.IsRetransmission)
            {
                rejectReason = RtpFrameEnqueueRejectReason.RetransmissionPacket;
                return false;
            }
            if (packet.Timestamp != frameTimestamp)
            {
                rejectReason = RtpFrameEnqueueRejectReason.TimestampMismatch;
                return false;
            }
            if (packet.IsKeyframe != isKeyframe)
            {
                rejectReason = RtpFrameEnqueueRejectReason.KeyframeMismatch;
                return false;
            }
            if (packet.IsFrameStart != (index == 0))
            {
                rejectReason = RtpFrameEnqueueRejectReason.FrameStartMismatch;
                return false;
            }
            if (packet.MarkerBit != (index == count - 1 ? (byte)1 : (byte)0))
            {
                rejectReason = RtpFrameEnqueueRejectReason.MarkerMismatch;
                return false;
            }
            // Sequence numbers must be consecutive modulo 65536, so a frame starting at 65535
            // expects 0 next.
            if (packet.SeqNum != (ushort)(expectedSeq + index))
            {
                rejectReason = RtpFrameEnqueueRejectReason.SequenceMismatch;
                return false;
            }
            // Bytes are summed in a long and added to _queuedNormalBytes only after the frame is
            // admitted.
            frameBytesLong += packet.Payload.Length;
        }

        lock (_drainLock)
        {
            // Rechecked under the lock because Dispose empties the queues under this same lock; a
            // frame admitted after that would sit in a queue with no worker left to drain it.
            if (IsDisposed)
            {
                rejectReason = RtpFrameEnqueueRejectReason.Disposed;
                return false;
            }

            // Resets the reservation count to the real queue length before reserving, so earlier
            // accounting drift cannot skew the capacity check.
            ReconcileNormalPacketReservationLocked();
            // Example: with 300 slots taken, a 90-packet normal frame fails because 300 > 384 - 90
            // = 294.
            if (!TryReservePacketSlots(ref _normalPacketCount, count, maxQueueSize))
            {
                rejectReason = RtpFrameEnqueueRejectReason.Capacity;
                // Logging is thinned by the running drop total: a line is written when the new
                // total modulo 30 is at most count. A 10-packet drop that brings the total to 40
                // logs; one that brings it to 50 does not.
                if (Interlocked.Add(ref _totalDroppedQueueFull, count) % 30 <= count)
                {
                    _logger?.Invoke($"RtpPacer frame atomic reject reason={rejectReason} packets={count} queue={Volatile.Read(ref _normalPacketCount)} key={(isKeyframe ? 1 : 0)}");
                }
                return false;
            }

            // All packets of the frame share one enqueue time, so their ages and staleness move
            // together.
            var now = Stopwatch.GetTimestamp();
            PrepareBudgetForEnqueueLocked(now);
            // Only keyframes arm a boost; the priority flags are ignored for other frames. Arming
            // replaces any boost still armed for an earlier keyframe.
            if ((startupPriority || recoveryPriority) && isKeyframe)
            {
                ArmKeyframeBoostLocked(
                    frameTimestamp,
                    frameBytesLong,
                    now,
                    recoveryPriority);
            }
            for (var index = 0; index < count; index++)
            {
                var packet = packets[index];
                packet.EnqueuedTicks = now;
                _queue.Enqueue(packet);
            }
            Interlocked.Add(ref _queuedNormalBytes, frameBytesLong);
            Interlocked.Add(ref _totalEnqueued, count);
        }

        // Wakes the worker outside the lock; ScheduleDrain does its own atomic updates.
        ScheduleDrain(0);

        return true;
    }

    /// <summary>
    /// Sets a separate rate and byte credit for one keyframe. The inputs are the frame size, a 180
    /// ms recovery or 250 ms startup target, and a cap of 20000 kbps when the factor is at least
    /// 1.4, or 12000 kbps below that. Example, a 60000-byte startup frame at a 3000 kbps target and
    /// factor 1.0: required ceil(480000 / 250) = 1920; preferred max(2000, 6000) = 6000; capped
    /// preferred 6000; requested 6000; stored rate min(6000, 3000) = 3000.
    /// </summary>
    private void ArmKeyframeBoostLocked(
        uint timestamp,
        long frameBytes,
        long nowTicks,
        bool recoveryPriority)
    {
        var baseRateKbps = Math.Max(1, Volatile.Read(ref _targetBitrateKbps));
        var targetMs = recoveryPriority
            ? RECOVERY_KEYFRAME_TARGET_MS
            : STARTUP_KEYFRAME_TARGET_MS;
        var requiredKbps = (int)Math.Clamp(
            Math.Ceiling(Math.Max(1L, frameBytes) * 8.0 / targetMs),
            MinPacingFactor,
            int.MaxValue);
        var maxBoostKbps = _pacingFactor >= 1.4
            ? STARTUP_KEYFRAME_MAX_LAN_KBPS
            : STARTUP_KEYFRAME_MAX_WAN_KBPS;
        var preferredKbps = Math.Max(STARTUP_KEYFRAME_MIN_KBPS, baseRateKbps * 2);
        var cappedPreferred = Math.Min(preferredKbps, maxBoostKbps);
        var startupRateKbps = Math.Clamp(
            Math.Max(requiredKbps, cappedPreferred),
            cappedPreferred,
            maxBoostKbps);
        _startupBoostRateKbps = Math.Min(startupRateKbps, baseRateKbps);
        // The stored rate and the requested rate are both published for diagnostics through
        // LastBoostRateKbps and LastBoostRequestedKbps.
        Volatile.Write(ref _lastBoostRateKbps, _startupBoostRateKbps);
        Volatile.Write(ref _lastBoostRequestedKbps, startupRateKbps);
        _startupBoostTimestamp = timestamp;
        _startupBoostRemainingBytes = Math.Max(1L, frameBytes);
        // The first 2400 bytes, or the whole frame if it is smaller, are sendable at once. Further
        // credit accrues from _startupBoostLastTicks at the boost rate.
        _startupBoostCreditBytes = Math.Min(_startupBoostRemainingBytes, 2400L);
        _startupBoostLastTicks = nowTicks;
        if (recoveryPriority)
        {
            Interlocked.Increment(ref _recoveryBoostedFrames);
        }
        else
        {
            Interlocked.Increment(ref _startupBoostedFrames);
        }
        var label = recoveryPriority ? "recovery" : "startup";
        // capped=1 is logged when the doubled target, or the 2000 kbps floor, exceeded the profile
        // cap.
        var capNote = preferredKbps > maxBoostKbps ? " capped=1" : string.Empty;
        _logger?.Invoke($"RtpPacer {label} IDR boost ts={timestamp} bytes={frameBytes} rate={_startupBoostRateKbps}kbps requested={startupRateKbps}kbps target={targetMs}ms{capNote}");
    }

    /// <summary>
    /// Matches original keyframe packets of the frame whose timestamp armed the boost, and only
    /// while boost bytes remain. Once the boost is cleared, every packet falls back to the shared
    /// budget.
    /// </summary>
    private bool IsStartupBoostPacket(in PacedPacket packet)
    {
        return !packet.IsRetransmission
            && packet.IsKeyframe
            && _startupBoostRemainingBytes > 0
            && packet.Timestamp == _startupBoostTimestamp;
    }

    /// <summary>
    /// Adds credit for the time since the last refresh at the boost rate; kbps times milliseconds
    /// divided by 8 gives bytes, so 3000 kbps over 2 ms adds 750. Credit is capped by the bytes
    /// still to send and by max(2400, rate * max(10, burst limit ms) / 8), which is 3750 bytes at
    /// 3000 kbps.
    /// </summary>
    private void RefreshStartupBoostCreditLocked(long nowTicks)
    {
        if (_startupBoostRemainingBytes <= 0 || _startupBoostRateKbps <= 0)
        {
            return;
        }

        var lastTicks = _startupBoostLastTicks;
        // A cleared or backward clock only restarts the reference time and adds nothing.
        if (lastTicks <= 0 || nowTicks <= lastTicks)
        {
            _startupBoostLastTicks = nowTicks;
            return;
        }

        var elapsedMs = (nowTicks - lastTicks) * 1000.0 / Stopwatch.Frequency;
        var additionalCredit = (long)Math.Floor(_startupBoostRateKbps * elapsedMs / 8.0);
        // When less than one byte has accrued, the reference time is kept, so the fraction is not
        // lost and adds up over later calls.
        if (additionalCredit <= 0)
        {
            return;
        }

        _startupBoostLastTicks = nowTicks;
        var maxCredit = Math.Max(
            2400L,
            (long)_startupBoostRateKbps * Math.Max(10, _normalBurstLimitMs) / 8L);
        _startupBoostCreditBytes = Math.Min(
            Math.Min(_startupBoostRemainingBytes, maxCredit),
            _startupBoostCreditBytes + additionalCredit);
    }

    /// <summary>
    /// Charges a sent boosted packet against both counters, which stop at zero. The marker or a
    /// spent byte count ends the boost.
    /// </summary>
    private void ConsumeStartupBoostLocked(int packetBytes, bool marker)
    {
        _startupBoostCreditBytes = Math.Max(0L, _startupBoostCreditBytes - packetBytes);
        _startupBoostRemainingBytes = Math.Max(0L, _startupBoostRemainingBytes - packetBytes);
        if (marker || _startupBoostRemainingBytes == 0)
        {
            ClearStartupKeyframeBoostLocked();
        }
    }

    /// <summary>
    /// Zeroing the timestamp and the remaining bytes together makes IsStartupBoostPacket false for
    /// every packet.
    /// </summary>
    private void ClearStartupKeyframeBoostLocked()
    {
        _startupBoostTimestamp = 0;
        _startupBoostRemainingBytes = 0;
        _startupBoostCreditBytes = 0;
        _startupBoostLastTicks = 0;
        _startupBoostRateKbps = 0;
    }

    private static bool TryReservePacketSlot(ref int count, int limit)
    {
        return TryReservePacketSlots(ref count, 1, limit);
    }

    /// <summary>
    /// A CAS loop adds the slots only while the total stays within limit, and retries when another
    /// thread changed the count in between. A zero or negative request is refused. Testing current
    /// &gt; limit - slots means current + slots is never computed before the check.
    /// </summary>
    private static bool TryReservePacketSlots(ref int count, int slots, int limit)
    {
        if (slots <= 0)
        {
            return false;
        }
        while (true)
        {
            var current = Volatile.Read(ref count);
            if (current > limit - slots)
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref count, current + slots, current) == current)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// A double release must not leave the counter negative; clamp it at zero.
    /// </summary>
    private static void ReleasePacketSlot(ref int count)
    {
        if (Interlocked.Decrement(ref count) < 0)
        {
            Interlocked.Exchange(ref count, 0);
        }
    }

    /// <summary>
    /// Conservative pre-admission for frame-shaped work.
    /// </summary>
    public bool CanAcceptNormalFrame(int packetCount, bool isKeyframe = false)
    {
        // Reports whether packetCount packets would fit right now, without reserving anything. The
        // answer can change before TryEnqueueFrame runs its own atomic check. Keyframes are
        // measured against 2048 and other frames against 384.
        var limit = isKeyframe ? MAX_KEYFRAME_QUEUE_SIZE : MAX_NORMAL_QUEUE_SIZE;
        if (IsDisposed || packetCount <= 0 || packetCount > limit)
        {
            return false;
        }

        lock (_drainLock)
        {
            // If an accounting mistake appears despite the atomic reject, an
            // empty normal queue must not poison every future admission.
            ReconcileNormalPacketReservationLocked();
            return Volatile.Read(ref _normalPacketCount) + packetCount <= limit;
        }
    }

    /// <summary>
    /// The caller holds _drainLock, so the queue length is stable. That length is taken as the
    /// truth and overwrites the reservation counter, with a log line when the two differed.
    /// </summary>
    private void ReconcileNormalPacketReservationLocked()
    {
        var actual = _queue.Count;
        var reserved = Volatile.Read(ref _normalPacketCount);
        if (reserved == actual)
        {
            return;
        }

        Interlocked.Exchange(ref _normalPacketCount, actual);
        _logger?.Invoke($"RtpPacer repaired packet reservation reserved={reserved} actual={actual}");
    }

    /// <summary>
    /// Retire queued normal packets before a fresh keyframe, preserving the
    /// current in-flight frame so its marker accounting completes normally.
    /// </summary>
    public int DiscardNormalQueueForFreshKeyframe()
    {
        var discarded = 0;
        var discardedFrames = 0;
        lock (_drainLock)
        {
            // Preserve the current in-flight frame; every other queued frame is superseded.
            int count = _queue.Count;
            uint? lastDroppedTimestamp = null;
            // Rotates the queue exactly once: each packet is dequeued and then either re-enqueued,
            // when it belongs to the in-flight frame, or dropped. Kept packets keep their relative
            // order.
            for (var index = 0; index < count; index++)
            {
                var packet = _queue.Dequeue();
                if (_normalFrameInFlight && packet.Timestamp == _normalFrameTimestamp)
                {
                    _queue.Enqueue(packet);
                    continue;
                }
                ReleasePacketSlot(ref _normalPacketCount);
                RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
                RecycleOwnedPayload(packet);
                discarded++;
                // Frames are counted by timestamp changes among dropped packets, so dropped
                // timestamps A A B B B count 2 frames.
                if (lastDroppedTimestamp != packet.Timestamp)
                {
                    discardedFrames++;
                    lastDroppedTimestamp = packet.Timestamp;
                }
            }
        }
        if (discarded > 0)
        {
            Interlocked.Add(ref _totalDroppedSuperseded, discarded);
            Interlocked.Add(ref _totalDroppedSupersededFrames, discardedFrames);
            // Every purge is counted, but only purges of 40 or more packets are logged.
            if (discarded >= 40)
            {
                _logger?.Invoke($"RtpPacer frame-aware purge: packets={discarded} frames={discardedFrames} preserved_inflight={(_normalFrameInFlight ? 1 : 0)}");
            }
        }
        return discarded;
    }

    /// <summary>
    /// Sum of the reserved counts, each floored at zero; it reads no queue and takes no lock.
    /// </summary>
    public int QueueCount =>
        Math.Max(0, Volatile.Read(ref _priorityPacketCount)) +
        Math.Max(0, Volatile.Read(ref _normalPacketCount));

    /// <summary>
    /// Bytes still waiting in the pacer queues.
    /// </summary>
    public long QueuedBytes => Math.Max(
        0L,
        Interlocked.Read(ref _queuedNormalBytes) + Interlocked.Read(ref _queuedPriorityBytes));

    public long NormalQueuedBytes => Math.Max(0L, Interlocked.Read(ref _queuedNormalBytes));
    public long PriorityQueuedBytes => Math.Max(0L, Interlocked.Read(ref _queuedPriorityBytes));

    /// <summary>
    /// Effective pacing factor (1.0–2.5).
    /// </summary>
    public double PacingFactor => _pacingFactor;
    /// <summary>
    /// Bits per second derived from the target and factor, computed here rather than read from the
    /// budget. For example, 3000 kbps at factor 1.5 gives 4,500,000.
    /// </summary>
    public long SustainedPacingRateBps
    {
        get
        {
            var targetKbps = Math.Max(1, Volatile.Read(ref _targetBitrateKbps));
            var effective = Math.Clamp(_pacingFactor, MinPacingFactor, MaxPacingFactor);
            return Math.Max(1L, (long)Math.Round(
                targetKbps * 1000.0 * effective,
                MidpointRounding.AwayFromZero));
        }
    }
    public int PriorityQueueCount => Math.Max(0, Volatile.Read(ref _priorityPacketCount));
    public long DroppedTooOld => Interlocked.Read(ref _totalDroppedTooOld);
    public long DroppedQueueFull => Interlocked.Read(ref _totalDroppedQueueFull);
    public long DroppedPriorityFull => Interlocked.Read(ref _totalDroppedPriorityFull);
    public long DroppedSuperseded => Interlocked.Read(ref _totalDroppedSuperseded);
    public long DroppedSupersededFrames => Interlocked.Read(ref _totalDroppedSupersededFrames);
    public long DroppedStaleFrames => Interlocked.Read(ref _totalDroppedStaleFrames);
    /// <summary>
    /// Age in milliseconds of the oldest normal packet, or 0 when the queue is empty.
    /// </summary>
    public double QueueDelayMs
    {
        get
        {
            lock (_drainLock)
            {
                return QueueAgeMsLocked(_queue);
            }
        }
    }
    public double PriorityQueueDelayMs
    {
        get
        {
            lock (_drainLock)
            {
                return QueueAgeMsLocked(_priorityQueue);
            }
        }
    }

    /// <summary>
    /// Age is measured from the head's enqueue stamp; a head with no stamp reports 0.
    /// </summary>
    private static double QueueAgeMsLocked(Queue<PacedPacket> queue)
    {
        if (!queue.TryPeek(out var head) || head.EnqueuedTicks <= 0)
        {
            return 0;
        }
        var age = Stopwatch.GetTimestamp() - head.EnqueuedTicks;
        return Math.Max(0, age * 1000.0 / Stopwatch.Frequency);
    }

    /// <summary>
    /// Compares the age in whole milliseconds with the packet's own limit, or with 400 ms when it
    /// has none. With MaxQueueAgeMs 0, a packet 401 ms old is stale and one 400 ms old is not.
    /// Unstamped packets are never stale.
    /// </summary>
    internal static bool IsStale(in PacedPacket packet, long nowTicks)
    {
        if (packet.EnqueuedTicks <= 0)
        {
            return false;
        }
        var age = (nowTicks - packet.EnqueuedTicks) * 1000 / Stopwatch.Frequency;
        var maxAge = packet.MaxQueueAgeMs > 0 ? packet.MaxQueueAgeMs : 400;
        return age > maxAge;
    }

    /// <summary>
    /// Keeps an exception from Drain from ending the worker thread. The exception is logged, and
    /// the worker goes on to its reschedule step.
    /// </summary>
    private void DrainSafe()
    {
        try
        {
            Drain();
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"RtpPacer Drain ERR: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Acts as if elapsedMs passed since the last drain, then runs one pass without the burst cap,
    /// so the budget receives the full credit.
    /// </summary>
    internal void DrainForTest(int elapsedMs)
    {
        lock (_drainLock)
        {
            _lastDrainTicks = Stopwatch.GetTimestamp() -
                (long)(Math.Max(0, elapsedMs) * Stopwatch.Frequency / 1000.0);
            DrainLocked(Stopwatch.GetTimestamp(), limitBurst: false);
        }
    }

    /// <summary>
    /// Drains at a given Stopwatch time with the normal burst cap applied.
    /// </summary>
    internal void DrainAtTicksForTest(long nowTicks)
    {
        lock (_drainLock)
        {
            DrainLocked(nowTicks, limitBurst: true);
        }
    }

    /// <summary>
    /// Makes every stamped normal packet look ms older by rotating the queue once; the order is
    /// unchanged.
    /// </summary>
    internal void BackdateNormalQueueForTest(int ms)
    {
        lock (_drainLock)
        {
            var backdateTicks =
                (long)(Math.Max(0, ms) * Stopwatch.Frequency / 1000.0);
            var count = _queue.Count;
            for (var index = 0; index < count; index++)
            {
                var packet = _queue.Dequeue();
                if (packet.EnqueuedTicks > 0)
                {
                    packet.EnqueuedTicks -= backdateTicks;
                }
                _queue.Enqueue(packet);
            }
        }
    }

    /// <summary>
    /// With 200 or more packets queued, it waits up to 1 ms for _drainLock; otherwise it tries once
    /// without waiting. If another holder keeps the lock, it requests a drain after
    /// DRAIN_INTERVAL_MS instead of blocking the worker.
    /// </summary>
    private void Drain()
    {
        if (IsDisposed)
        {
            return;
        }

        // With a long queue, wait briefly for the lock instead of giving up at once.
        var lockTaken = false;
        if (QueueCount >= HIGH_QUEUE_FAST_DRAIN)
        {
            lockTaken = Monitor.TryEnter(_drainLock, 1);
        }
        else
        {
            Monitor.TryEnter(_drainLock, ref lockTaken);
        }
        if (!lockTaken)
        {
            if (QueueCount > 0)
            {
                ScheduleDrain(DRAIN_INTERVAL_MS);
            }
            return;
        }

        try
        {
            DrainLocked(Stopwatch.GetTimestamp());
        }
        finally
        {
            Monitor.Exit(_drainLock);
        }
    }

    /// <summary>
    /// Sends packets until both queues are empty, the budget or boost credit runs out, or the flow
    /// window refuses a packet. Each step peeks at the heads, picks priority or normal, handles
    /// staleness and stuck frames, and checks credit. It then dequeues, sends, charges credit and
    /// updates the in-flight frame state.
    /// </summary>
    private void DrainLocked(long now, bool limitBurst = true)
    {
        var elapsedTicks = Math.Max(0L, now - _lastDrainTicks);
        // Only whole milliseconds are credited. At 10,000,000 ticks per second, 73,000 elapsed
        // ticks give 7 ms; _lastDrainTicks advances 70,000 ticks, and the remaining 3,000 ticks
        // count toward the next drain.
        var elapsedMs = elapsedTicks * 1000L / Stopwatch.Frequency;
        lock (_budgetLock)
        {
            if (elapsedMs > 0)
            {
                // Consume only the whole milliseconds that were credited. Keep
                // the sub-millisecond remainder in _lastDrainTicks.
                _lastDrainTicks += elapsedMs * Stopwatch.Frequency / 1000L;
                _budget.IncreaseBudget(elapsedMs);
            }

            // The current burst window, 5 or 20 ms, goes to LimitPositiveCredit; DrainForTest
            // skips this step.
            if (limitBurst)
            {
                _budget.LimitPositiveCredit(_normalBurstLimitMs);
            }
        }

        while (true)
        {
            var hasPriority = _priorityQueue.TryPeek(out var peekedPriority);
            var hasNormal = _queue.TryPeek(out var peekedNormal);
            if (!hasPriority && !hasNormal)
            {
                break;
            }

            // Priority wins unless the normal head belongs to the frame already in flight, or a
            // normal packet is waiting and 4 priority packets have gone since the last normal
            // frame finished. So with a frame in flight and its next packet queued, that normal
            // packet goes first even while priority packets wait.
            var choosePriority =
                hasPriority &&
                !(_normalFrameInFlight && hasNormal &&
                  peekedNormal.Timestamp == _normalFrameTimestamp) &&
                (!hasNormal || _priorityBurstPackets < MAX_PRIORITY_BURST_PACKETS);
            var packet = choosePriority ? peekedPriority : peekedNormal;

            // Age in whole milliseconds, 0 for unstamped packets; the stuck-frame check below uses
            // it.
            var age = packet.EnqueuedTicks > 0
                ? (now - packet.EnqueuedTicks) * 1000 / Stopwatch.Frequency
                : 0L;

            // Pacote de prioridade expirado é descartado; o normal segue para o envio.
            if (IsStale(packet, now) && choosePriority)
            {
                // The dequeued packet is the one just peeked, since every dequeue happens under
                // _drainLock, which this pass holds.
                if (_priorityQueue.TryDequeue(out var stalePriority))
                {
                    ReleasePacketSlot(ref _priorityPacketCount);
                    RemoveQueuedBytes(true, stalePriority.Payload?.Length ?? 0);
                    RecycleOwnedPayload(stalePriority);
                    Interlocked.Increment(ref _totalDroppedTooOld);
                }
                continue;
            }
            else
            {
                // STUCK FRAME: a normal frame aged past the recovery policy is purged whole.
                if (!choosePriority && age > 0)
                {
                    // long.MaxValue is passed when no recovery has happened yet.
                    var sinceRecovery = _lastStallRecoveryTicks > 0
                        ? (now - _lastStallRecoveryTicks) * 1000 / Stopwatch.Frequency
                        : long.MaxValue;
                    if (PacerStallRecoveryPolicy.ShouldRecover(age, sinceRecovery))
                    {
                        _lastStallRecoveryTicks = now;
                        Interlocked.Increment(ref _totalStallRecoveries);
                        // The stuck frame is dropped whole as stale.
                        Interlocked.Increment(ref _totalDroppedStaleFrames);
                        // Recovery drops the whole normal queue, not just the stuck frame. It also
                        // resets the in-flight and burst state and cancels any keyframe boost, so
                        // the next frame starts clean.
                        var purged = DropAllQueuedNormalPacketsLocked();
                        _normalFrameInFlight = false;
                        _normalFrameTimestamp = 0;
                        _priorityBurstPackets = 0;
                        lock (_budgetLock)
                        {
                            ClearStartupKeyframeBoostLocked();
                        }

                        _logger?.Invoke($"RtpPacer STUCK frame recovery ts={packet.Timestamp} " +
                            $"key={(packet.IsKeyframe ? 1 : 0)} age_ms={age} " +
                            $"purged={purged} total={Interlocked.Read(ref _totalStallRecoveries)}");
                        try
                        {
                            // The callback receives the stuck head's timestamp, keyframe flag and
                            // purged count. Its exceptions are logged and do not stop the drain.
                            _frameSendFailed?.Invoke(
                                packet.Timestamp,
                                packet.IsKeyframe,
                                purged);
                        }
                        catch (Exception receiverCallbackError)
                        {
                            _logger?.Invoke("RtpPacer stuck recovery callback ERR: " +
                                $"{receiverCallbackError.GetType().Name}: {receiverCallbackError.Message}");
                        }
                        continue;
                    }
                }

                var packetBytes = packet.Payload?.Length ?? 0;
                // Boost credit applies only to packets from the normal queue.
                var startupPacket = !choosePriority && IsStartupBoostPacket(packet);
                lock (_budgetLock)
                {
                    if (startupPacket)
                    {
                        RefreshStartupBoostCreditLocked(now);
                        // Too little boost credit for this packet ends the pass;
                        // GetNextDrainDelayMs then works out the wait for the missing bytes.
                        if (_startupBoostCreditBytes < packetBytes)
                        {
                            break;
                        }
                    }
                    else if (_budget.BytesRemaining <= 0)
                    {
                        // Keyframe packets may escape an exhausted budget a limited
                        // number of times per frame.
                        var keyframeStart = !choosePriority &&
                            ((_normalFrameInFlight && packet.IsKeyframe) || packet.IsKeyframe);
                        // Escapes are counted per frame timestamp, and the counter resets when a
                        // different frame reaches an exhausted budget.
                        if (packet.Timestamp != _budgetEscapeTimestamp)
                        {
                            _budgetEscapeTimestamp = packet.Timestamp;
                            _budgetEscapesUsed = 0;
                        }
                        if (keyframeStart &&
                            KeyframeBudgetEscapePolicy.CanEscape(_budgetEscapesUsed))
                        {
                            // An escape adds 8 ms of budget credit, the same millisecond unit
                            // IncreaseBudget receives for elapsed time. It happens only while
                            // KeyframeBudgetEscapePolicy accepts the count used so far.
                            _budget.IncreaseBudget(8);
                            _budgetEscapesUsed++;
                            Interlocked.Increment(ref _totalBudgetEscapes);
                        }
                        // If the budget is still empty after any escape, the pass stops and a
                        // later drain adds credit.
                        if (_budget.BytesRemaining <= 0)
                        {
                            break;
                        }
                    }
                }

                // A frame already in flight finishes; anything else must respect
                // the open flow-control window.
                if (!(!choosePriority && _normalFrameInFlight &&
                    packet.Timestamp == _normalFrameTimestamp) &&
                    _sendWindowAllows != null &&
                    !_sendWindowAllows.Invoke(packetBytes))
                {
                    // Returning leaves the packet at the head, and the worker reschedules because
                    // the queue is not empty.
                    return;
                }

                if (choosePriority)
                {
                    // A false result only restarts the loop, which peeks the heads again.
                    if (!_priorityQueue.TryDequeue(out packet))
                    {
                        continue;
                    }

                    ReleasePacketSlot(ref _priorityPacketCount);
                    RemoveQueuedBytes(true, packet.Payload?.Length ?? 0);
                }
                else
                {
                    if (!_queue.TryDequeue(out packet))
                    {
                        continue;
                    }

                    ReleasePacketSlot(ref _normalPacketCount);
                    RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
                    // The first normal packet dequeued while no frame is in flight opens a frame.
                    // Its timestamp is what the priority choice and the flow-window bypass compare
                    // against.
                    if (!_normalFrameInFlight)
                    {
                        _normalFrameInFlight = true;
                        _normalFrameTimestamp = packet.Timestamp;
                        if (!packet.IsFrameStart)
                        {
                            _logger?.Invoke($"RtpPacer WARN frame began without start marker ts={packet.Timestamp} seq={packet.SeqNum}");
                        }
                    }
                    else if (packet.Timestamp != _normalFrameTimestamp)
                    {
                        // A timestamp change before the marker is logged, and tracking then moves
                        // to the new frame.
                        _logger?.Invoke($"RtpPacer WARN timestamp switched before marker old={_normalFrameTimestamp} new={packet.Timestamp}");
                        _normalFrameTimestamp = packet.Timestamp;
                    }
                }

                // delivered decides what follows the send: a failed normal packet abandons its
                // frame, and pending IO counts as delivered unless it has stalled.
                var delivered = false;
                try
                {
                    // Any exception from the callback is sorted below into pending IO or a
                    // transport error.
                    _sendCallback(packet);
                    delivered = true;
                    // A synchronous completion ends any run of pending sends and refreshes the
                    // time the stall check measures from.
                    Volatile.Write(ref _consecutiveSendPending, 0);
                    Volatile.Write(ref _lastSyncSendTicks, Stopwatch.GetTimestamp());

                    // Credit is charged only after the send returns; boosted packets spend boost
                    // credit instead of the shared budget.
                    lock (_budgetLock)
                    {
                        if (startupPacket)
                        {
                            ConsumeStartupBoostLocked(packetBytes, packet.MarkerBit != 0);
                        }
                        else
                        {
                            _budget.UseBudget(packetBytes);
                        }
                    }
                    Interlocked.Increment(ref _totalSent);
                }
                catch (Exception ex) when (TransportSendOutcome.IsPendingIo(ex))
                {
                    // IO pendente conta como enviado, a menos que se repita por tempo
                    // demais sem nenhum envio sincrono: ai vira falha de transporte.
                    var pendingRun = Interlocked.Increment(ref _consecutiveSendPending);
                    var lastSync = Volatile.Read(ref _lastSyncSendTicks);
                    // -1 when no synchronous send has completed yet.
                    long msSinceSync = lastSync > 0
                        ? (long)((Stopwatch.GetTimestamp() - lastSync) * 1000.0 / Stopwatch.Frequency)
                        : -1;
                    // On a stall the counters restart and delivered stays false, so a normal
                    // packet takes the frame-abandon path below. A priority packet is simply not
                    // counted toward the burst.
                    if (PacerPendingSendStallPolicy.IsStalled(pendingRun, msSinceSync))
                    {
                        Volatile.Write(ref _consecutiveSendPending, 0);
                        Volatile.Write(ref _lastSyncSendTicks, Stopwatch.GetTimestamp());
                        Interlocked.Increment(ref _totalSendStalls);
                        Volatile.Write(ref _lastSendErrorType, "PendingSendStall");
                        _logger?.Invoke($"RtpPacer PENDING STALL: {pendingRun} envios pendentes seguidos, " +
                            $"{msSinceSync}ms sem envio sincrono — tratando como falha de transporte");
                    }
                    else
                    {
                        delivered = true;
                        lock (_budgetLock)
                        {
                            if (startupPacket)
                            {
                                ConsumeStartupBoostLocked(packetBytes, packet.MarkerBit != 0);
                            }
                            else
                            {
                                _budget.UseBudget(packetBytes);
                            }
                        }
                        Interlocked.Increment(ref _totalSent);
                        Interlocked.Increment(ref _totalSendPending);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the first error and every 50th after it. The socket error code is
                    // recorded for SocketException and 0 for everything else.
                    var errs = Interlocked.Increment(ref _totalSendErrors);
                    Volatile.Write(ref _lastSendErrorType, ex.GetType().Name);
                    Volatile.Write(ref _lastSocketErrorCode,
                        ex is System.Net.Sockets.SocketException se ? (int)se.SocketErrorCode : 0);
                    if (errs == 1 || errs % 50 == 0)
                    {
                        _logger?.Invoke($"RtpPacer send ERR #{errs}: {ex.GetType().Name}: {ex.Message}");
                    }
                }
                finally
                {
                    // The payload goes back to the pool whatever the outcome, after the callback
                    // has returned.
                    RecycleOwnedPayload(packet);
                }

                // Priority packets never open or close a frame, and only delivered ones count
                // toward the burst limit.
                if (choosePriority)
                {
                    if (delivered)
                    {
                        _priorityBurstPackets++;
                    }
                    continue;
                }
                if (!delivered)
                {
                    // A failed normal packet abandons the rest of the queued frames.
                    var dropped = DropAllQueuedNormalPacketsLocked();
                    _normalFrameInFlight = false;
                    _normalFrameTimestamp = 0;
                    _priorityBurstPackets = 0;
                    if (startupPacket)
                    {
                        ClearStartupKeyframeBoostLocked();
                    }
                    try
                    {
                        _frameSendFailed?.Invoke(
                            packet.Timestamp,
                            packet.IsKeyframe,
                            dropped + 1);
                    }
                    catch (Exception receiverCallbackError)
                    {
                        _logger?.Invoke("RtpPacer frame failure callback ERR: " +
                            $"{receiverCallbackError.GetType().Name}: {receiverCallbackError.Message}");
                    }
                    _logger?.Invoke(
                        $"RtpPacer abandoned failed frame ts={packet.Timestamp} " +
                        $"key={(packet.IsKeyframe ? 1 : 0)} packets={dropped + 1}");
                    continue;
                }
                // A delivered marker closes the frame and resets the priority burst, so up to 4
                // priority packets may go again ahead of the next normal frame.
                if (packet.MarkerBit != 0)
                {
                    // Marker fecha o quadro com sucesso.
                    _normalFrameInFlight = false;
                    _normalFrameTimestamp = 0;
                    _priorityBurstPackets = 0;
                }
            }
        }
    }

    /// <summary>
    /// Empties the normal queue, releasing each packet's slot, bytes and payload, and returns how
    /// many were dropped. The caller resets the frame state.
    /// </summary>
    private int DropAllQueuedNormalPacketsLocked()
    {
        var dropped = 0;
        while (_queue.TryDequeue(out var packet))
        {
            ReleasePacketSlot(ref _normalPacketCount);
            RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
            RecycleOwnedPayload(packet);
            dropped++;
        }
        return dropped;
    }

    /// <summary>
    /// Only packets marked RecycleAfterSend that have a payload go back to RtpPayloadPool.Shared.
    /// Each removal path calls this once per packet.
    /// </summary>
    private static void RecycleOwnedPayload(in PacedPacket packet)
    {
        if (packet.RecycleAfterSend && packet.Payload != null)
        {
            RtpPayloadPool.Shared.Return(packet.Payload);
        }
    }

    /// <summary>
    /// Snapshot legível para diagnóstico e log.
    /// </summary>
    public string DebugStats()
    {
        // Builds one log line from the public counters and a few raw fields. The values are read
        // one at a time, so they can come from slightly different moments.
        return
            $"RtpPacer: queue={QueueCount} queuedBytes={QueuedBytes} " +
            $"normalBytes={NormalQueuedBytes} priorityBytes={PriorityQueuedBytes} " +
            $"priority={PriorityQueueCount} priorityBurst={_priorityBurstPackets} factor={_pacingFactor:F2} " +
            $"enqueued={_totalEnqueued} sent={_totalSent} " +
            $"droppedStale={_totalDroppedTooOld} staleFrames={_totalDroppedStaleFrames} " +
            $"droppedFull={_totalDroppedQueueFull} droppedPriority={_totalDroppedPriorityFull} " +
            $"droppedSuperseded={_totalDroppedSuperseded} supersededFrames={_totalDroppedSupersededFrames} " +
            $"budgetKbps={_budget.TargetRateKbps} startupBoostKbps={_startupBoostRateKbps} startupBoostRemaining={_startupBoostRemainingBytes} " +
            $"startupBoostedFrames={Interlocked.Read(ref _startupBoostedFrames)} recoveryBoostedFrames={Interlocked.Read(ref _recoveryBoostedFrames)} " +
            $"stallRecoveries={Interlocked.Read(ref _totalStallRecoveries)} timerScheduled={Volatile.Read(ref _drainScheduled)}";
    }

    /// <summary>
    /// The first call wins through Exchange; later calls return at once. Setting _disposed before
    /// anything else makes ScheduleDrain, TryEnqueueFrame and the worker's checks stop.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        Interlocked.Exchange(ref _started, 0);
        Interlocked.Exchange(ref _drainScheduled, 0);
        Interlocked.Exchange(ref _requestedDelayMs, 0);

        var thread = Interlocked.Exchange(ref _drainThread, null);
        // Setting the event releases a worker blocked in WaitOne, so it can see _disposed and
        // return.
        try { _drainWake.Set(); } catch (ObjectDisposedException) { }

        // The join is skipped when Dispose runs on the worker itself, for example from a send
        // callback, because the thread would be waiting for itself to finish.
        if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread))
        {
            try
            {
                if (!thread.Join(2000))
                {
                    _logger?.Invoke("RtpPacer worker did not stop within 2000ms");
                }
            }
            catch (ThreadStateException) { }
        }

        // The event is disposed only after the join. A worker still running after the 2000 ms wait
        // meets the ObjectDisposedException handlers in its loop.
        try { _drainWake.Dispose(); } catch (ObjectDisposedException) { }

        // Queued packets are discarded rather than sent, releasing their slots, byte counts and
        // pooled payloads under _drainLock.
        lock (_drainLock)
        {
            while (_priorityQueue.TryDequeue(out var packet))
            {
                ReleasePacketSlot(ref _priorityPacketCount);
                RemoveQueuedBytes(true, packet.Payload?.Length ?? 0);
                RecycleOwnedPayload(packet);
            }
            while (_queue.TryDequeue(out var packet))
            {
                ReleasePacketSlot(ref _normalPacketCount);
                RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
                RecycleOwnedPayload(packet);
            }
        }

        _logger?.Invoke("RtpPacer disposed: " + DebugStats() + " (queue cleared, not drained)");
    }
}
