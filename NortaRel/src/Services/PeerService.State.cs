using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media.Audio;
using NortaRel.Media.Rtp;
using NortaRel.Network.Nat;
using NortaRel.Network.Signaling;

namespace NortaRel.Services;

/// <summary>
/// The state every PeerService piece shares: fields, labels and constants, events, the log and
/// the lifetime of the service.
/// </summary>
internal sealed partial class PeerService : IDisposable, IPingTransport
{
    // ── Data-channel labels and timing constants ──────────────────────────
    internal const string ControlDataChannelLabel = "control";
    /// <summary>
    /// Input moves get their own channel, kept apart from the higher-priority input channel.
    /// </summary>
    internal const string InputMoveDataChannelLabel = "input-move";
    internal const string InputHighDataChannelLabel = "input-high";
    internal const string FileDataChannelLabel = "file";
    /// <summary>Liveness probe sent on the control channel; the peer answers with <see cref="KeepalivePong"/>.</summary>
    internal const string KeepalivePing = "{\"type\":\"keepalive\"}";
    internal const string KeepalivePong = "{\"type\":\"keepalive_ack\"}";
    /// <summary>How long a disconnected PC may stay so before recovery starts.</summary>
    internal const int DisconnectedGraceMs = 5000;
    /// <summary>
    /// Also added to the ICE restart timeout to form RouteMigrationTimeoutMs.
    /// </summary>
    internal const int InputWatchdogIntervalMs = 3000;
    internal const int InputWatchdogMaxRestarts = 3;
    /// <summary>Longest a keyframe's packets may wait to be sent: the keyframe encode deadline.</summary>
    internal const int KeyframePacketTtlMs = FrameDeadlinePolicy.EncodedKeyframeDeadlineMs;
    /// <summary>
    /// Sizes the fixed sent-NAL diagnostic array; its write index moves through it.
    /// </summary>
    private const int SentNalDiagnosticCapacity = 1024;
    /// <summary>
    /// Sizes the fixed per-frame sender diagnostic array.
    /// </summary>
    private const int TxFrameDiagnosticCapacity = 256;
    private const int RxFrameStatePoolCapacity = 64;

    private static void Log(string msg) => LogHelper.Write(LogHelper.GetPath("peer-debug.log"), msg);

    public PeerService()
    {
        // The restart offer and answer travel on the control channel like any other message.
        RegisterMessageHandler("ice_restart_offer", root => HandleIceRestartMessage(root, isOffer: true));
        // Handlers match the message type exactly and case-sensitively, since the map uses the
        // ordinal comparer.
        RegisterMessageHandler("ice_restart_answer", root => HandleIceRestartMessage(root, isOffer: false));
    }

    // ── Events ─────────────────────────────────────────────────────────────
    public event Action? PeerDisconnected;
    /// <summary>A reconstructed frame in a pooled buffer: buffer, length, RTP timestamp.</summary>
    public event Action<byte[], int, uint>? VideoFrameReceived;
    public event Action<byte[]>? AudioPacketReceived;
    public event Action<IceRestartOutcome>? IceRestartCompleted;
    public event Action? KeyframeRequested;
    /// <summary>RTT in ms (-1 when unknown), loss fraction, jitter in ms.</summary>
    public event Action<double, double, double>? RtcpReportReceived;
    public event Action<NortaRel.Network.Congestion.TwccProcessResult>? TwccFeedbackProcessed;
    public event Action<double>? LossReportReceived;
    /// <summary>Binary data-channel messages (file chunks).</summary>
    public event Action<byte[]>? DataReceived;

