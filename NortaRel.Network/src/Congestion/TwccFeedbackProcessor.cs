using SIPSorcery.Net;

namespace NortaRel.Network.Congestion;

/// <summary>
/// What one TWCC feedback told the sender. Loss and counts cover the packets this feedback
/// listed; ConfirmedBitrateBps is the receive rate over the last second of acknowledged packets;
/// OneWayQueueDelayMs is the newest one-way delay above the lowest seen (the path's base delay);
/// DelayVariationMs is the mean absolute change of that delay between consecutive packets.
/// </summary>
internal readonly record struct TwccProcessResult(
    double LossFraction,
    double DelayVariationMs,
    double OneWayQueueDelayMs,
    double ConfirmedBitrateBps,
    long BytesInFlight,
    long AcknowledgedBytes,
    int ReceivedCount,
    int LostCount);

/// <summary>
/// Sender side of transport-wide congestion control: remembers when each transport sequence number
/// left and how big it was, matches TWCC feedback against that history, and keeps the count of
/// bytes sent but not yet reported (in flight) for the congestion window.
/// </summary>
internal sealed class TwccFeedbackProcessor
{
    private const int SeqSpace = 1 << 16;
    /// <summary>A packet not reported within this time no longer counts as in flight.</summary>
    private const long InFlightTimeoutMs = 1000;
    private const long RateWindowMs = 1000;
    /// <summary>Base delay samples older than this are forgotten, so a route change re-learns it.</summary>
    private const long BaseDelayWindowMs = 10_000;

    private readonly object _lock = new();
    private readonly long[] _sendMs = new long[SeqSpace];
    private readonly int[] _bytes = new int[SeqSpace];
    private readonly bool[] _inFlight = new bool[SeqSpace];
    // Sequence numbers in send order, so expiry walks only the oldest ones.
    private readonly ushort[] _order = new ushort[SeqSpace];
    private int _orderHead, _orderCount;
    private long _bytesInFlight;

    // Acknowledged packets by receive time (receiver clock, ms) for the confirmed rate.
    private readonly long[] _ackArrivalMs = new long[4096];
    private readonly int[] _ackBytes = new int[4096];
    private int _ackHead, _ackCount;
    private long _ackWindowBytes;

    private double _baseDelayMs = double.NaN;
    private long _baseDelaySetMs;

    internal void OnPacketSent(ushort seq, long sendTimeMs, int bytes)
    {
        lock (_lock)
        {
            // A number still in flight 65536 packets later is dropped from the count.
            if (_inFlight[seq]) _bytesInFlight -= _bytes[seq];
            _sendMs[seq] = sendTimeMs;
            _bytes[seq] = bytes;
            _inFlight[seq] = true;
            _bytesInFlight += bytes;
            if (_orderCount == SeqSpace) { _orderHead = (_orderHead + 1) & (SeqSpace - 1); _orderCount--; }
            _order[(_orderHead + _orderCount) & (SeqSpace - 1)] = seq;
            _orderCount++;
        }
    }

    /// <summary>
    /// Forgets packets sent more than a second ago that no feedback reported, and returns the
    /// bytes still in flight.
    /// </summary>
    internal long ExpireStalePackets(long nowMs)
    {
        lock (_lock)
        {
            ExpireLocked(nowMs);
            return _bytesInFlight;
        }
    }

    /// <summary>
    /// True when <paramref name="packetBytes"/> more fits in the congestion window. A window of 0
    /// or less means none is set; an empty pipe always admits one packet.
    /// </summary>
    internal bool CanSendWithinWindow(long nowMs, long windowBytes, int packetBytes)
    {
        if (windowBytes <= 0) return true;
        lock (_lock)
        {
            ExpireLocked(nowMs);
            return _bytesInFlight == 0 || _bytesInFlight + packetBytes <= windowBytes;
        }
    }

