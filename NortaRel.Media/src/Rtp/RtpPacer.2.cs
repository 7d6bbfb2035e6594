using System.Diagnostics;
using NortaRel.Core;
using System.Net.Sockets;

namespace NortaRel.Media.Rtp;

/// <summary>
/// RTP packet pacer with two independent strict-priority queues.
///
/// Normal frames remain atomic: once a normal frame enters the pacer every packet is retained
/// until the frame-ready boundary, maintaining completion order. Priority packets go out between
/// normal frames, a bounded number at a time while normal work is waiting.
///
/// Preserves the drain budget while preventing stale-frame fallbacks that turn a keyframe
/// request into a larger P-frame backlog.
///
/// Drain thread owns the shared budget/source state until disposal. Public atomic counters are
/// telemetry-only (never read back into decisions).
/// </summary>
internal sealed partial class RtpPacer : IDisposable
{
    private const double DefaultPacingFactor = 1.15;
    private const double MinPacingFactor = 1.0;
    private const double MaxPacingFactor = 2.5;

    private const int DRAIN_INTERVAL_MS = 5;

    /// <summary>
    /// Bounds chosen to exceed realistic bursts while still discarding only fallback content
    /// that is already obsolete.
    /// </summary>
    private const int MAX_NORMAL_QUEUE_SIZE = 384;               // P-frame / normal frames
    private const int MAX_KEYFRAME_QUEUE_SIZE = 1024;            // keyframes larger burst
    private const int MAX_PRIORITY_QUEUE_SIZE = 96;              // retransmissions stay bounded
    private const int MAX_PRIORITY_BURST_PACKETS = 4;            // bounds normal-frame delay
    private const int HIGH_QUEUE_FAST_DRAIN = 200;
    private const int STARTUP_KEYFRAME_TARGET_MS = 250;
    private const int RECOVERY_KEYFRAME_TARGET_MS = 180;  // mid-stream recovery boost
    private const int STARTUP_KEYFRAME_MIN_KBPS = 2000;
    private const int STARTUP_KEYFRAME_MAX_WAN_KBPS = 8000;
    private const int STARTUP_KEYFRAME_MAX_LAN_KBPS = 20000;

    // Typed fields (single writer under _drainLock, racy stats).
    private int _priorityPacketCount;
    private int _normalPacketCount;
    private readonly IntervalBudget _budget;
    private readonly Action<PacedPacket> _sendCallback;
    private readonly Func<int, bool>? _sendWindowAllows;
    private readonly Action<uint, bool, int>? _frameSendFailed;
    private readonly Action<string>? _logger;

    private Thread? _drainThread;
    private long _lastDrainTicks;
    private int _disposed;
    private int _started;
    private int _drainScheduled;
    private int _targetBitrateKbps;
    private int _confirmedBitrateKbps;

    private bool IsDisposed => Interlocked.CompareExchange(ref _disposed, 0, 0) != 0;

    // Telemetry-only counters (sender thread enqueues, pacer thread drains/sends; racy reads).
    private long _totalEnqueued;
    private long _totalSent;
    private long _totalDroppedTooOld;
    private long _totalDroppedQueueFull;
    private long _totalSendErrors;
    private int _lastSocketErrorCode;
    private long _totalSendPending;
    private int _consecutiveSendPending;
    private long _lastSyncSendTicks;
    private long _totalSendStalls;
    private int _lastBoostRateKbps;
    private int _lastBoostRequestedKbps;
    private uint _budgetEscapeTimestamp;
    private int _budgetEscapesUsed;
    private long _totalBudgetEscapes;
    private long _totalDroppedPriorityFull;
    private long _totalDroppedSuperseded;
    private long _totalDroppedSupersededFrames;
    private long _queuedNormalBytes;
    private long _queuedPriorityBytes;
    private long _totalDroppedStaleFrames;
    private long _lastStallRecoveryTicks;
    private long _totalStallRecoveries;

    // Normal frame currently being emitted; its remaining packets are never preempted.
    private bool _normalFrameInFlight;
    private uint _normalFrameTimestamp;
    private int _priorityBurstPackets;

    // Bounded keyframe boost state (guarded by _budgetLock).
    private uint _startupBoostTimestamp;
    private long _startupBoostRemainingBytes;
    private long _startupBoostCreditBytes;
    private long _startupBoostLastTicks;
    private int _startupBoostRateKbps;
    private long _startupBoostedFrames;
    private long _recoveryBoostedFrames;

    public long TotalSendErrors => Interlocked.Read(ref _totalSendErrors);
    public string LastSendErrorType => Volatile.Read(ref _lastSendErrorType) ?? string.Empty;
    public int LastSocketErrorCode => Volatile.Read(ref _lastSocketErrorCode);
    public long TotalSendPending => Interlocked.Read(ref _totalSendPending);
    public long TotalSendStalls => Interlocked.Read(ref _totalSendStalls);
    public int LastBoostRateKbps => Volatile.Read(ref _lastBoostRateKbps);
    public int LastBoostRequestedKbps => Volatile.Read(ref _lastBoostRequestedKbps);
    public long TotalBudgetEscapes => Interlocked.Read(ref _totalBudgetEscapes);
    public long TotalSent => Interlocked.Read(ref _totalSent);
    public long TotalEnqueued => Interlocked.Read(ref _totalEnqueued);

    // Normal frames are strict-FIFO and atomically retained, so the drain can only make progress
    // at this boundary. Priority packets go between normal frames without releasing an
    // incomplete normal frame or reordering it.
    private readonly Queue<PacedPacket> _priorityQueue = new(MAX_PRIORITY_QUEUE_SIZE);
    private readonly Queue<PacedPacket> _queue = new(MAX_KEYFRAME_QUEUE_SIZE);
    private readonly object _drainLock = new();

    /// <summary>
    /// Async wake for the pacer drain: <see cref="ScheduleDrain"/> sets it. A single-slot
    /// AutoResetEvent intentionally coalesces a burst of enqueues into one wake, keeping the
    /// worker parked in the kernel until signalled.
    /// </summary>
    private readonly AutoResetEvent _drainWake = new(false);