    // ── Connection and channels ────────────────────────────────────────────
    private RTCPeerConnection? _pc;
    private RTCDataChannel? _channel;
    private RTCDataChannel? _inputMoveChannel;
    private RTCDataChannel? _inputHighChannel;
    private RTCDataChannel? _fileChannel;
    /// <summary>
    /// Read through CurrentSessionEpoch; RemoteReportHandler keeps the value its PC was wired with.
    /// </summary>
    private int _sessionEpoch;
    /// <summary>
    /// IsRecoverableDisconnect is false until a connection has existed at least once.
    /// </summary>
    private volatile bool _hasBeenConnected;
    private bool _isOffererRole;
    /// <summary>
    /// Once set, IsRecoverableDisconnect is false.
    /// </summary>
    private int _disconnectFired;
    /// <summary>
    /// Set in Dispose so disconnect callbacks stay silent during teardown.
    /// </summary>
    private int _suppressDisconnectCallbacks;
    /// <summary>
    /// An int so Dispose can claim it with Interlocked.Exchange.
    /// </summary>
    private int _disposed;
    private ConnectionAttemptTrace? _activeConnectionTrace;
    private PeerInfo? _lastRemote;
    private TaskCompletionSource<string>? _iceTerminalTcs;
    private bool _fileDcEverOpened;
    private int _channelOpened;
    private int _dataChannelRestartAttempts;
    private int _dataChannelRestartQueued;
    /// <summary>
    /// Several handlers may be registered for one message type, hence a list per key.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Action<System.Text.Json.JsonElement>>> _messageHandlers = new(StringComparer.Ordinal);
    private long _controlMsgs, _inputMoveMsgs, _inputHighMsgs, _fileMsgs, _staleEpochDrops, _staleChannelCloses;

    // ── Signaling, trickle and NAT ─────────────────────────────────────────
    private CancellationTokenSource? _trickleCts;
    private PendingIceCandidateQueue? _pendingIce;
    private NatPortMapping.Result? _natMapping;
    private NatPortMapping.Result? _tcpNatMapping;
    private NatPortMapping.Result? _tcpPunchNatMapping;
    private int _natMappedLocalPort;
    private int _tcpNatMappedLocalPort;
    private int _tcpPunchNatMappedLocalPort;
    private IPAddress[] _preferredLocalIPv4 = Array.Empty<IPAddress>();
    private TcpPunchIpv4Route _tcpPunchIpv4Route = TcpPunchIpv4Route.Automatic;
    /// <summary>
    /// Default budget for the first candidate-gathering pass.
    /// </summary>
    private int _initialGatheringBudgetMs = 600;
    private bool _sameLanFastPath;
    private string _lastPathSelectionSummary = string.Empty;
    private int _tcpPunchFallbackDelayMs;
    private Task? _tcpPunchTask;
    private CancellationTokenSource? _udpPunchCts;
    private string _lastTcpPunchReason = string.Empty;
    private int _lastTcpPunchElapsedMs;
    private int _lastTcpPunchLocalPort;
    private int _lastTcpPunchPeerPort;
    private int _lastTcpPunchPublicPort;
    private int _lastTcpPunchRegisterMs;
    private int _lastTcpPunchPlanMs;
    private int _lastTcpPunchSyncMs;
    private int _lastTcpPunchSocketMs;
    private int _lastTcpPunchAttempt;
    private string _lastTcpPunchMode = string.Empty;
    private long _tcpPunchSuccesses;
    private long _tcpPunchAttempts;
    private readonly object _punchModeHistoryGate = new();
    private int _punchModeRecordedEpoch;

    // ── Liveness, timing and RTT ───────────────────────────────────────────
    private long _lastInboundRtpTicks;
    private long _lastInboundDataTicks;
    private long _lastPongTicks;
    private long _lastProbeSentTicks;
    private long _iceConnectedAtTicks;
    private long _attemptStartedTickMs;
    private long _iceConnectedTickMs;
    private long _peerConnectedTickMs;
    private long _controlChannelOpenedTickMs;
    private long _firstVideoRtpTickMs;
    /// <summary>
    /// Doubles kept as raw bits so Interlocked can read and write them atomically; -1 means
    /// unknown.
    /// </summary>
    private long _controlRttBits = BitConverter.DoubleToInt64Bits(-1.0);
    private long _minimumControlRttBits = BitConverter.DoubleToInt64Bits(-1.0);
    private long _mediaRttBits = BitConverter.DoubleToInt64Bits(-1.0);
    private Timer? _keepalive;
    private Timer? _statsTimer;
    private Timer? _inputWatchdog;
    private int _inputWatchdogStrikes;

