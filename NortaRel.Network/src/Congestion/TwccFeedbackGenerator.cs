using SIPSorcery.Net;

namespace NortaRel.Network.Congestion;

/// <summary>
/// Receiver side of transport-wide congestion control
/// (draft-holmer-rmcat-transport-wide-cc-extensions-01): records when each transport sequence
/// number arrived and, every feedback interval, reports the range since the last feedback: which
/// packets arrived and their receive deltas in 250 µs units from a 64 ms reference time. Arrival
/// times live in a fixed ring, so receiving allocates nothing.
/// </summary>
internal sealed class TwccFeedbackGenerator
{
    private const int RingSize = 1 << 14;
    private const long FeedbackIntervalMs = 100;
    /// <summary>Packets reported by one feedback; the rest go in the next one.</summary>
    private const int MaxPacketsPerFeedback = 1000;

    private readonly object _lock = new();
    private readonly uint _publisherSsrc;
    private readonly uint _senderSsrc;
    private readonly long[] _arrivalMs = new long[RingSize];
    private readonly long[] _arrivalSeq = new long[RingSize];
    private long _lastExtendedSeq = -1;
    private long _nextToReport = -1;
    private long _highestReceived = -1;
    private long _reportedUpTo = -1;
    private long _lastFeedbackMs = long.MinValue;
    private byte _feedbackCount;

    internal Action<string>? Logger { get; set; }

    /// <param name="publisherSsrc">SSRC this side sends RTCP from.</param>
    /// <param name="senderSsrc">Media SSRC of the stream the sequence numbers belong to.</param>
    internal TwccFeedbackGenerator(uint publisherSsrc, uint senderSsrc)
    {
        _publisherSsrc = publisherSsrc;
        _senderSsrc = senderSsrc;
        Array.Fill(_arrivalSeq, -1);
    }

    /// <summary>Records the arrival of one packet carrying transport sequence number <paramref name="seq"/>.</summary>
    internal void OnPacketReceived(ushort seq, long nowMs)
    {
        lock (_lock)
        {
            long ext = Extend(seq);
            // A packet inside a range already reported cannot be reported any more.
            if (ext <= _reportedUpTo) return;
            int slot = Slot(ext);
            _arrivalSeq[slot] = ext;
            _arrivalMs[slot] = nowMs;
            // A reordered packet below the first unreported one moves the start back.
            if (_nextToReport < 0 || ext < _nextToReport) _nextToReport = ext;
            if (ext > _highestReceived) _highestReceived = ext;
        }
    }

    /// <summary>
    /// The feedback for packets received since the last one, when the feedback interval has passed
    /// and anything new arrived; otherwise null.
    /// </summary>
    internal RTCPTWCCFeedback? GenerateFeedbackIfDue(long nowMs)
    {
        lock (_lock)
        {
            if (_nextToReport < 0 || _highestReceived < _nextToReport) return null;
            if (_lastFeedbackMs != long.MinValue && nowMs - _lastFeedbackMs < FeedbackIntervalMs) return null;

            long first = _nextToReport;
            // Too long a gap (more than the ring holds) is skipped rather than reported as lost.
            if (_highestReceived - first >= RingSize)
            {
                Logger?.Invoke($"TWCC: gap of {_highestReceived - first} packets beyond the ring, skipped");
                first = _highestReceived - RingSize + 1;
            }
            long last = Math.Min(_highestReceived, first + MaxPacketsPerFeedback - 1);
            // The reference time comes from the first packet of the range that arrived; packets
            // before it are reported as not received.
            long firstReceived = first;
            while (firstReceived <= last && !Received(firstReceived)) firstReceived++;
            if (firstReceived > last) { _nextToReport = last + 1; _reportedUpTo = last; return null; }

            long referenceTime = _arrivalMs[Slot(firstReceived)] / 64;
            var feedback = new RTCPTWCCFeedback
            {
                SenderSSRC = _publisherSsrc,
                MediaSSRC = _senderSsrc,
                BaseSequenceNumber = (ushort)first,
                ReferenceTime = (int)(referenceTime & 0x7FFFFF),
                FeedbackPacketCount = _feedbackCount++,
            };
            long previousUs = referenceTime * 64_000;
            for (long ext = first; ext <= last; ext++)
            {
                if (!Received(ext))
                {
                    feedback.PacketStatuses.Add(new TWCCPacketStatus { Status = TWCCPacketStatusType.NotReceived });
                    continue;
                }
                long arrivalUs = _arrivalMs[Slot(ext)] * 1000;
                // 250 µs units; a delta beyond a signed 16-bit value is clamped.
                int delta = (int)Math.Clamp((arrivalUs - previousUs) / 250, short.MinValue, short.MaxValue);
                previousUs += delta * 250L;
                feedback.PacketStatuses.Add(new TWCCPacketStatus
                {
                    Status = delta is >= 0 and <= byte.MaxValue
                        ? TWCCPacketStatusType.ReceivedSmallDelta
                        : TWCCPacketStatusType.ReceivedLargeDelta,
                    Delta = delta,
                });
            }
            feedback.PacketStatusCount = (ushort)feedback.PacketStatuses.Count;
            _nextToReport = last + 1;
            _reportedUpTo = last;
            _lastFeedbackMs = nowMs;
            return feedback;
        }
    }

    private bool Received(long ext) => _arrivalSeq[Slot(ext)] == ext;

    private static int Slot(long ext) => (int)(ext & (RingSize - 1));

    /// <summary>Unwraps the 16-bit number to the one nearest the last seen.</summary>
    private long Extend(ushort seq)
    {
        if (_lastExtendedSeq < 0)
        {
            _lastExtendedSeq = seq;
            return seq;
        }
        long ext = (_lastExtendedSeq & ~0xFFFFL) | seq;
        if (ext < _lastExtendedSeq - 0x8000) ext += 0x10000;
        else if (ext > _lastExtendedSeq + 0x8000 && ext >= 0x10000) ext -= 0x10000;
        if (ext > _lastExtendedSeq) _lastExtendedSeq = ext;
        return ext;
    }
}
