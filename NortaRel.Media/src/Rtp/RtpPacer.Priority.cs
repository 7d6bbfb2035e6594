using System.Diagnostics;

namespace NortaRel.Media.Rtp;

/// <summary>
/// The priority side of the pacer: single packets (RTX retransmissions) that go ahead of queued
/// video frames, and the queued-byte accounting both queues share.
/// </summary>
internal sealed partial class RtpPacer
{
    /// <summary>
    /// Queues one priority packet. Returns false when the pacer is disposed, the payload is empty
    /// or the priority queue holds MAX_PRIORITY_QUEUE_SIZE packets; the caller then still owns
    /// the payload.
    /// </summary>
    public bool Enqueue(PacedPacket packet)
    {
        if (IsDisposed || packet.Payload == null || packet.Payload.Length == 0)
        {
            return false;
        }

        lock (_drainLock)
        {
            if (IsDisposed)
            {
                return false;
            }
            if (!TryReservePacketSlot(ref _priorityPacketCount, MAX_PRIORITY_QUEUE_SIZE))
            {
                Interlocked.Increment(ref _totalDroppedPriorityFull);
                return false;
            }

            var now = Stopwatch.GetTimestamp();
            PrepareBudgetForEnqueueLocked(now);
            packet.EnqueuedTicks = now;
            _priorityQueue.Enqueue(packet);
            Interlocked.Add(ref _queuedPriorityBytes, packet.Payload.Length);
            Interlocked.Increment(ref _totalEnqueued);
        }

        ScheduleDrain(0);
        return true;
    }

    /// <summary>Takes a packet's bytes off the priority or normal queued-byte count.</summary>
    private void RemoveQueuedBytes(bool priority, int bytes)
    {
        Interlocked.Add(ref priority ? ref _queuedPriorityBytes : ref _queuedNormalBytes, -bytes);
    }
}