    // ── ICE restart and route migration ────────────────────────────────────
    private TaskCompletionSource<bool>? _iceRestartConnectedTcs;
    private TaskCompletionSource<IceRestartOutcome>? _routeMigrationOutcomeTcs;
    /// <summary>
    /// Created with the service, not per connection; Dispose cancels it and then disposes it.
    /// </summary>
    private CancellationTokenSource? _iceRestartLifetimeCts = new();
    private string _lastIceRestartReason = string.Empty;
    private int _lastIceRestartElapsedMs;
    /// <summary>
    /// Nonzero keeps IsRecoverableDisconnect true while a restart runs.
    /// </summary>
    private int _iceRestartInProgress;
    private int _iceRestartGeneration;
    private long _iceRestartAttempts;
    private long _iceRestartSuccesses;
    private readonly object _nominatedIcePathLock = new();
    private NominatedIcePathSnapshot? _lastNominatedIcePath;
    private string _traceLastNominatedPath = string.Empty;
    private int _traceFirstVideoPacketAccepted;
    private int _traceFirstVideoFrameReceived;
    private int _traceFirstVideoFrameSent;
    private int _traceFirstControlChannelOpened;
    private int _traceFirstRenderedAck;
    private int _videoHasBeenPresented;

    // ── Media: tracks, pacer, TWCC, RTX, NACK ──────────────────────────────
    private MediaStreamTrack? _videoTrack;
    private MediaStreamTrack? _audioTrack;
    private SIPSorcery.Media.AudioEncoder? _audioEncoder;
    private RtpPacer? _pacer;
    private readonly object _twccLock = new();
    private TransportWideCCExtension? _twccExtension;
    /// <summary>Header-extension id the video track offers for TWCC (see AddVideoTrack).</summary>
    private readonly int _twccExtId = 5;
    private int _twccSeqNum;
    private NortaRel.Network.Congestion.TwccFeedbackGenerator? _twccGenerator;
    private Timer? _twccFeedbackTimer;
    internal NortaRel.Network.Congestion.TwccFeedbackProcessor TwccProcessor { get; } = new();
    private long _videoCongestionWindowBytes;
    private readonly RtxBuffer _rtxBuffer = new(RtpPayloadPool.Shared);
    private readonly NackSender _nackSender = new();
    private readonly AdaptiveReorderDelayController _reorderDelayController = new();
    private long _lastReorderAdjustmentTick;
    private long _lastObservedNackGaps;
    private NortaRel.Network.Transport.Rfc4588RtxBridge? _rtxReceiveBridge;
    private int _remoteSupportsRtx;
    private readonly object _rtxIdentityLock = new();
    private bool _rtxSeqInit;
    private ushort _rtxSeqNum;
    private uint _rtxSsrc;
    private int _sessionVideoFallbackMask;
    private int _videoReorderDelayMs;
    private uint _recvVideoSsrc;
    private int _pendingPliUntilSsrc;

