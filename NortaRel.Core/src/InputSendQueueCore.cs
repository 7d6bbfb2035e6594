namespace NortaRel.Core;

/// <summary>
/// Preserves independent press/release chords by coalescing only pointer movement.
/// </summary>
public sealed class InputSendQueueCore
{
    public enum TakeResult { None, SendHigh, SendMove, MoveDroppedBackpressure }

    public enum OfferHighResult { Enqueued, Coalesced, RejectedFull }

    public const ulong MoveBackpressureBytes = 4096;
    public const int MaxHighPending = 512;

    private sealed class HighItem
    {
        /// <summary>
        /// Settable so a coalesced merge can replace the message in place while keeping its queue
        /// position.
        /// </summary>
        public required object Message { get; set; }
        public string? CoalesceKey { get; init; }
    }
    private readonly object _gate = new();
    private readonly Queue<HighItem> _high = new();
    private object? _retryHigh;
    /// <summary>
    /// Only the most recently appended coalescible entry can absorb later offers; anything appended
    /// after it ends merging.
    /// </summary>
    private HighItem? _activeCoalescibleHigh;
    /// <summary>
    /// Holds at most one move; each new move replaces the previous one.
    /// </summary>
    private object? _latestMove;
    /// <summary>
    /// Remembers the move last handed out so RestoreMoveIfCurrent can tell whether it is still the
    /// newest.
    /// </summary>
    private object? _lastTakenMove;

    // A protocol-critical transition is never merged with another transition or a
    // stale move. Only an immediately-following entry with the same coalesce key
    // can replace the queued entry without losing an ordered press.
    public bool EnqueueHigh(object msg, bool criticalRelease = false)
    {
        ArgumentNullException.ThrowIfNull(msg);
        lock (_gate)
        {
            // Any plain high entry ends coalescing, so a later coalescible offer cannot merge
            // across it and reorder input.
            _activeCoalescibleHigh = null;
            _high.Enqueue(new HighItem { Message = msg });
            return true;
        }
    }

    public OfferHighResult OfferCoalescibleHigh(string key, object msg, Func<object, object, object> merge)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(msg);
        ArgumentNullException.ThrowIfNull(merge);
        lock (_gate)
        {
            var activeHigh = _activeCoalescibleHigh;
            if (activeHigh is not null &&
                string.Equals(activeHigh.CoalesceKey, key, StringComparison.Ordinal))
            {
                // merge receives the queued message first and the new one second; a null result
                // throws and leaves the queued message unchanged.
                activeHigh.Message = merge(activeHigh.Message, msg)
                    ?? throw new InvalidOperationException("Merge coalescivel retornou null");
                return OfferHighResult.Coalesced;
            }

            var appendedHigh = new HighItem { Message = msg, CoalesceKey = key };
            _high.Enqueue(appendedHigh);
            _activeCoalescibleHigh = appendedHigh;
            return OfferHighResult.Enqueued;
        }
    }

    public void RetryHigh(object msg)
    {
        ArgumentNullException.ThrowIfNull(msg);
        lock (_gate)
        {
            // Only one retry slot exists; a second retry before TryTakeNext drains the first
            // throws.
            if (_retryHigh is not null)
            {
                throw new InvalidOperationException("Ja existe HIGH pendente de retry");
            }

            _retryHigh = msg;
        }
    }

    // Latest-move-wins: cada nova posicao descarta a antiga sem
    // enfileirar mais uma, e com backpressure o consumidor pula o send do motion
    // (nao manda nada no socket), ao inves de drenar moves empacotados.
    public bool OfferMove(object msg) => ExchangeMove(msg) is not null;

    /// <summary>
    /// Atomically installs the newest move and returns the previous pending one. The caller owns
    /// the returned object if no consumer already took it under the same lock.
    /// </summary>
    public object? ExchangeMove(object msg)
    {
        ArgumentNullException.ThrowIfNull(msg);
        lock (_gate)
        {
            var previous = _latestMove;
            _latestMove = msg;
            // A newer move invalidates any earlier taken move, so it can no longer be restored.
            _lastTakenMove = null;
            return previous;
        }
    }

    /// <summary>
    /// Restores a taken move only if no newer one arrived after that taken move. Used when a
    /// coalesced replacement disappeared before transmission.
    /// </summary>
    public bool RestoreMoveIfCurrent(object msg)
    {
        lock (_gate)
        {
            // Restoration fails if another move was taken or offered meanwhile, so an older
            // position never overwrites a newer one.
            if (!ReferenceEquals(_lastTakenMove, msg) || _latestMove is not null)
            {
                return false;
            }

            _latestMove = msg;
            _lastTakenMove = null;
            return true;
        }
    }

    // Descarta o move pendente e o devolve ao caller, que passa a ser dono dele.
    public object? DiscardPendingMove()
    {
        lock (_gate)
        {
            var pending = _latestMove;
            _latestMove = null;
            _lastTakenMove = null;
            return pending;
        }
    }

    public int Clear()
    {
        lock (_gate)
        {
            // Counts the retry slot and pending move along with queued entries; a taken move is
            // not counted.
            var discarded = _high.Count + (_retryHigh is null ? 0 : 1) +
                (_latestMove is null ? 0 : 1);
            _high.Clear();
            _retryHigh = null;
            _activeCoalescibleHigh = null;
            _latestMove = null;
            _lastTakenMove = null;
            return discarded;
        }
    }

    public int PendingHighCount
    {
        get
        {
            lock (_gate)
            {
                return PendingHighCountLocked();
            }
        }
    }

    public bool HasPendingMove
    {
        get
        {
            lock (_gate)
            {
                return _latestMove is not null;
            }
        }
    }

    public TakeResult TryTakeNext(ulong bufferedBytes, out object msg)
    {
        lock (_gate)
        {
            // The retry slot is served before the queue, so a failed high message is resent ahead
            // of later input.
            if (_retryHigh is not null)
            {
                msg = _retryHigh;
                _retryHigh = null;
                return TakeResult.SendHigh;
            }

            if (_high.Count > 0)
            {
                var high = _high.Dequeue();
                if (ReferenceEquals(high, _activeCoalescibleHigh))
                {
                    _activeCoalescibleHigh = null;
                }

                msg = high.Message;
                return TakeResult.SendHigh;
            }
            // The move is cleared before the backpressure check, so a dropped move is discarded,
            // not kept for later.
            var mv = _latestMove;
            _latestMove = null;
            if (mv is null)
            {
                msg = null!;
                return TakeResult.None;
            }
            // Above 4096 buffered bytes the move is dropped rather than adding to a backed-up
            // socket.
            if (bufferedBytes > MoveBackpressureBytes)
            {
                msg = null!;
                return TakeResult.MoveDroppedBackpressure;
            }
            _lastTakenMove = mv;
            msg = mv;
            return TakeResult.SendMove;
        }
    }

    private int PendingHighCountLocked() => _high.Count + (_retryHigh is null ? 0 : 1);
}