    /// <summary>
    /// Shortest pending drain delay requested through <see cref="ScheduleDrain"/>;
    /// int.MaxValue when no request is pending.
    /// </summary>
    private int _requestedDelayMs = int.MaxValue;

    private readonly object _budgetLock = new();
    private double _pacingFactor = DefaultPacingFactor;
    private string _lastSendErrorType = string.Empty;

    public RtpPacer(int initialPacingRateKbps,
                    Action<PacedPacket> sendCallback,
                    Action<string>? logger = null,
                    Func<int, bool>? sendWindowAllows = null,
                    Action<uint, bool, int>? frameSendFailed = null)
    {
        if (initialPacingRateKbps <= 0)
            throw new ArgumentException("initialPacingRateKbps must be > 0");

        _sendCallback = sendCallback ?? throw new ArgumentNullException(nameof(sendCallback));
        _sendWindowAllows = sendWindowAllows;
        _frameSendFailed = frameSendFailed;
        _logger = logger;

        // The nominal target is the congestion rate; the pacing factor is only a send
        // allowance, not a source-rate increase.
        _targetBitrateKbps = initialPacingRateKbps;
        // The budget runs at target times the pacing factor: 2000kbps at the default 1.15 gives
        // 2300kbps.
        var pacingKbps = ComputePacingRateKbps(initialPacingRateKbps, _pacingFactor);
        _budget = new IntervalBudget(pacingKbps, initialBudgetIsBits: false);

        // Drain loop's elapsed-time basis: latched at construction, NOT at thread Start —
        // a Start() delayed by thread spawn would otherwise count all that delay toward the
        // first drain's budget increase.
        _lastDrainTicks = Stopwatch.GetTimestamp();
    }

    public void Start()
    {
        if (IsDisposed) return;
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        // Dedicated drain thread: the worker waits on the wake event and, while work remains
        // queued, re-arms itself every 5ms.
        _drainThread = new Thread(DrainWorkerLoop)
        {
            IsBackground = true,
            Name = "NortaRel.RtpPacer",
            Priority = ThreadPriority.AboveNormal,
        };
        _drainThread.Start();
        // Enqueues that arrived before start could not schedule a drain while `_started`
        // was still 0. Cover them now.
        if (QueueCount > 0)
            ScheduleDrain(0);
        _logger?.Invoke($"RtpPacer started: budget {_budget.TargetRateKbps}kbps, dedicated MMCSS drain every {DRAIN_INTERVAL_MS}ms while busy");
    }