    // ── Video send ─────────────────────────────────────────────────────────
    private readonly object _videoSendLock = new();
    private bool _txSeqInit;
    private ushort _txSeqNum;
    private uint _txTimestamp;
    private long _lastFrameTicks;
    private long _frameSendCount;
    private long _videoRtpPacketsSent;
    private long _videoRtpBytesSent;
    private long _videoRtxPacketsSent;
    private uint _lastVideoFrameQueuedTimestamp;
    private uint _lastVideoPacketSentTimestamp;
    private uint _lastVideoMarkerSentTimestamp;
    private uint _lastVideoSendFailureTimestamp;
    private long _lastVideoFrameQueuedTickMs;
    private long _lastVideoPacketSentTickMs;
    private long _lastVideoMarkerSentTickMs;
    private long _lastVideoSendFailureTickMs;
    private int _videoTransportFailurePending;
    private int _videoBackpressureDropPending;
    private long _videoFramesDroppedBeforePacketization;
    private long _videoDeadlineDrops;
    private long _videoCapacityDrops;
    private long _videoPacketTtlDrops;
    private long _videoAtomicRejectDrops;
    private int _lastVideoAtomicRejectReason;
    private int _lastVideoDropReasonCode;
    private int _lastVideoDropPacketCount;
    private long _lastVideoDropAgeUs;
    private int _lastVideoDropWasKeyframe;
    private long _txIncompleteFrames;
    private long _audioFramesSent;
    private readonly FrameLatencyTracker _frameLatencyTracker = new();
    private readonly TelemetryDistribution _captureToRenderLatency = new();
    /// <summary>
    /// Fixed size; entries are written at _sentNalDiagnosticWrite.
    /// </summary>
    private readonly SentNalDiagnostic[] _sentNalDiagnostics = new SentNalDiagnostic[SentNalDiagnosticCapacity];
    private int _sentNalDiagnosticWrite;
    /// <summary>
    /// Fixed size; entries are written at _sentFrameDiagnosticWrite.
    /// </summary>
    private readonly VideoFrameSenderDiagnostics[] _sentFrameDiagnostics = new VideoFrameSenderDiagnostics[TxFrameDiagnosticCapacity];
    private int _sentFrameDiagnosticWrite;

    // ── Video receive diagnostics ──────────────────────────────────────────
    private long _recvCount;
    private long _rtpPktCount;
    private long _videoFramesReceived;
    private uint _lastVideoRtpReceivedTimestamp;
    private uint _lastVideoFrameReceivedTimestamp;
    private long _lastVideoRtpReceivedTickMs;
    private long _lastVideoFrameReceivedTickMs;
    private readonly ConcurrentDictionary<uint, RxFramePipelineState> _rxVideoFrames = new();
    private readonly ConcurrentDictionary<uint, VideoFramePipelineDiagnostics> _completedRxVideoFrames = new();
    private readonly ConcurrentDictionary<uint, ReceivedFrameGapDetails> _completedRxGapDetails = new();
    private readonly ConcurrentBag<RxFramePipelineState> _rxFrameStatePool = new();
    private readonly RtpSequenceContinuityTracker _deliveredSequenceContinuity = new();
    private readonly CompletedFrameContinuityTracker _completedFrameContinuity = new();
    private long _rxLateAfterFinalize;
    private long _rxGapEvents;
    private long _rxSecurityRejectTotal;
    private long _rxMissingEstimatedTotal;
    private long _rxOutOfOrderTotal;
    private long _rxMarkerAnomaliesTotal;
    private long _lastRxMarkerAnomalyTick;
    private long _rxReorderDroppedTotal;
    private long _rxAbandonedFramesTotal;
    private long _lastRxAbandonedFrameTick;
    private long _rxDiagnosticsCleanupTick;

    // ── Audio and file transfer ────────────────────────────────────────────
    private readonly object _audioLifecycleLock = new();
    private bool _micMuted;
    private RecoveringAudioDevice<IAudioSource>? _audioCaptureRecovery;
    private RecoveringAudioDevice<AudioPlaybackService>? _audioPlaybackRecovery;
    private int _fileTransferBusyCount;
    private long _fileTransferQosEvaluations;
    private long _fileTransferQosYieldDecisions;

