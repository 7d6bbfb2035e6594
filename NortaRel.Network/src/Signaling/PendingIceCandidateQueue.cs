using SIPSorcery.Net;

namespace NortaRel.Network.Signaling;

/// <summary>
/// Holds remote ICE candidates that arrive before the remote description is set: a candidate
/// added to the peer connection before setRemoteDescription is lost. Once the description is set,
/// <see cref="Release"/> hands back the queued candidates in arrival order and every later
/// candidate is accepted at once.
/// </summary>
internal sealed class PendingIceCandidateQueue
{
    private readonly object _gate = new();
    private readonly List<RTCIceCandidateInit> _pending = new();
    private bool _released;

    /// <summary>
    /// True when the remote description is already set and the caller may add the candidate now;
    /// false when it was queued.
    /// </summary>
    internal bool TryAcceptOrQueue(RTCIceCandidateInit candidate)
    {
        lock (_gate)
        {
            if (_released) return true;
            _pending.Add(candidate);
            return false;
        }
    }

    /// <summary>
    /// Marks the remote description as set and returns the queued candidates, oldest first. A
    /// second call returns an empty list.
    /// </summary>
    internal IReadOnlyList<RTCIceCandidateInit> Release()
    {
        lock (_gate)
        {
            _released = true;
            if (_pending.Count == 0) return Array.Empty<RTCIceCandidateInit>();
            var drained = _pending.ToArray();
            _pending.Clear();
            return drained;
        }
    }
}
