/*
 * Keeps a thread-safe running average of the last 150 QP values in a ring buffer, with a lock
 * guarding all state.
 */
using System.Runtime.CompilerServices;

namespace NortaRel.Core;

public sealed class H264QpWindow
{
    private readonly object _gate = new();
    private readonly int[] _samples = new int[H264QpQualityPolicy.AverageWindowFrames];
    private int _next;
    private int _count;
    private long _sum;

    public void Add(int qp)
    {
        // Values outside 0 to 63 are dropped without being counted.
        if (qp is < 0 or > 63) return;
        lock (_gate)
        {
            // Once full, the value about to be overwritten is subtracted, so the 151st sample
            // replaces the first and the sum stays exact.
            if (_count == _samples.Length) _sum -= _samples[_next];
            else _count++;
            _samples[_next] = qp;
            _sum += qp;
            if (++_next == _samples.Length) _next = 0;
        }
    }

    public (double AverageQp, int Samples) Snapshot()
    {
        // An empty window reports an average of -1 with zero samples.
        lock (_gate) return _count == 0 ? (-1, 0) : ((double)_sum / _count, _count);
    }

    public void Reset()
    {
        lock (_gate)
        {
            Array.Clear(_samples);
            _next = 0;
            _count = 0;
            _sum = 0;
        }
    }
}