    // ── Settings the windows give before connecting ────────────────────────
    /// <summary>Stable key of the remote peer (its ID); histories are kept under it.</summary>
    public string? RemoteProfileKey { get; set; }
    /// <summary>The directory's connection id and generation of the invite this host answers.</summary>
    public string ConnectionLogUuid { get; set; } = string.Empty;
    public int ConnectionLogGeneration { get; set; }
    public bool EnableDedicatedInputMoveChannel { get; set; } = true;
    public bool EnableDedicatedFileChannel { get; set; } = true;
    public bool PreferTcpTransport { get; set; }
    public bool UseCalmIcePacing { get; set; }
    /// <summary>"ipv4", "ipv6" or empty for no family preference.</summary>
    public string PreferredTransportFamily { get; set; } = string.Empty;
    public int AdaptiveTcpFallbackDelayMs
    {
        get => Volatile.Read(ref _tcpPunchFallbackDelayMs);
        // Negative delays are stored as 0.
        set => Volatile.Write(ref _tcpPunchFallbackDelayMs, Math.Max(0, value));
    }
    public int TcpPunchAttemptOffset { get; set; }
    /// <summary>
    /// An offset of 2 makes the next attempt number 3.
    /// </summary>
    public int NextTcpPunchAttempt => TcpPunchAttemptOffset + 1;