    internal TwccProcessResult ProcessFeedback(RTCPTWCCFeedback feedback)
    {
        lock (_lock)
        {
            int received = 0, lost = 0;
            long acked = 0;
            long arrivalUs = (long)feedback.ReferenceTime * 64_000;
            double lastDelay = double.NaN, variationSum = 0;
            int variationCount = 0;
            var statuses = feedback.PacketStatuses;
            for (int i = 0; i < statuses.Count; i++)
            {
                ushort seq = (ushort)(feedback.BaseSequenceNumber + i);
                var status = statuses[i];
                bool known = _inFlight[seq];
                if (status.Status == TWCCPacketStatusType.NotReceived)
                {
                    // Only packets this side still waits for count as lost.
                    if (!known) continue;
                    lost++;
                    Settle(seq);
                    continue;
                }
                arrivalUs += status.Delta * 250L;
                if (!known) continue;
                received++;
                acked += _bytes[seq];
                double arrivalMs = arrivalUs / 1000.0;
                // Receiver and sender clocks differ by a constant; the base delay removes it.
                double delay = arrivalMs - _sendMs[seq];
                if (!double.IsNaN(lastDelay))
                {
                    variationSum += Math.Abs(delay - lastDelay);
                    variationCount++;
                }
                lastDelay = delay;
                if (double.IsNaN(_baseDelayMs) || delay < _baseDelayMs || _sendMs[seq] - _baseDelaySetMs > BaseDelayWindowMs)
                {
                    _baseDelayMs = delay;
                    _baseDelaySetMs = _sendMs[seq];
                }
                AddAck((long)arrivalMs, _bytes[seq]);
                Settle(seq);
            }

            double rate = 0;
            if (_ackCount > 1)
            {
                long newest = _ackArrivalMs[(_ackHead + _ackCount - 1) % _ackArrivalMs.Length];
                long oldest = _ackArrivalMs[_ackHead];
                long span = Math.Max(newest - oldest, 50);
                rate = (_ackWindowBytes - _ackBytes[_ackHead]) * 8000.0 / span;
            }
            double queueDelay = double.IsNaN(lastDelay) || double.IsNaN(_baseDelayMs) ? 0 : Math.Max(0, lastDelay - _baseDelayMs);
            int total = received + lost;
            return new TwccProcessResult(
                total == 0 ? 0 : (double)lost / total,
                variationCount == 0 ? 0 : variationSum / variationCount,
                queueDelay,
                rate,
                _bytesInFlight,
                acked,
                received,
                lost);
        }
    }

    internal void Reset()
    {
        lock (_lock)
        {
            Array.Clear(_inFlight);
            _orderHead = _orderCount = 0;
            _bytesInFlight = 0;
            _ackHead = _ackCount = 0;
            _ackWindowBytes = 0;
            _baseDelayMs = double.NaN;
            _baseDelaySetMs = 0;
        }
    }

    private void Settle(ushort seq)
    {
        _inFlight[seq] = false;
        _bytesInFlight -= _bytes[seq];
    }

    private void ExpireLocked(long nowMs)
    {
        while (_orderCount > 0)
        {
            ushort seq = _order[_orderHead];
            if (_inFlight[seq])
            {
                if (nowMs - _sendMs[seq] < InFlightTimeoutMs) break;
                Settle(seq);
            }
            _orderHead = (_orderHead + 1) & (SeqSpace - 1);
            _orderCount--;
        }
    }

    private void AddAck(long arrivalMs, int bytes)
    {
        int capacity = _ackArrivalMs.Length;
        if (_ackCount == capacity) DropOldestAck();
        int slot = (_ackHead + _ackCount) % capacity;
        _ackArrivalMs[slot] = arrivalMs;
        _ackBytes[slot] = bytes;
        _ackCount++;
        _ackWindowBytes += bytes;
        while (_ackCount > 1 && arrivalMs - _ackArrivalMs[_ackHead] > RateWindowMs) DropOldestAck();
    }

    private void DropOldestAck()
    {
        _ackWindowBytes -= _ackBytes[_ackHead];
        _ackHead = (_ackHead + 1) % _ackArrivalMs.Length;
        _ackCount--;
    }
}
