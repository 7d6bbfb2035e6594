using System.Collections.Concurrent;
using NortaRel.Core;

namespace NortaRel.Services;

/// <summary>
/// The members only the viewer reads or calls: receive statistics, the connection path label,
/// playback volume, the one-at-a-time upload lease, the described transport profile of the
/// session and the coordinated transport recovery after a network change.
/// </summary>
internal sealed partial class PeerService
{
    /// <summary>Described profiles remembered per remote, so a later session can start from one.</summary>
    private static readonly ConcurrentDictionary<string, string> s_describedTransportByRemote = new(StringComparer.Ordinal);

    private float _audioPlaybackVolume = 1.0f;
    private int _fileUploadLeaseHeld;
    private string? _describedTransportProfileJson;
    private int _hostTransportFallbackOrdinal;

    // ── Receive statistics ─────────────────────────────────────────────────

    /// <summary>True when this session's video receive path was set up with RFC 4588 RTX.</summary>
    public bool VideoRtxConfigured => Volatile.Read(ref _rtxReceiveBridge) is not null;

    /// <summary>
    /// The host's pipeline diagnostics for a received frame. The entry is left in place: finalized
    /// frames stay known so a late packet for one is still counted, and the table trims itself.
    /// </summary>
    public bool TryTakeReceivedVideoFrameDiagnostics(uint rtpTimestamp, out VideoFramePipelineDiagnostics diagnostics)
        => _completedRxVideoFrames.TryGetValue(rtpTimestamp, out diagnostics!);

    /// <summary>
    /// The connection path for the status bar: TCP, UDP on the LAN, UDP through STUN, or direct
    /// UDP, from the nominated candidate pair.
    /// </summary>
    public string DisplayConnectionPath
    {
        get
        {
            if (!IsTransportConnected)
                return Strings.Get("PathDisconnected");
            var path = GetActiveIcePath();
            var protocol = path?.Protocol ?? GetActiveIceProtocol();
            if (string.Equals(protocol, "tcp", StringComparison.OrdinalIgnoreCase))
                return Strings.Get("PathP2PTcpDirect");
            if (!string.Equals(protocol, "udp", StringComparison.OrdinalIgnoreCase))
                return Strings.Get("PathP2PDirect");
            if (string.Equals(path?.RemoteType, "host", StringComparison.OrdinalIgnoreCase))
                return Strings.Get("PathP2PUdpLan");
            if (path?.RemoteType is "srflx" or "prflx" || path?.LocalType is "srflx" or "prflx")
                return Strings.Get("PathP2PUdpStun");
            return Strings.Get("PathP2PUdpDirect");
        }
    }

    /// <summary>The route-history context of this session: local network and the remote's address.</summary>
    public string TransportHistoryContext => NetworkChangeWatcher.GetTransportContext(_lastRemote);

    // ── Audio ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Playback volume (0–1). It is kept here and applied to the playback device that is running.
    /// </summary>
    public float AudioPlaybackVolume
    {
        get => Volatile.Read(ref _audioPlaybackVolume);
        set
        {
            Volatile.Write(ref _audioPlaybackVolume, value);
            lock (_audioLifecycleLock)
            {
                var playback = _audioPlaybackRecovery?.Current;
                if (playback != null) playback.Volume = value;
            }
        }
    }

    // ── File upload ────────────────────────────────────────────────────────

    /// <summary>
    /// One upload at a time: a lease while none is held, else null. The lease marks a file
    /// transfer busy until it is disposed.
    /// </summary>
    public IDisposable? TryAcquireFileUploadLease()
    {
        if (Interlocked.CompareExchange(ref _fileUploadLeaseHeld, 1, 0) != 0)
            return null;
        NotifyFileTransferBusy(true);
        return new FileUploadLease(this);
    }

    private sealed class FileUploadLease : IDisposable
    {
        private PeerService? _owner;
        public FileUploadLease(PeerService owner) => _owner = owner;

        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            owner.NotifyFileTransferBusy(false);
            Volatile.Write(ref owner._fileUploadLeaseHeld, 0);
        }
    }

    // ── Described transport ────────────────────────────────────────────────

    /// <summary>The remote's id, under which its described transport is remembered.</summary>
    public string RemoteSessionId => RemoteProfileKey ?? string.Empty;

    /// <summary>The described transport profile (its routes by family) of this session; null when none.</summary>
    public string? DescribedTransportProfileJson => Volatile.Read(ref _describedTransportProfileJson);

    /// <summary>How many described-transport fallbacks the host has been through.</summary>
    public int HostTransportFallbackOrdinal => Volatile.Read(ref _hostTransportFallbackOrdinal);

    /// <summary>Replaces the described profile (null clears it) and remembers it for the remote.</summary>
    public void SetDescribedTransportProfile(string? profileJson)
    {
        Volatile.Write(ref _describedTransportProfileJson, profileJson);
        var remote = RemoteSessionId;
        if (remote.Length > 0 && profileJson is not null)
            s_describedTransportByRemote[remote] = profileJson;
        Log($"Described transport: {(profileJson is null ? "cleared" : DescribedTransportPolicy.DescribeRouteFamilies(profileJson))}");
    }

    /// <summary>
    /// A new session starts from the profile remembered for its remote, if one is; true when one
    /// was taken.
    /// </summary>
    public bool RestoreRememberedDescribedTransport()
    {
        var remote = RemoteSessionId;
        if (remote.Length == 0 || !s_describedTransportByRemote.TryGetValue(remote, out var profileJson))
            return false;
        SetDescribedTransportProfile(profileJson);
        return true;
    }

    /// <summary>Forgets the profile remembered for a remote, so its next session does not reuse it.</summary>
    public void RemoveRendezvousDescribedTransport(string remoteId)
    {
        if (!string.IsNullOrEmpty(remoteId))
            s_describedTransportByRemote.TryRemove(remoteId, out _);
    }

    /// <summary>Moves past the route being left: the ordinal becomes one more than it was.</summary>
    public void AccumulateTransportFallbackOrdinal(int previousOrdinal)
        => Volatile.Write(ref _hostTransportFallbackOrdinal, Math.Max(0, previousOrdinal) + 1);

    // ── Network change ─────────────────────────────────────────────────────

    /// <summary>
    /// After a network change: revalidates the route (ICE restart or a request to the peer for
    /// one), bounded by the route-migration timeout, while <paramref name="stillCurrent"/> holds.
    /// </summary>
    public async Task RecoverTransportCoordinatedAsync(
        string reason,
        long transitionId,
        long changeTick,
        Func<bool> stillCurrent)
    {
        if (!stillCurrent()) return;
        ReportConnectionRecovery("transport_recovery_start", $"reason={reason} transition_id={transitionId}");
        bool migrated = false;
        try
        {
            using var timeout = new CancellationTokenSource(RouteMigrationTimeoutMs);
            migrated = await CoordinateNetworkRouteMigrationAsync(reason, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        ReportConnectionRecovery(
            "transport_recovery_result",
            $"reason={reason} transition_id={transitionId} migrated={(migrated ? 1 : 0)} " +
            $"elapsed_ms={Math.Max(0, Environment.TickCount64 - changeTick)} current={(stillCurrent() ? 1 : 0)}");
    }
}