    // ── State the windows and services read ────────────────────────────────
    public int CurrentSessionEpoch => Volatile.Read(ref _sessionEpoch);
    /// <summary>Per-service telemetry id; anomaly bundles of one session share it.</summary>
    public string TelemetrySessionId { get; } = Guid.NewGuid().ToString("N");
    public string LastDisconnectReason { get; private set; } = string.Empty;
    public bool SignalingLicenseDenied { get; private set; }
    public int LastSignalingHttpStatus { get; private set; }
    public IPEndPoint? PublicEndpoint { get; private set; }
    /// <summary>
    /// Only an IPv4 endpoint is reported here; an IPv6 one yields empty and is kept in
    /// PublicEndpointV6.
    /// </summary>
    public string PublicEndpointV4 => PublicEndpoint is { AddressFamily: System.Net.Sockets.AddressFamily.InterNetwork } ep ? ep.ToString() : string.Empty;
    public string PublicEndpointV6 { get; private set; } = string.Empty;
    public string StickyPortResult { get; private set; } = "none";
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;
    internal bool TransportFallbackActive =>
        (Volatile.Read(ref _sessionVideoFallbackMask) & (int)SessionVideoFallbackComponents.Transport) != 0;
    /// <summary>
    /// Needs all three: the remote's RTX support, the policy flag, and no transport fallback.
    /// </summary>
    internal bool RtxRetransmissionEnabled =>
        Volatile.Read(ref _remoteSupportsRtx) != 0 && SafeVideoFeaturePolicy.RtxEnabled && !TransportFallbackActive;
    public bool VideoRtxActive => RtxRetransmissionEnabled;
    public bool AdaptiveReorderActive => SafeVideoFeaturePolicy.AdaptiveReorderEnabled && !TransportFallbackActive;
    /// <summary>The reorder (jitter) buffer the video stream was last given.</summary>
    public int VideoReorderDelayMs => Volatile.Read(ref _videoReorderDelayMs);
    /// <summary>Transport fallback turns the frame deadlines off (see EnterSessionVideoFallback).</summary>
    public bool VideoFrameDeadlinesActive => SafeVideoFeaturePolicy.FrameDeadlinesEnabled && !TransportFallbackActive;
    public SessionVideoFallbackComponents SessionVideoFallbackMask =>
        (SessionVideoFallbackComponents)Volatile.Read(ref _sessionVideoFallbackMask);
    /// <summary>
    /// Any fallback bit set counts as safe mode.
    /// </summary>
    public bool SessionSafeVideoModeActive => Volatile.Read(ref _sessionVideoFallbackMask) != 0;
    public bool IceRestartInProgress => Volatile.Read(ref _iceRestartInProgress) != 0;
    public long IceRestartAttempts => Interlocked.Read(ref _iceRestartAttempts);
    public long IceRestartSuccesses => Interlocked.Read(ref _iceRestartSuccesses);
    public int LastIceRestartElapsedMs => Volatile.Read(ref _lastIceRestartElapsedMs);
    internal int CurrentIceRestartTimeoutMs => IceRestartTimeoutPolicy.TimeoutMsFor(ConnectionTiming.IceConnectedMs);
    /// <summary>
    /// ICE restart timeout plus the 3000 ms watchdog interval; a 6000 ms restart timeout gives
    /// 9000.
    /// </summary>
    public int RouteMigrationTimeoutMs => CurrentIceRestartTimeoutMs + InputWatchdogIntervalMs;
    public uint ReceivedVideoSsrc => _recvVideoSsrc;
    public long TcpPunchSuccesses => Interlocked.Read(ref _tcpPunchSuccesses);
    public long TcpPunchAttempts => Interlocked.Read(ref _tcpPunchAttempts);
    /// <summary>
    /// Reports empty rather than null.
    /// </summary>
    public string LastTcpPunchReason => Volatile.Read(ref _lastTcpPunchReason) ?? string.Empty;
    public int LastTcpPunchAttempt => Volatile.Read(ref _lastTcpPunchAttempt);
    public int LastTcpPunchElapsedMs => Volatile.Read(ref _lastTcpPunchElapsedMs);
    public int LastTcpPunchLocalPort => Volatile.Read(ref _lastTcpPunchLocalPort);
    public int LastTcpPunchPeerPort => Volatile.Read(ref _lastTcpPunchPeerPort);
    public int LastTcpPunchPublicPort => Volatile.Read(ref _lastTcpPunchPublicPort);
    public int LastTcpPunchRegisterMs => Volatile.Read(ref _lastTcpPunchRegisterMs);
    public int LastTcpPunchPlanMs => Volatile.Read(ref _lastTcpPunchPlanMs);
    public int LastTcpPunchSyncMs => Volatile.Read(ref _lastTcpPunchSyncMs);
    public int LastTcpPunchSocketMs => Volatile.Read(ref _lastTcpPunchSocketMs);
    /// <summary>Nonzero when the punch plan came from a route the server declared stale.</summary>
    public int LastTcpPunchOrigin { get; private set; }
    public long TxIncompleteFrames => Interlocked.Read(ref _txIncompleteFrames);
    public long RxSecurityRejectTotal => Interlocked.Read(ref _rxSecurityRejectTotal);
    public long RxMissingEstimatedTotal => Interlocked.Read(ref _rxMissingEstimatedTotal);
    public long RxOutOfOrderTotal => Interlocked.Read(ref _rxOutOfOrderTotal);
    public long RxMarkerAnomaliesTotal => Interlocked.Read(ref _rxMarkerAnomaliesTotal);
    public long RxReorderDroppedTotal => Interlocked.Read(ref _rxReorderDroppedTotal);
    public long RxAbandonedFramesTotal => Interlocked.Read(ref _rxAbandonedFramesTotal);
    public long LastRxAbandonedFrameTick => Interlocked.Read(ref _lastRxAbandonedFrameTick);
    public long LastRxMarkerAnomalyTick => Interlocked.Read(ref _lastRxMarkerAnomalyTick);
    /// <summary>
    /// The NackSender counters are read atomically because they are 64-bit.
    /// </summary>
    public long RxNackRequestsTotal => Interlocked.Read(ref _nackSender.TotalNacksSent);
    public long RxNackRecoveredTotal => Interlocked.Read(ref _nackSender.TotalRecovered);
    public int RxNackPendingPackets => _nackSender.MissingCount;
    /// <summary>
    /// "none" when there is no peer connection.
    /// </summary>
    public string GetIceConnectionState() => _pc?.iceConnectionState.ToString() ?? "none";
    /// <summary>
    /// Null while no capture device is held.
    /// </summary>
    internal AudioCaptureTelemetrySnapshot? AudioCaptureTelemetry => AudioCapture?.GetTelemetrySnapshot();
    internal AudioPlaybackTelemetrySnapshot? AudioPlaybackTelemetry => _audioPlaybackRecovery?.Current?.GetTelemetrySnapshot();
    private IAudioSource? AudioCapture => _audioCaptureRecovery?.Current;

    /// <summary>The PC is connected and the control channel is open.</summary>
    public bool IsEstablished =>
        _pc?.connectionState == RTCPeerConnectionState.connected
        && _channel?.readyState == RTCDataChannelState.open;