    /// <summary>
    /// Request a bounded drain without a timer and without spawning any handler.
    /// The shortest pending request wins; a zero-delay request also grants one drain
    /// interval of budget.
    /// </summary>
    private void ScheduleDrain(int dueTimeMs)
    {
        if (IsDisposed || Volatile.Read(in _started) == 0)
            return;

        var delayMs = Math.Max(0, dueTimeMs);
        if (delayMs == 0)
        {
            // Backdating the last-drain time by one interval gives the next drain 5ms of budget
            // even when it runs immediately after the previous one.
            var intervalTicks = (long)(DRAIN_INTERVAL_MS * Stopwatch.Frequency / 1000.0);
            Interlocked.Exchange(ref _lastDrainTicks, Stopwatch.GetTimestamp() - intervalTicks);
        }

        int current;
        do
        {
            current = Volatile.Read(in _requestedDelayMs);
        }
        // A lock-free minimum: the stored delay only decreases, so a later longer request never
        // postpones an earlier shorter one.
        while (current > delayMs &&
               Interlocked.CompareExchange(ref _requestedDelayMs, delayMs, current) != current);

        // Set before signalling so telemetry shows a drain pending; the flag is cleared again if
        // the event was disposed in the meantime.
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
    /// Elevated pacer thread: waits on the wake event, then for the shortest requested delay,
    /// drains, and re-schedules while work remains. Exits when disposed.
    /// </summary>
    private void DrainWorkerLoop()
    {
        using var realtime =
            RealtimeThreadScope.Enter("Games", RealtimeThreadPriority.ProAudio, _logger);
        for (;;)
        {
            if (IsDisposed) return;

            try
            {
                _drainWake.WaitOne();
            }
            catch (ObjectDisposedException)
            {
                // Closed the wake event from Dispose — whatever we were about to do is moot.
                return;
            }

            if (IsDisposed) return;

            // Taking the request resets it to int.MaxValue, so a wake whose request was already
            // consumed is ignored instead of draining twice.
            var due = Interlocked.Exchange(ref _requestedDelayMs, int.MaxValue);
            if (due == int.MaxValue)
                continue;

            var deadline = Environment.TickCount64 + due;
            while (true)
            {
                if (IsDisposed)
                    return;

                var remaining = (int)Math.Clamp(
                    deadline - Environment.TickCount64, 0L, int.MaxValue);
                if (remaining <= 0)
                    break;

                bool eventSignalled;
                try
                {
                    // Each extra signal during the wait may carry a shorter request; the loop only
                    // ever brings the deadline forward.
                    eventSignalled = _drainWake.WaitOne(remaining);
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                if (!eventSignalled)
                    break;

                var newerDue = Interlocked.Exchange(ref _requestedDelayMs, int.MaxValue);
                if (newerDue == int.MaxValue)
                    continue;

                // A newer, shorter request pulls the deadline in.
                var newerDeadline = Environment.TickCount64 + newerDue;
                if (newerDeadline < deadline)
                    deadline = newerDeadline;
            }

            if (IsDisposed) return;
            DrainSafe();

            // Keep polling while work remains: the event makes fresh work immediate, and the
            // bounded wake still handles stalls/alternating priority-normal packets.
            var remainingQueue = QueueCount;
            if (remainingQueue > 0)
                ScheduleDrain(DRAIN_INTERVAL_MS);
            else if (Volatile.Read(in _requestedDelayMs) == int.MaxValue)
                Interlocked.Exchange(ref _drainScheduled, 0);
        }
    }

    public int TargetBitrateKbps => Volatile.Read(ref _targetBitrateKbps);

    public void SetConfirmedBitrateKbps(int confirmedKbps)
    {
        Volatile.Write(ref _confirmedBitrateKbps, Math.Max(0, confirmedKbps));
    }

    public long StartupBoostedFrames => Interlocked.Read(ref _startupBoostedFrames);
    public long RecoveryBoostedFrames => Interlocked.Read(ref _recoveryBoostedFrames);

    /// Update pacing rate if network/CC changes it. Called when pacing rate from CC changes.
    public void SetPacingRate(int targetBitrateKbps)
    {
        if (IsDisposed) return;
        if (targetBitrateKbps <= 0) return;

        lock (_budgetLock)
        {
            _targetBitrateKbps = targetBitrateKbps;
            _budget.SetTargetRateKbps(ComputePacingRateKbps(
                _targetBitrateKbps, _pacingFactor));
        }

        // Drenagem imediata: quando CC/governador altera o pacing-rate, o backlog
        // acumulado no _queue deve ser esvaziado AGORA, não no próximo tick de
        // retentativa.
        if (QueueCount > 0)
            ScheduleDrain(0);
    }

    /// Changes the CC allowance above target without changing the codec/source rate.
    public void SetPacingFactor(double factor)
    {
        if (IsDisposed) return;

        factor = Math.Clamp(factor, MinPacingFactor, MaxPacingFactor);
        lock (_budgetLock)
        {
            _pacingFactor = factor;
            _budget.SetTargetRateKbps(ComputePacingRateKbps(
                _targetBitrateKbps, _pacingFactor));
        }
        if (QueueCount > 0)
            ScheduleDrain(0);
        _logger?.Invoke($"RtpPacer factor={factor:F2} budget={_budget.TargetRateKbps}kbps");
    }

    private static int ComputePacingRateKbps(int targetBitrateKbps, double factor)
    {
        // `Math.Max(1, ...)` descarta NaN e infinitos. Um fator inválido não
        // pode derrubar o único pacer ou desligar a pacing de mídia por completo.
        return Math.Max(1, (int)Math.Round(
            targetBitrateKbps * factor,
            MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Enqueues a prepared frame atomically. The caller retains ownership of slots that do not fit.
    /// A complete startup or recovery keyframe arms a bounded send-rate boost.
    /// </summary>
    public bool TryEnqueueFrame(PacedPacket[] packets, int count, bool isKeyframe, bool startupPriority = false)
    {
        return TryEnqueueFrame(packets, count, isKeyframe, startupPriority, false, out _);
    }

    public bool TryEnqueueFrame(PacedPacket[] packets, int count, bool isKeyframe, bool startupPriority, out RtpFrameEnqueueRejectReason rejectReason)
    {
        return TryEnqueueFrame(packets, count, isKeyframe, startupPriority, false, out rejectReason);
    }

    public bool TryEnqueueFrame(PacedPacket[] packets, int count, bool isKeyframe, bool startupPriority, bool recoveryPriority, out RtpFrameEnqueueRejectReason rejectReason)
    {
        ArgumentNullException.ThrowIfNull(packets);
        rejectReason = RtpFrameEnqueueRejectReason.None;
        if (IsDisposed)
        {
            rejectReason = RtpFrameEnqueueRejectReason.Disposed;
            return false;
        }
        if (count <= 0 || count > packets.Length)
        {
            rejectReason = RtpFrameEnqueueRejectReason.InvalidCount;
            return false;
        }
        var limit = isKeyframe ? MAX_KEYFRAME_QUEUE_SIZE : MAX_NORMAL_QUEUE_SIZE;
        if (count > limit)
        {
            rejectReason = RtpFrameEnqueueRejectReason.FrameTooLarge;
            return false;
        }
        var timestamp = packets[0].Timestamp;
        var firstSeq = packets[0].SeqNum;
        if (!packets[0].IsFrameStart || packets[count - 1].MarkerBit == 0)
        {
            rejectReason = RtpFrameEnqueueRejectReason.MissingFrameBoundary;
            return false;
        }
        long totalFrameBytes = 0;
        for (var i = 0; i < count; i++)
        {
            ref readonly var packet = ref packets[i];
            if (packet.Payload is null || packet.Payload.Length == 0)
            {
                rejectReason = RtpFrameEnqueueRejectReason.InvalidPayload;
                return false;
            }
            if (packet.IsRetransmission)
            {
                rejectReason = RtpFrameEnqueueRejectReason.RetransmissionPacket;
                return false;
            }
            if (packet.Timestamp != timestamp)
            {
                rejectReason = RtpFrameEnqueueRejectReason.TimestampMismatch;
                return false;
            }
            if (packet.IsKeyframe != isKeyframe)
            {
                rejectReason = RtpFrameEnqueueRejectReason.KeyframeMismatch;
                return false;
            }
            if (packet.IsFrameStart != (i == 0))
            {
                rejectReason = RtpFrameEnqueueRejectReason.FrameStartMismatch;
                return false;
            }
            if (packet.MarkerBit != (i == count - 1 ? 1 : 0))
            {
                rejectReason = RtpFrameEnqueueRejectReason.MarkerMismatch;
                return false;
            }
            // Sequence numbers must be contiguous modulo 65536, so a frame can wrap from 65535 to
            // 0.
            if (packet.SeqNum != unchecked((ushort)(firstSeq + i)))
            {
                rejectReason = RtpFrameEnqueueRejectReason.SequenceMismatch;
                return false;
            }
            totalFrameBytes += packet.Payload.Length;
        }

        lock (_drainLock)
        {
            if (IsDisposed)
            {
                rejectReason = RtpFrameEnqueueRejectReason.Disposed;
                return false;
            }
            ReconcileNormalPacketReservationLocked();
            // Slots for the whole frame are reserved together, so a frame is either fully queued
            // or rejected, never partly.
            if (!TryReservePacketSlots(ref _normalPacketCount, count, limit))
            {
                rejectReason = RtpFrameEnqueueRejectReason.Capacity;
                // Logs about once per 30 rejected packets instead of on every rejected frame.
                if (Interlocked.Add(ref _totalDroppedQueueFull, count) % 30L <= count)
                    _logger?.Invoke($"RtpPacer frame atomic reject reason={rejectReason} packets={count} queue={Volatile.Read(in _normalPacketCount)} key={(isKeyframe ? 1 : 0)}");
                return false;
            }

            // Arm the bounded boost only once the complete keyframe has passed capacity admission.
            var now = Stopwatch.GetTimestamp();
            // The boost is armed only after admission, so a rejected keyframe cannot change the
            // boost state.
            if ((startupPriority || recoveryPriority) && isKeyframe)
                ArmKeyframeBoostLocked(timestamp, totalFrameBytes, now, recoveryPriority);

            for (var i = 0; i < count; i++)
            {
                var packet = packets[i];
                packet.EnqueuedTicks = now;
                _queue.Enqueue(packet);
            }
            Interlocked.Add(ref _queuedNormalBytes, totalFrameBytes);
            Interlocked.Add(ref _totalEnqueued, count);
        }

        ScheduleDrain(0);
        return true;
    }

    private void ArmKeyframeBoostLocked(uint timestamp, long frameBytes, long nowTicks, bool recoveryPriority)
    {
        var targetKbps = Math.Max(1, Volatile.Read(ref _targetBitrateKbps));
        var targetMs = recoveryPriority
            ? RECOVERY_KEYFRAME_TARGET_MS
            : STARTUP_KEYFRAME_TARGET_MS;
        // Bytes per millisecond times 8 is kilobits per second: 60000 bytes within 180ms needs
        // ceil(480000/180) = 2667kbps.
        var requiredKbps = (int)Math.Clamp(Math.Ceiling(
                Math.Max(1L, frameBytes) * 8.0 / targetMs),
            1.0, int.MaxValue);
        var pacingFactor = _pacingFactor;
        // A pacing factor of 1.40 or more selects the higher LAN ceiling; below it the WAN ceiling
        // applies.
        var maxBoostKbps = pacingFactor >= 1.40
            ? STARTUP_KEYFRAME_MAX_LAN_KBPS
            : STARTUP_KEYFRAME_MAX_WAN_KBPS;
        var proportionalBoostKbps = Math.Max(STARTUP_KEYFRAME_MIN_KBPS, targetKbps * 2);
        var clampFloor = Math.Min(proportionalBoostKbps, maxBoostKbps);
        // The floor is the smaller of twice the target (at least STARTUP_KEYFRAME_MIN_KBPS) and
        // the WAN/LAN ceiling, so the clamp stays valid when the proportional boost exceeds the
        // ceiling. Example: 120000 bytes over 250ms needs 3840kbps; at target 1500kbps the floor
        // is 3000kbps, so 3840kbps is requested, under the 8000kbps WAN ceiling.
        var requestedBoostKbps = Math.Clamp(
            Math.Max(requiredKbps, clampFloor), clampFloor, maxBoostKbps);
        _startupBoostRateKbps = StartupBurstCapPolicy.ApplyWithCeiling(
            requestedBoostKbps,
            Volatile.Read(ref _confirmedBitrateKbps),
            targetKbps);
        Volatile.Write(ref _lastBoostRateKbps, _startupBoostRateKbps);
        Volatile.Write(ref _lastBoostRequestedKbps, requestedBoostKbps);
        _startupBoostTimestamp = timestamp;
        _startupBoostRemainingBytes = Math.Max(1L, frameBytes);
        // The initial credit is capped at 2400 bytes, so the first boosted packets can leave
        // before any credit has accrued.
        _startupBoostCreditBytes = Math.Min(_startupBoostRemainingBytes, 2400L);
        _startupBoostLastTicks = nowTicks;
        if (recoveryPriority)
            Interlocked.Increment(ref _recoveryBoostedFrames);
        else
            Interlocked.Increment(ref _startupBoostedFrames);

        var capped = proportionalBoostKbps > maxBoostKbps ? " capped=1" : string.Empty;
        var kind = recoveryPriority ? "recovery" : "startup";
        _logger?.Invoke($"RtpPacer {kind} IDR boost ts={timestamp} bytes={frameBytes} rate={_startupBoostRateKbps}kbps requested={requestedBoostKbps}kbps confirmed={Volatile.Read(ref _confirmedBitrateKbps)}kbps target={targetMs}ms{capped}");
    }

    private bool IsStartupBoostPacket(in PacedPacket packet)
    {
        return !packet.IsRetransmission &&
               packet.IsKeyframe &&
               _startupBoostRemainingBytes > 0 &&
               packet.Timestamp == _startupBoostTimestamp;
    }

    private void RefreshStartupBoostCreditLocked(long nowTicks)
    {
        if (_startupBoostRemainingBytes <= 0 || _startupBoostRateKbps <= 0)
            return;

        var lastTicks = _startupBoostLastTicks;
        if (lastTicks <= 0 || nowTicks <= lastTicks)
        {
            _startupBoostLastTicks = nowTicks;
            return;
        }

        var elapsedMs = (nowTicks - lastTicks) * 1000.0 / Stopwatch.Frequency;
        // Kilobits per second times milliseconds over 8 gives bytes: 8000kbps for 3ms earns 3000
        // bytes. When under one byte has been earned, the last-tick baseline is kept so fractional
        // time keeps accumulating.
        var earnedBytes = (long)Math.Floor(_startupBoostRateKbps * elapsedMs / 8.0);
        if (earnedBytes <= 0)
            return;

        _startupBoostLastTicks = nowTicks;
        // Credit is capped at the larger of 2400 bytes and 10ms of boost rate, so idle time cannot
        // bank a large burst: at 8000kbps that is 10000 bytes.
        var maxCreditBytes = Math.Max(2400L, _startupBoostRateKbps * 10L / 8L);
        _startupBoostCreditBytes = Math.Min(
            Math.Min(_startupBoostRemainingBytes, maxCreditBytes),
            _startupBoostCreditBytes + earnedBytes);
    }

    private void ConsumeStartupBoostLocked(int packetBytes, bool marker)
    {
        _startupBoostCreditBytes = Math.Max(0L, _startupBoostCreditBytes - packetBytes);
        _startupBoostRemainingBytes = Math.Max(0L, _startupBoostRemainingBytes - packetBytes);
        // The marker packet ends the boost even when the byte count still shows some remaining, so
        // the next keyframe can never inherit its credit.
        if (marker || _startupBoostRemainingBytes == 0)
            ClearStartupKeyframeBoostLocked();
    }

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

    private static bool TryReservePacketSlots(ref int count, int slots, int limit)
    {
        if (slots <= 0)
            return false;
        int current;
        do
        {
            current = Volatile.Read(in count);
            // The sum is taken as a long so a count near int.MaxValue cannot overflow past the
            // limit.
            if ((long)current + slots > limit)
                return false;
        }
        while (Interlocked.CompareExchange(ref count, current + slots, current) != current);
        return true;
    }

    private static void ReleasePacketSlot(ref int count)
    {
        // A release below zero clamps back to zero, so an extra release never adds phantom
        // capacity.
        if (Interlocked.Decrement(ref count) < 0)
            Interlocked.Exchange(ref count, 0);
    }

    /// <summary>
    /// Preflight query for callers that construct FEC/RTX packets only when the complete source
    /// frame can be admitted. It is advisory: TryEnqueueFrame remains the atomic authority and
    /// capacity can change between this query and enqueue.
    /// </summary>
    public bool CanAcceptNormalFrame(int packetCount, bool isKeyframe = false)
    {
        var limit = isKeyframe ? MAX_KEYFRAME_QUEUE_SIZE : MAX_NORMAL_QUEUE_SIZE;
        if (IsDisposed || packetCount <= 0 || packetCount > limit)
            return false;
        lock (_drainLock)
        {
            ReconcileNormalPacketReservationLocked();
            // Advisory: the lock only keeps the reconcile consistent, and space can be taken
            // before the caller enqueues.
            return Volatile.Read(in _normalPacketCount) + packetCount <= limit;
        }
    }

    /// <summary>
    /// Reconcile advisory reservations with the authoritative queue if any path mutates
    /// it outside the reservation helpers.
    /// </summary>
    private void ReconcileNormalPacketReservationLocked()
    {
        // The real queue length decides; the reservation counter is overwritten to match it.
        var actualNormal = _queue.Count;
        var reservedNormal = Volatile.Read(in _normalPacketCount);
        if (reservedNormal == actualNormal)
            return;

        Interlocked.Exchange(ref _normalPacketCount, actualNormal);
        _logger?.Invoke($"RtpPacer repaired packet reservation reserved={reservedNormal} actual={actualNormal}");
    }

    public int QueueCount
    {
        get
        {
            return Math.Max(0, Volatile.Read(ref _priorityPacketCount)) +
                   Math.Max(0, Volatile.Read(ref _normalPacketCount));
        }
    }

    public long QueuedBytes =>
        Math.Max(0L, Interlocked.Read(ref _queuedNormalBytes) +
                     Interlocked.Read(ref _queuedPriorityBytes));
    public long NormalQueuedBytes => Math.Max(0L, Interlocked.Read(ref _queuedNormalBytes));
    public long PriorityQueuedBytes => Math.Max(0L, Interlocked.Read(ref _queuedPriorityBytes));

    public double PacingFactor => _pacingFactor;

    /// <summary>
    /// Sustained pacing rate weighted by the current CC pacing factor. Telemetry consumers use
    /// this to estimate added delay.
    /// </summary>
    public long SustainedPacingRateBps
    {
        get
        {
            var targetKbps = Math.Max(1, Volatile.Read(ref _targetBitrateKbps));
            var factor = Math.Clamp(_pacingFactor, MinPacingFactor, MaxPacingFactor);
            return Math.Max(1L, (long)Math.Round(targetKbps * 1000.0 * factor, MidpointRounding.AwayFromZero));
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
    /// Removes queued normal packets before an IDR can become decodable.
    ///
    /// A fresh keyframe supersedes the entire predecessor arrangement. Leaving already
    /// obsolete P-frame packets ahead of it only delays recovery and pushes the queue
    /// toward the stale watchdog. Packets of the frame currently being emitted are
    /// preserved: cutting that frame short would strand the receiver mid-frame.
    /// </summary>
    public int DiscardNormalQueueForFreshKeyframe()
    {
        var removed = 0;
        var removedFrames = 0;
        lock (_drainLock)
        {
            uint? previousTimestamp = null;
            var initialCount = _queue.Count;
            for (var i = 0; i < initialCount; i++)
            {
                var packet = _queue.Dequeue();
                // The in-flight frame's packets are requeued in their original order, so they keep
                // their place at the front.
                if (_normalFrameInFlight && packet.Timestamp == _normalFrameTimestamp)
                {
                    _queue.Enqueue(packet);
                }
                else
                {
                    ReleasePacketSlot(ref _normalPacketCount);
                    RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
                    RecycleOwnedPayload(packet);
                    removed++;
                    // Frames are counted when the timestamp changes between consecutive removed
                    // packets; this assumes a frame's packets are adjacent in the queue.
                    if (previousTimestamp != packet.Timestamp)
                    {
                        removedFrames++;
                        previousTimestamp = packet.Timestamp;
                    }
                }
            }
        }

        if (removed > 0)
        {
            Interlocked.Add(ref _totalDroppedSuperseded, removed);
            Interlocked.Add(ref _totalDroppedSupersededFrames, removedFrames);
            if (removed >= 40)
            {
                _logger?.Invoke($"RtpPacer frame-aware purge: packets={removed} frames={removedFrames} preserved_inflight={(_normalFrameInFlight ? 1 : 0)}");
            }
        }
        return removed;
    }

    /// <summary>
    /// Age of the oldest packet in the normal lane.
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

    /// Age of the oldest priority packet — tells a priority jam apart from a normal-lane
    /// backlog within one log line.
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

    private static double QueueAgeMsLocked(Queue<PacedPacket> queue)
    {
        if (!queue.TryPeek(out var oldest) || oldest.EnqueuedTicks <= 0)
            return 0;
        var elapsedTicks = Stopwatch.GetTimestamp() - oldest.EnqueuedTicks;
        return Math.Max(0, elapsedTicks * 1000.0 / Stopwatch.Frequency);
    }

    internal static bool IsStale(in PacedPacket packet, long nowTicks)
    {
        if (packet.EnqueuedTicks <= 0)
            return false;

        // Integer milliseconds; packets without an enqueue time are never stale, and a
        // MaxQueueAgeMs of zero or less falls back to 400ms.
        var elapsedMs = (nowTicks - packet.EnqueuedTicks) * 1000L / Stopwatch.Frequency;
        var maxAgeMs = packet.MaxQueueAgeMs > 0 ? packet.MaxQueueAgeMs : 400;
        return elapsedMs > maxAgeMs;
    }

    private void DrainSafe()
    {
        // This method is the sole bridge between the drain worker thread and Drain().
        // An exception escaping here would kill the worker while keeping queue state.
        try { Drain(); } catch (Exception ex) { _logger?.Invoke("RtpPacer Drain ERR: " + ex.GetType().Name + ": " + ex.Message); }
    }

    internal void DrainForTest(int elapsedMs)
    {
        lock (_drainLock)
        {
            _lastDrainTicks = Stopwatch.GetTimestamp() - (long)(Math.Max(0, elapsedMs) * Stopwatch.Frequency / 1000.0);
            DrainLocked();
        }
    }

    internal void BackdateNormalQueueForTest(int ms)
    {
        lock (_drainLock)
        {
            var ticks = (long)(Math.Max(0, ms) * Stopwatch.Frequency / 1000.0);
            var count = _queue.Count;
            for (var i = 0; i < count; i++)
            {
                var packet = _queue.Dequeue();
                if (packet.EnqueuedTicks > 0)
                    packet.EnqueuedTicks -= ticks;
                _queue.Enqueue(packet);
            }
        }
    }

    private void Drain()
    {
        if (IsDisposed) return;

        // Use TryEnter so the drain thread never blocks.
        // When the queue is large (hundreds of packets), wait briefly for the
        // lock so the pacer clears the backlog faster.
        var lockTaken = false;
        if (QueueCount >= HIGH_QUEUE_FAST_DRAIN)
        {
            // A large backlog waits up to 1ms for the lock; otherwise the attempt does not wait,
            // and a contended lock retries after one interval.
            lockTaken = Monitor.TryEnter(_drainLock, 1);
        }
        else
        {
            Monitor.TryEnter(_drainLock, ref lockTaken);
        }
        if (!lockTaken)
        {
            if (QueueCount > 0)
                ScheduleDrain(DRAIN_INTERVAL_MS);
            return;
        }

        try
        {
            DrainLocked();
        }
        finally
        {
            Monitor.Exit(_drainLock);
        }
    }

    private void DrainLocked()
    {
        var nowTicks = Stopwatch.GetTimestamp();
        // Integer milliseconds: a sub-millisecond gap still moves the baseline forward, so that
        // fraction adds no budget.
        var elapsedMs = (nowTicks - _lastDrainTicks) * 1000L / Stopwatch.Frequency;
        _lastDrainTicks = nowTicks;

        lock (_budgetLock) { _budget.IncreaseBudget(elapsedMs); }

        while (true)
        {
            var hasPriority = _priorityQueue.TryPeek(out var priority);
            var hasNormal = _queue.TryPeek(out var normal);
            if (!hasPriority && !hasNormal)
                break;

            // Priority wins only when no normal frame is mid-emission and, while normal work
            // waits, fewer than MAX_PRIORITY_BURST_PACKETS priority packets have gone since the
            // last normal frame ended; with no normal work queued the burst bound does not apply.
            var takePriority = hasPriority &&
                !(_normalFrameInFlight && hasNormal && normal!.Timestamp == _normalFrameTimestamp) &&
                (!hasNormal || _priorityBurstPackets < MAX_PRIORITY_BURST_PACKETS);
            var candidate = takePriority ? priority : normal!;
            var age = candidate.EnqueuedTicks > 0
                ? (nowTicks - candidate.EnqueuedTicks) * 1000L / Stopwatch.Frequency
                : 0;

            var stale = IsStale(candidate, nowTicks);

            // Stale priority packets are dropped one at a time. A stale normal packet is not
            // dropped here; it waits for stall recovery or for transmission.
            if (stale && takePriority)
            {
                if (_priorityQueue.TryDequeue(out var drop))
                {
                    ReleasePacketSlot(ref _priorityPacketCount);
                    RemoveQueuedBytes(true, drop.Payload?.Length ?? 0);
                    RecycleOwnedPayload(drop);
                    Interlocked.Increment(ref _totalDroppedTooOld);
                }
                continue;
            }

            // STUCK-FRAME RECOVERY: a normal packet held past the stall policy's age means its
            // frame cannot leave. Purge every remaining normal packet in one step so the work
            // behind it can go out, and tell the sender which frame is gone so it can repair
            // it with a keyframe. The policy's cooldown keeps recoveries from running back to
            // back.
            if (!takePriority && age > 0)
            {
                var sinceLastRecoveryMs = _lastStallRecoveryTicks > 0
                    ? (nowTicks - _lastStallRecoveryTicks) * 1000L / Stopwatch.Frequency
                    : long.MaxValue;
                if (PacerStallRecoveryPolicy.ShouldRecover(age, sinceLastRecoveryMs))
                {
                    _lastStallRecoveryTicks = nowTicks;
                    Interlocked.Increment(ref _totalStallRecoveries);
                    // Every normal packet is purged, not only the stuck frame, since frames queued
                    // behind it depend on it; the in-flight state is reset so the next packet
                    // starts a new frame.
                    var purged = DropAllQueuedNormalPacketsLocked();
                    _normalFrameInFlight = false;
                    _normalFrameTimestamp = 0;
                    _priorityBurstPackets = 0;
                    // The boost belongs to a frame that was just purged; leaving it armed would
                    // let a later keyframe with the same timestamp use its credit.
                    lock (_budgetLock) { ClearStartupKeyframeBoostLocked(); }
                    _logger?.Invoke($"RtpPacer STUCK frame recovery ts={candidate.Timestamp} " +
                        $"key={(candidate.IsKeyframe ? 1 : 0)} age_ms={age} " +
                        $"purged={purged} total={Interlocked.Read(ref _totalStallRecoveries)}");
                    try
                    {
                        _frameSendFailed?.Invoke(candidate.Timestamp, candidate.IsKeyframe, purged);
                    }
                    catch (Exception ex)
                    {
                        _logger?.Invoke("RtpPacer stuck recovery callback ERR: " + ex.GetType().Name + ": " + ex.Message);
                    }
                    continue;
                }
            }

            var packetBytes = candidate.Payload?.Length ?? 0;
            var startupBoostPacket = false;
            lock (_budgetLock)
            {
                // Only normal-lane packets of the armed keyframe draw on boost credit; they bypass
                // the CC budget and wait here for credit rather than spend budget.
                startupBoostPacket = !takePriority && IsStartupBoostPacket(candidate);
                if (startupBoostPacket)
                {
                    RefreshStartupBoostCreditLocked(nowTicks);
                    if (_startupBoostCreditBytes < packetBytes)
                        break;
                }
                else if (_budget.BytesRemaining <= 0)
                {
                    // Once the budget is exhausted, a keyframe in the normal lane may add 8ms of
                    // budget a limited number of times per frame timestamp; the count resets when
                    // a different timestamp reaches this point.
                    var escapeEligible = !takePriority && candidate.IsKeyframe;
                    if (candidate.Timestamp != _budgetEscapeTimestamp)
                    {
                        _budgetEscapeTimestamp = candidate.Timestamp;
                        _budgetEscapesUsed = 0;
                    }
                    if (escapeEligible && KeyframeBudgetEscapePolicy.CanEscape(_budgetEscapesUsed))
                    {
                        _budget.IncreaseBudget(8);
                        _budgetEscapesUsed++;
                        Interlocked.Increment(ref _totalBudgetEscapes);
                    }
                    // Break rather than return, so the worker's reschedule at the end of the drain
                    // still runs.
                    if (_budget.BytesRemaining <= 0)
                        break; // recovery escape exhausted; preserve the CC budget
                }
            }

            // The send-window check is skipped for the tail of a frame already in flight, so a
            // closed window never splits a frame that has started going out.
            var sendingCurrentFrame = !takePriority &&
                                      _normalFrameInFlight &&
                                      candidate.Timestamp == _normalFrameTimestamp;
            if (!sendingCurrentFrame && _sendWindowAllows != null && !_sendWindowAllows(packetBytes))
            {
                // Returns without dequeuing; the candidate stays at the head and the worker
                // reschedules while packets remain.
                return; // Wake/next drain retries after the congestion window opens.
            }

            PacedPacket packet;
            if (takePriority)
            {
                if (!_priorityQueue.TryDequeue(out packet))
                    continue;
                ReleasePacketSlot(ref _priorityPacketCount);
                RemoveQueuedBytes(true, packet.Payload?.Length ?? 0);
            }
            else
            {
                if (!_queue.TryDequeue(out packet))
                    continue;
                ReleasePacketSlot(ref _normalPacketCount);
                RemoveQueuedBytes(false, packet.Payload?.Length ?? 0);
                if (!_normalFrameInFlight)
                {
                    _normalFrameInFlight = true;
                    _normalFrameTimestamp = packet.Timestamp;
                    if (!packet.IsFrameStart)
                        _logger?.Invoke($"RtpPacer WARN frame began without start marker ts={packet.Timestamp} seq={packet.SeqNum}");
                }
                else if (packet.Timestamp != _normalFrameTimestamp)
                {
                    _logger?.Invoke($"RtpPacer WARN timestamp switched before marker old={_normalFrameTimestamp} new={packet.Timestamp}");
                    _normalFrameTimestamp = packet.Timestamp;
                }
            }

            bool sentSuccessfully = false;
            try
            {
                _sendCallback(packet);
                sentSuccessfully = true;

                // Send completed synchronously — transport is healthy. Reset the pending
                // streak and refresh the stall baseline before touching the budget.
                Volatile.Write(ref _consecutiveSendPending, 0);
                Volatile.Write(ref _lastSyncSendTicks, Stopwatch.GetTimestamp());

                lock (_budgetLock)
                {
                    if (startupBoostPacket) ConsumeStartupBoostLocked(packetBytes, packet.MarkerBit != 0);
                    else _budget.UseBudget(packetBytes);
                }

                // Telemetry-only stat (racy reads by diagnostics/E2E samplers).
                Interlocked.Increment(ref _totalSent);
            }
            catch (Exception ex) when (TransportSendOutcome.IsPendingIo(ex))
            {
                // A pending send counts as sent until the pending streak and the time since
                // the last synchronous send reach the stall policy; then it is a transport failure.
                var pending = Interlocked.Increment(ref _consecutiveSendPending);
                var lastSyncTicks = Volatile.Read(ref _lastSyncSendTicks);
                var silenceMs = lastSyncTicks > 0
                    ? (long)((Stopwatch.GetTimestamp() - lastSyncTicks)
                        * 1000.0 / Stopwatch.Frequency)
                    : -1;

                if (PacerPendingSendStallPolicy.IsStalled(pending, silenceMs))
                {
                    Volatile.Write(ref _consecutiveSendPending, 0);
                    Volatile.Write(ref _lastSyncSendTicks, Stopwatch.GetTimestamp());
                    Interlocked.Increment(ref _totalSendStalls);
                    Volatile.Write(ref _lastSendErrorType, "PendingSendStall");
                    _logger?.Invoke($"RtpPacer PENDING STALL: {pending} envios pendentes seguidos, " +
                        $"{silenceMs}ms sem envio sincrono — tratando como falha de transporte");
                }
                else
                {
                    // A pending send still spends budget; otherwise a transport that keeps
                    // returning pending would let the pacer exceed the CC rate.
                    sentSuccessfully = true;
                    lock (_budgetLock)
                    {
                        if (startupBoostPacket) ConsumeStartupBoostLocked(packetBytes, packet.MarkerBit != 0);
                        else _budget.UseBudget(packetBytes);
                    }
                    Interlocked.Increment(ref _totalSent);
                    Interlocked.Increment(ref _totalSendPending);
                }
            }
            catch (Exception ex)
            {
                var errCount = Interlocked.Increment(ref _totalSendErrors);
                Volatile.Write(ref _lastSendErrorType, ex.GetType().Name);
                Volatile.Write(ref _lastSocketErrorCode, ex is SocketException se ? (int)se.SocketErrorCode : 0);
                // Log first occurrence then every 50th (avoid spamming on persistent errors)
                if (errCount == 1 || errCount % 50 == 0)
                    _logger?.Invoke($"RtpPacer send ERR #{errCount}: {ex.GetType().Name}: {ex.Message}");
            }
            finally
            {
                RecycleOwnedPayload(packet);
            }

            // Atomic-frame policy: a normal frame is held until its marker packet so the peer
            // receives every packet of the frame in order. Priority packets only count toward
            // the burst bound that lets waiting normal frames proceed.
            if (takePriority)
            {
                // Failed priority sends do not use up the burst allowance.
                if (sentSuccessfully) _priorityBurstPackets++;
            }
            else if (!sentSuccessfully)
            {
                // A rejected packet means the peer can never receive the complete frame. Do not
                // send its tail: discard the remaining normal packets and tell the sender so it
                // can request a keyframe.
                var discarded = DropAllQueuedNormalPacketsLocked();
                _normalFrameInFlight = false;
                _normalFrameTimestamp = 0;
                _priorityBurstPackets = 0;
                if (startupBoostPacket)
                    ClearStartupKeyframeBoostLocked();
                try
                {
                    _frameSendFailed?.Invoke(packet.Timestamp, packet.IsKeyframe, discarded + 1);
                }
                catch (Exception ex)
                {
                    _logger?.Invoke("RtpPacer frame failure callback ERR: " + ex.GetType().Name + ": " + ex.Message);
                }
                _logger?.Invoke($"RtpPacer abandoned failed frame ts={packet.Timestamp} key={(packet.IsKeyframe ? 1 : 0)} packets={discarded + 1}");
            }
            else if (packet.MarkerBit != 0)
            {
                _normalFrameInFlight = false;
                _normalFrameTimestamp = 0;
                _priorityBurstPackets = 0;
            }
        }
    }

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

    private static void RecycleOwnedPayload(in PacedPacket packet)
    {
        if (packet.RecycleAfterSend && packet.Payload is not null)
            RtpPayloadPool.Shared.Return(packet.Payload);
    }

    public string DebugStats()
    {
        return $"RtpPacer: queue={QueueCount} queuedBytes={QueuedBytes} " +
               $"normalBytes={NormalQueuedBytes} priorityBytes={PriorityQueuedBytes} " +
               $"priority={PriorityQueueCount} priorityBurst={_priorityBurstPackets} factor={_pacingFactor:F2} " +
               $"enqueued={_totalEnqueued} sent={_totalSent} " +
               $"droppedStale={_totalDroppedTooOld} staleFrames={_totalDroppedStaleFrames} " +
               $"droppedFull={_totalDroppedQueueFull} droppedPriority={_totalDroppedPriorityFull} " +
               $"droppedSuperseded={_totalDroppedSuperseded} supersededFrames={_totalDroppedSupersededFrames} " +
               $"budgetKbps={_budget.TargetRateKbps} startupBoostKbps={_startupBoostRateKbps} startupBoostRemaining={_startupBoostRemainingBytes} " +
               $"startupBoostedFrames={Interlocked.Read(ref _startupBoostedFrames)} recoveryBoostedFrames={Interlocked.Read(ref _recoveryBoostedFrames)} stallRecoveries={Interlocked.Read(ref _totalStallRecoveries)} " +
               $"timerScheduled={Volatile.Read(in _drainScheduled)}";
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        // Clearing _started makes ScheduleDrain return early from now on, so no new wake is
        // signalled on the event being closed.
        Interlocked.Exchange(ref _started, 0);
        Interlocked.Exchange(ref _drainScheduled, 0);
        // Zero is stored here instead of int.MaxValue; the worker checks _disposed right after
        // waking, before it reads this value.
        Interlocked.Exchange(ref _requestedDelayMs, 0);

        // Wake the worker out of its WaitOne: it observes `_disposed` and exits without
        // draining the queue.
        var drainThread = Interlocked.Exchange(ref _drainThread, null);
        try { _drainWake.Set(); } catch (ObjectDisposedException) { }
        // The join is skipped when Dispose runs on the worker thread itself, since a thread cannot
        // join itself.
        if (drainThread is not null && drainThread != Thread.CurrentThread)
        {
            try
            {
                if (!drainThread.Join(2000))
                    _logger?.Invoke("RtpPacer worker did not stop within 2000ms");
            }
            catch (ThreadStateException) { }
        }
        try { _drainWake.Dispose(); } catch (ObjectDisposedException) { }

        // Queues are emptied after the worker stops, and returning pooled payloads keeps buffers
        // from leaking when packets are never sent.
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
