// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers, including the DirectTcp*/X_* members of the modified
// SIPSorcery NortaRel was written against. No socket is bound: the ports are 0, no candidate is
// gathered, no check is sent and the direct-TCP queue stays empty.
namespace SIPSorcery.Net;

/// <summary>The RTP transport of a peer connection.</summary>
public class RTPChannel
{
    /// <summary>Local UDP port RTP is bound to; 0 while no socket is bound.</summary>
    public int RTPPort { get; }

    /// <summary>Send on the caller's thread instead of queuing to a send loop.</summary>
    public bool UseSynchronousSend { get; set; }
}

/// <summary>State of a candidate pair in the ICE checklist (RFC 8445 §6.1.2.6).</summary>
public enum ChecklistEntryState
{
    Frozen,
    Waiting,
    InProgress,
    Succeeded,
    Failed,
}

/// <summary>A local/remote candidate pair in the ICE checklist.</summary>
public class ChecklistEntry
{
    public RTCIceCandidate LocalCandidate { get; }

    public RTCIceCandidate RemoteCandidate { get; }

    /// <summary>Pair priority (RFC 8445 §6.1.2.3).</summary>
    public ulong Priority { get; }

    public ChecklistEntryState State { get; set; } = ChecklistEntryState.Frozen;

    /// <summary>Connectivity checks sent on this pair.</summary>
    public int ChecksSent { get; set; }

    /// <summary>The remote side checked this pair first (a triggered check).</summary>
    public bool ReceivedBindingRequest { get; set; }

    /// <param name="controlling">Whether the local agent is controlling, which picks G and D in the pair priority.</param>
    public ChecklistEntry(RTCIceCandidate localCandidate, RTCIceCandidate remoteCandidate, bool controlling)
    {
        LocalCandidate = localCandidate;
        RemoteCandidate = remoteCandidate;
        // RFC 8445 §6.1.2.3: 2^32*MIN(G,D) + 2*MAX(G,D) + (G>D?1:0), G the controlling side's.
        ulong g = controlling ? localCandidate.priority : remoteCandidate.priority;
        ulong d = controlling ? remoteCandidate.priority : localCandidate.priority;
        Priority = (Math.Min(g, d) << 32) + 2 * Math.Max(g, d) + (g > d ? 1UL : 0UL);
    }
}

/// <summary>
/// The ICE agent over the RTP transport: local and remote candidates, the checklist, the nominated
/// pair and the direct-TCP path of NortaRel's modified SIPSorcery.
/// </summary>
public class RtpIceChannel : RTPChannel
{
    private readonly object _sync = new();
    private readonly List<RTCIceCandidate> _remoteCandidates = new();
    private readonly List<ChecklistEntry> _checklist = new();
    private long _nextTcpTraversalWindow;

    /// <summary>Local candidates gathered so far.</summary>
    public List<RTCIceCandidate> Candidates { get; } = new();

    /// <summary>Remote candidates received, as a snapshot.</summary>
    public IReadOnlyList<RTCIceCandidate> RemoteCandidates
    {
        get { lock (_sync) return _remoteCandidates.ToArray(); }
    }

    /// <summary>The candidate pairs of the checklist, as a snapshot.</summary>
    public IReadOnlyList<ChecklistEntry> Checklist
    {
        get { lock (_sync) return _checklist.ToArray(); }
    }

    /// <summary>The pair ICE selected, or null before nomination (always, here: no check is sent).</summary>
    public ChecklistEntry? NominatedEntry { get; }

    public RTCIceGatheringState IceGatheringState { get; private set; } = RTCIceGatheringState.@new;

    public RTCIceConnectionState IceConnectionState { get; private set; } = RTCIceConnectionState.@new;

    /// <summary>Local port of the direct-TCP listener; 0 while none is bound.</summary>
    public int DirectTcpPort { get; }

    /// <summary>Bytes queued on the direct-TCP path, priority traffic included.</summary>
    public long DirectTcpQueuedBytes { get; }

    /// <summary>Bytes of priority (non-media) traffic among <see cref="DirectTcpQueuedBytes"/>.</summary>
    public long DirectTcpPriorityQueuedBytes { get; }

    /// <summary>Age in ms of the oldest queued direct-TCP packet; 0 when the queue is empty.</summary>
    public double DirectTcpQueueAgeMs { get; }

    public long DirectTcpDroppedPackets { get; }

    public long DirectTcpSendFailures { get; }

    /// <summary>TCP pairs nominated early, inside a TCP traversal window.</summary>
    public int DirectTcpFastNominations { get; }

    /// <summary>Raised on each gathering state change.</summary>
    internal event Action<RTCIceGatheringState>? OnIceGatheringStateChange;

    /// <summary>Raised on each connection state change.</summary>
    internal event Action<RTCIceConnectionState>? OnIceConnectionStateChange;

    /// <summary>
    /// Starts gathering. With no interface bound there is nothing to gather on, so gathering goes
    /// straight to complete with no local candidate.
    /// </summary>
    internal void StartGathering()
    {
        if (IceGatheringState != RTCIceGatheringState.@new)
            return;
        SetGatheringState(RTCIceGatheringState.gathering);
        SetGatheringState(RTCIceGatheringState.complete);
    }

    /// <summary>Adds a remote candidate and pairs it with each local candidate of the same transport and family.</summary>
    internal void AddRemoteCandidate(RTCIceCandidate remote, bool controlling)
    {
        lock (_sync)
        {
            _remoteCandidates.Add(remote);
            foreach (var local in Candidates)
            {
                if (local.protocol != remote.protocol)
                    continue;
                if (System.Net.IPAddress.TryParse(local.address, out var l) &&
                    System.Net.IPAddress.TryParse(remote.address, out var r) &&
                    l.AddressFamily != r.AddressFamily)
                    continue;
                _checklist.Add(new ChecklistEntry(local, remote, controlling) { State = ChecklistEntryState.Waiting });
            }
            _checklist.Sort((a, b) => b.Priority.CompareTo(a.Priority));
        }
    }

    /// <summary>Forgets the remote candidates and the checklist for an ICE restart.</summary>
    internal void Restart()
    {
        lock (_sync)
        {
            _remoteCandidates.Clear();
            _checklist.Clear();
        }
    }

    internal void Close() => SetConnectionState(RTCIceConnectionState.closed);

    /// <summary>
    /// Opens a TCP traversal window, during which ICE may nominate a TCP pair as soon as it
    /// succeeds, and returns its token for <see cref="X_EndTcpTraversalWindow"/>. No checks run
    /// here, so the window changes nothing.
    /// </summary>
    public long X_BeginTcpTraversalWindow() => Interlocked.Increment(ref _nextTcpTraversalWindow);

    /// <summary>
    /// Closes the window <paramref name="token"/> names, at once or after <paramref name="graceMs"/>
    /// so ICE can still pick up a TCP path a punch just opened. No checks run here: nothing to do.
    /// </summary>
    public void X_EndTcpTraversalWindow(long token, int graceMs)
    {
    }

    /// <summary>
    /// Tells ICE the application saw traffic over the nominated path, so it stops probing others.
    /// No path is nominated here: nothing to do.
    /// </summary>
    public void X_ConfirmDirectPath()
    {
    }

    private void SetGatheringState(RTCIceGatheringState state)
    {
        if (IceGatheringState == state)
            return;
        IceGatheringState = state;
        OnIceGatheringStateChange?.Invoke(state);
    }

    private void SetConnectionState(RTCIceConnectionState state)
    {
        if (IceConnectionState == state)
            return;
        IceConnectionState = state;
        OnIceConnectionStateChange?.Invoke(state);
    }
}