    /// <summary>The PC is connected, whether or not the control channel is open.</summary>
    public bool IsTransportConnected => _pc?.connectionState == RTCPeerConnectionState.connected;

    /// <summary>
    /// ICE reports a transient disconnect, or an ICE restart is running: the session may still
    /// come back without a new connection.
    /// </summary>
    public bool IsRecoverableDisconnect =>
        _hasBeenConnected
        && Volatile.Read(ref _disconnectFired) == 0
        && (_pc?.connectionState == RTCPeerConnectionState.disconnected || IceRestartInProgress);

    /// <summary>"none" without a connected path, else "p2p-" plus the nominated protocol.</summary>
    public string ConnectionType =>
        IsTransportConnected ? "p2p-" + (GetActiveIceProtocol() ?? "unknown") : "none";

    public ConnectionTimingSnapshot ConnectionTiming
    {
        get
        {
            // Each milestone is its elapsed time from the attempt start, or 0 when not reached.
            var start = Interlocked.Read(ref _attemptStartedTickMs);
            // 0 when either stamp is missing; a milestone stamped before the start clamps to 0.
            static long Since(long start, long tick) => start <= 0 || tick <= 0 ? 0 : Math.Max(0, tick - start);
            // First value: time since the attempt started, e.g. start 10000 and now 10350 give
            // 350; later values are measured against the same start.
            return new ConnectionTimingSnapshot(
                start <= 0 ? 0 : Math.Max(0, Environment.TickCount64 - start),
                Since(start, Interlocked.Read(ref _iceConnectedTickMs)),
                Since(start, Interlocked.Read(ref _peerConnectedTickMs)),
                Since(start, Interlocked.Read(ref _controlChannelOpenedTickMs)),
                Since(start, Interlocked.Read(ref _firstVideoRtpTickMs)));
        }
    }

    public TransportLivenessSnapshot GetTransportLivenessSnapshot()
    {
        // Ages are measured from one reading so they are consistent with each other.
        var now = Stopwatch.GetTimestamp();
        // Stopwatch ticks to ms; a tick never stamped reports -1.
        long Age(long ticks) => ticks <= 0 ? -1 : Math.Max(0, (now - ticks) * 1000 / Stopwatch.Frequency);
        return new TransportLivenessSnapshot(
            Age(Interlocked.Read(ref _lastInboundRtpTicks)),
            Age(Interlocked.Read(ref _lastInboundDataTicks)),
            Age(Interlocked.Read(ref _lastPongTicks)),
            Age(Interlocked.Read(ref _lastProbeSentTicks)),
            _channel?.readyState == RTCDataChannelState.open);
    }

    /// <summary>
    /// Builds a whole snapshot to return one of its values.
    /// </summary>
    public long InboundDataAgeMs => GetTransportLivenessSnapshot().InboundDataAgeMs;

    // ── RTT ────────────────────────────────────────────────────────────────
    /// <summary>
    /// Control-channel RTT from ping/pong when known, else the RTCP media RTT, else -1.
    /// </summary>
    public double RttMs
    {
        get
        {
            var control = BitConverter.Int64BitsToDouble(Interlocked.Read(ref _controlRttBits));
            // The control RTT wins once any non-negative value has been stored.
            if (control >= 0) return control;
            // Still -1 when neither RTT has been measured.
            return BitConverter.Int64BitsToDouble(Interlocked.Read(ref _mediaRttBits));
        }
    }

    public void UpdateControlRtt(double rttMs)
    {
        // Negative and NaN samples are ignored, so the last known value stays and -1 is never
        // written back.
        if (rttMs < 0 || double.IsNaN(rttMs)) return;
        Interlocked.Exchange(ref _controlRttBits, BitConverter.DoubleToInt64Bits(rttMs));
    }

    private void UpdateMediaRtt(double rttMs)
    {
        if (rttMs < 0 || double.IsNaN(rttMs)) return;
        Interlocked.Exchange(ref _mediaRttBits, BitConverter.DoubleToInt64Bits(rttMs));
    }

    // ── Direct TCP path statistics (from the ICE channel) ──────────────────
    public long DirectTcpQueuedBytes => SafeChannelRead(c => c.DirectTcpQueuedBytes);
    public long DirectTcpPriorityQueuedBytes => SafeChannelRead(c => c.DirectTcpPriorityQueuedBytes);
    public double DirectTcpQueueAgeMs => SafeChannelRead(c => c.DirectTcpQueueAgeMs);
    public long DirectTcpSendFailures => SafeChannelRead(c => c.DirectTcpSendFailures);
    public long DirectTcpDroppedPackets => SafeChannelRead(c => c.DirectTcpDroppedPackets);
    public long DirectTcpFastNominations => SafeChannelRead(c => c.DirectTcpFastNominations);

    /// <summary>
    /// Yields 0 or another default with no PC or channel, or if the channel is disposed or invalid
    /// during teardown; other exceptions still propagate.
    /// </summary>
    private T SafeChannelRead<T>(Func<RtpIceChannel, T> read) where T : struct
    {
        try
        {
            var channel = _pc?.GetRtpChannel();
            return channel is null ? default : read(channel);
        }
        catch (ObjectDisposedException) { return default; }
        catch (InvalidOperationException) { return default; }
    }

    /// <summary>Adds the direct TCP path's queue and failure counters to a metrics map.</summary>
    internal void AppendDirectTcpPathMetrics(IDictionary<string, double> metrics)
    {
        // Values are 0 when the channel cannot be read.
        metrics["tcp_queue_bytes"] = DirectTcpQueuedBytes;
        metrics["tcp_priority_bytes"] = DirectTcpPriorityQueuedBytes;
        metrics["tcp_queue_age_ms"] = DirectTcpQueueAgeMs;
        metrics["tcp_send_failures"] = DirectTcpSendFailures;
        metrics["tcp_dropped"] = DirectTcpDroppedPackets;
        metrics["tcp_fast_nominations"] = DirectTcpFastNominations;
    }

    /// <summary>Parses the port of an "address:port" endpoint string; 0 when absent.</summary>
    private static int PortOf(string? endpoint)
    {
        if (string.IsNullOrWhiteSpace(endpoint)) return 0;
        if (IPEndPoint.TryParse(endpoint, out var ep)) return ep.Port;
        // Fallback for host names such as "host:5000" gives 5000; no colon or a non-numeric port
        // gives 0.
        int colon = endpoint.LastIndexOf(':');
        return colon >= 0 && int.TryParse(endpoint.AsSpan(colon + 1), out var port) ? port : 0;
    }

    /// <summary>
    /// Set once and never cleared here.
    /// </summary>
    public void MarkVideoPresented() => Volatile.Write(ref _videoHasBeenPresented, 1);

    public void Dispose()
    {
        // Only the first of concurrent or repeated calls tears down.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Disconnect callbacks stay silent while the service tears itself down.
        Interlocked.Exchange(ref _suppressDisconnectCallbacks, 1);
        // Restart work is cancelled before the connection it would act on is closed.
        try { _iceRestartLifetimeCts?.Cancel(); } catch (ObjectDisposedException) { }
        // Audio capture and playback stop before the connection closes.
        DisableAudioCapture();
        DisableAudioPlayback();
        CloseConnection("dispose");
        _twccFeedbackTimer?.Dispose();
        _twccFeedbackTimer = null;
        // Disposed only after CloseConnection and after the cancel above.
        _iceRestartLifetimeCts?.Dispose();
        _iceRestartLifetimeCts = null;
    }

    private sealed partial class RemoteReportHandler
    {
        /// <summary>
        /// Assigned after construction; the null-forgiving default assumes that happens before any
        /// use.
        /// </summary>
        public PeerService Owner = null!;
        /// <summary>Session epoch of the PC the handler was wired to.</summary>
        public int pcEpoch;
    }
}
