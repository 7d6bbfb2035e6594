// Stand-in for SIPSorcery (SIPSorcery.Net), which no registry here serves: only the members
// NortaRel calls, written from its callers, including the members of the modified SIPSorcery
// NortaRel was written against (OnPooledVideoFrameReceived, MaxReconstructedVideoFrameSize,
// SendRtpRaw's SSRC override, OnRtpPacketAccepted, OnRtpPacketUnprotectFailed).
//
// There is no network stack behind it. It describes and wires a connection: tracks and data
// channels go into a real SDP offer or answer, descriptions are parsed and checked against the
// signalling state, remote candidates are parsed and kept, and close() closes everything and
// raises the state events. Gathering finds no interface and completes with no candidate; no
// check is sent, so ICE never connects, data channels never open, nothing is received, and
// media sent before close() is dropped.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

/// <summary>A WebRTC peer connection (W3C WebRTC §4) as NortaRel drives it.</summary>
public class RTCPeerConnection : IDisposable
{
    private const int SCTP_PORT = 5000;

    private readonly object _sync = new();
    private readonly RtpIceChannel _rtpIceChannel = new();
    private readonly List<MediaStreamTrack> _localTracks = new();
    private readonly List<RTCDataChannel> _dataChannels = new();
    private readonly ulong _sessionId = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8)) >> 2;
    private int _sessionVersion;
    private string _iceUfrag = string.Empty;
    private string _icePwd = string.Empty;
    private bool _iceRestartPending;

    public RTCPeerConnection(RTCConfiguration? configuration = null)
    {
        NewIceCredentials();
        _rtpIceChannel.OnIceGatheringStateChange += state => onicegatheringstatechange?.Invoke(state);
        _rtpIceChannel.OnIceConnectionStateChange += state => oniceconnectionstatechange?.Invoke(state);
    }

    public RTCSignalingState signalingState { get; private set; } = RTCSignalingState.stable;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public RTCIceConnectionState iceConnectionState => _rtpIceChannel.IceConnectionState;

    public RTCIceGatheringState iceGatheringState => _rtpIceChannel.IceGatheringState;

    public RTCSessionDescription? localDescription { get; private set; }

    public RTCSessionDescription? remoteDescription { get; private set; }

    /// <summary>Null until a remote description is set, then whether it offers "trickle" in a=ice-options.</summary>
    public bool? canTrickleIceCandidates
    {
        get
        {
            var remote = remoteDescription?.sdp;
            if (remote is null)
                return null;
            var options = remote.GetAttribute("ice-options") ??
                          remote.Media.Select(m => m.GetAttribute("ice-options")).FirstOrDefault(o => o != null);
            return options?.Split(' ').Contains("trickle") ?? false;
        }
    }

    public VideoStream? VideoStream { get; private set; }

    public AudioStream? AudioStream { get; private set; }

    /// <summary>Largest video frame, in bytes, reconstructed from RTP; larger frames are dropped.</summary>
    public int MaxReconstructedVideoFrameSize { get; set; } = 1024 * 1024;

    /// <summary>The remote endpoint video is sent to; null while no path is selected (always, here).</summary>
    public IPEndPoint? VideoDestinationEndPoint { get; }

    /// <summary>The remote endpoint audio is sent to; null while no path is selected (always, here).</summary>
    public IPEndPoint? AudioDestinationEndPoint { get; }

#pragma warning disable CS0067 // Raised by the transport this stand-in does not have.
    /// <summary>A local candidate was gathered.</summary>
    public event Action<RTCIceCandidate>? onicecandidate;

    public event Action<RTCIceGatheringState>? onicegatheringstatechange;

    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;

    public event Action? onsignalingstatechange;

    public event Action<RTCPeerConnectionState>? onconnectionstatechange;

    /// <summary>The remote side opened a data channel.</summary>
    public event Action<RTCDataChannel>? ondatachannel;

    /// <summary>
    /// A video frame was reconstructed: remote endpoint, RTP timestamp, a pooled buffer, the frame's
    /// length in it, and the format. The buffer goes back to the pool when the handler returns.
    /// </summary>
    public event Action<IPEndPoint, uint, byte[], int, VideoFormat>? OnPooledVideoFrameReceived;

    /// <summary>An RTP packet passed SRTP and the stream's checks and was accepted for reconstruction.</summary>
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketAccepted;

    /// <summary>An RTP packet was received.</summary>
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

    /// <summary>SRTP rejected a packet: remote endpoint, media, the clear header, datagram length, the SRTP error code.</summary>
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTPHeader, int, int>? OnRtpPacketUnprotectFailed;

    /// <summary>An RTCP compound packet was received.</summary>
    public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
#pragma warning restore CS0067

    /// <summary>The ICE agent and RTP transport (all media is bundled on it).</summary>
    public RtpIceChannel GetRtpChannel() => _rtpIceChannel;

    /// <summary>Adds a local track; the first of each kind creates the connection's audio or video stream.</summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public void addTrack(MediaStreamTrack track)
    {
        lock (_sync)
        {
            ThrowIfClosed();
            _localTracks.Add(track);
            if (track.Kind == SDPMediaTypesEnum.video)
            {
                VideoStream ??= new VideoStream(_rtpIceChannel);
                VideoStream.LocalTrack ??= track;
            }
            else if (track.Kind == SDPMediaTypesEnum.audio)
            {
                AudioStream ??= new AudioStream(_rtpIceChannel);
                AudioStream.LocalTrack ??= track;
            }
        }
    }

    /// <summary>Creates a data channel; it stays connecting, as no SCTP association exists.</summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        lock (_sync)
        {
            ThrowIfClosed();
            var channel = new RTCDataChannel(label, init);
            _dataChannels.Add(channel);
            return Task.FromResult(channel);
        }
    }

    /// <summary>
    /// An offer with an m-line per local track (its formats, header extensions and direction) and
    /// an application m-line when a data channel exists, all bundled.
    /// </summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null)
    {
        lock (_sync)
        {
            ThrowIfClosed();
            if (options?.iceRestart == true || _iceRestartPending)
            {
                NewIceCredentials();
                _iceRestartPending = false;
            }

            var sdp = NewSessionDescription();
            int mid = 0;
            foreach (var track in _localTracks)
                sdp.Media.Add(TrackAnnouncement(track, OfferedFormats(track), track.StreamStatus,
                    (mid++).ToString(CultureInfo.InvariantCulture), "actpass", track.HeaderExtensions.Values));
            if (_dataChannels.Count > 0)
                sdp.Media.Add(ApplicationAnnouncement((mid++).ToString(CultureInfo.InvariantCulture), "actpass"));
            AddBundleGroup(sdp);
            return new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = sdp.ToString() };
        }
    }

    /// <summary>
    /// An answer to the remote offer: each offered m-line in order, with the offered formats that
    /// match a local track of that kind (by encoding name and clock rate; RTX by its apt), or
    /// rejected with port 0 when none match; the application m-line is always accepted.
    /// </summary>
    /// <exception cref="InvalidOperationException">No remote offer is set, or the connection is closed.</exception>
    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null)
    {
        lock (_sync)
        {
            ThrowIfClosed();
            if (signalingState != RTCSignalingState.have_remote_offer || remoteDescription is null)
                throw new InvalidOperationException($"createAnswer needs a remote offer (signalling state {signalingState})");

            var sdp = NewSessionDescription();
            var unused = new List<MediaStreamTrack>(_localTracks);
            foreach (var offered in remoteDescription.sdp.Media)
            {
                var mid = offered.GetAttribute("mid") ?? sdp.Media.Count.ToString(CultureInfo.InvariantCulture);
                if (offered.Media == SDPMediaTypesEnum.application)
                {
                    sdp.Media.Add(ApplicationAnnouncement(mid, "active"));
                    continue;
                }

                var track = offered.Media is { } kind ? unused.FirstOrDefault(t => t.Kind == kind) : null;
                var formats = track is null ? new List<SDPAudioVideoMediaFormat>() : MatchFormats(offered, track);
                if (track is null || formats.Count == 0)
                {
                    sdp.Media.Add(new SDPMediaAnnouncement
                    {
                        MediaName = offered.MediaName,
                        Port = 0,
                        Transport = offered.Transport,
                        Formats = offered.Formats.ToList(),
                        Lines = { "c=IN IP4 0.0.0.0", "a=mid:" + mid, "a=inactive" },
                    });
                    continue;
                }

                unused.Remove(track);
                var extensions = MatchExtensions(offered, track);
                var direction = AnswerDirection(track.StreamStatus, ParseDirection(offered));
                sdp.Media.Add(TrackAnnouncement(track, formats, direction, mid, "active", extensions));
            }
            AddBundleGroup(sdp);
            return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = sdp.ToString() };
        }
    }

    /// <summary>
    /// Sets the local offer or answer, moves the signalling state and starts gathering on the
    /// first call.
    /// </summary>
    /// <exception cref="InvalidOperationException">The type does not fit the signalling state, or the connection is closed.</exception>
    /// <exception cref="FormatException">The description does not parse.</exception>
    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        RTCSignalingState next;
        lock (_sync)
        {
            ThrowIfClosed();
            next = (init.type, signalingState) switch
            {
                (RTCSdpType.offer, RTCSignalingState.stable or RTCSignalingState.have_local_offer) => RTCSignalingState.have_local_offer,
                (RTCSdpType.answer, RTCSignalingState.have_remote_offer) => RTCSignalingState.stable,
                _ => throw new InvalidOperationException($"cannot set a local {init.type} in signalling state {signalingState}"),
            };
            localDescription = new RTCSessionDescription(init.type, SDP.ParseSDPDescription(init.sdp ?? string.Empty));
        }
        SetSignalingState(next);
        _rtpIceChannel.StartGathering();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Parses and sets the remote offer or answer, moves the signalling state and adds the
    /// candidates it carries.
    /// </summary>
    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        RTCSignalingState next;
        SDP sdp;
        lock (_sync)
        {
            if (signalingState == RTCSignalingState.closed)
                return SetDescriptionResultEnum.Closed;
            try
            {
                sdp = SDP.ParseSDPDescription(init.sdp ?? string.Empty);
            }
            catch (FormatException)
            {
                return SetDescriptionResultEnum.Error;
            }
            if (sdp.Media.Count == 0)
                return SetDescriptionResultEnum.Error;

            switch (init.type, signalingState)
            {
                case (RTCSdpType.offer, RTCSignalingState.stable or RTCSignalingState.have_remote_offer):
                    next = RTCSignalingState.have_remote_offer;
                    break;
                case (RTCSdpType.answer, RTCSignalingState.have_local_offer):
                    next = RTCSignalingState.stable;
                    break;
                default:
                    return SetDescriptionResultEnum.WrongSdpTypeForState;
            }

            // New remote ICE credentials mean the remote side restarted ICE.
            var previousUfrag = RemoteIceUfrag(remoteDescription?.sdp);
            var ufrag = RemoteIceUfrag(sdp);
            if (previousUfrag != null && ufrag != previousUfrag)
                _rtpIceChannel.Restart();
            remoteDescription = new RTCSessionDescription(init.type, sdp);
        }
        SetSignalingState(next);

        for (int i = 0; i < sdp.Media.Count; i++)
        {
            foreach (var line in sdp.Media[i].GetAttributes("candidate"))
            {
                try
                {
                    _rtpIceChannel.AddRemoteCandidate(
                        new RTCIceCandidate(new RTCIceCandidateInit
                        {
                            candidate = "candidate:" + line,
                            sdpMid = sdp.Media[i].GetAttribute("mid"),
                            sdpMLineIndex = (ushort)i,
                        }),
                        controlling: init.type == RTCSdpType.answer);
                }
                catch (FormatException)
                {
                    // A candidate line that does not parse is skipped, as with trickled ones.
                }
            }
        }
        return SetDescriptionResultEnum.OK;
    }

    /// <summary>
    /// Adds a trickled remote candidate. An empty candidate marks the end of candidates.
    /// </summary>
    /// <exception cref="InvalidOperationException">No remote description is set yet, or the connection is closed.</exception>
    /// <exception cref="FormatException">The candidate line does not parse.</exception>
    public void addIceCandidate(RTCIceCandidateInit? candidateInit)
    {
        if (candidateInit is null)
            return;
        bool controlling;
        lock (_sync)
        {
            ThrowIfClosed();
            if (remoteDescription is null)
                throw new InvalidOperationException("addIceCandidate before setRemoteDescription");
            controlling = remoteDescription.type == RTCSdpType.answer;
        }
        if (string.IsNullOrWhiteSpace(candidateInit.candidate))
            return;
        _rtpIceChannel.AddRemoteCandidate(new RTCIceCandidate(candidateInit), controlling);
    }

    /// <summary>Restarts ICE: the remote candidates are dropped and the next offer carries fresh credentials.</summary>
    public void restartIce()
    {
        lock (_sync)
        {
            if (signalingState == RTCSignalingState.closed)
                return;
            _iceRestartPending = true;
        }
        _rtpIceChannel.Restart();
    }

    /// <summary>
    /// Sends an RTP packet as given, on the stream of <paramref name="mediaType"/>, with the
    /// stream's SSRC or <paramref name="syncSourceOverride"/>. With no selected path it is dropped.
    /// </summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public void SendRtpRaw(SDPMediaTypesEnum mediaType, byte[] payload, uint timestamp, int markerBit,
        int payloadTypeID, ushort seqNum, uint syncSourceOverride = 0, bool overrideCanAssignAtEptId = true)
        => EnsureOpen();

    /// <summary>Sends an encoded audio sample of <paramref name="durationRtpUnits"/>; dropped with no selected path.</summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public void SendAudio(uint durationRtpUnits, byte[] sample) => EnsureOpen();

    /// <summary>Sends an RTCP feedback message; dropped with no selected path.</summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public void SendRtcpFeedback(SDPMediaTypesEnum mediaType, RTCPFeedback feedback) => EnsureOpen();

    /// <summary>Sends TWCC feedback; dropped with no selected path.</summary>
    /// <exception cref="InvalidOperationException">The connection is closed.</exception>
    public void SendRtcpTWCCFeedback(SDPMediaTypesEnum mediaType, RTCPTWCCFeedback feedback) => EnsureOpen();

    /// <summary>
    /// Closes the connection: the data channels close, then ICE, signalling and the connection
    /// move to closed, each raising its event. Later calls do nothing.
    /// </summary>
    public void close()
    {
        RTCDataChannel[] channels;
        lock (_sync)
        {
            if (signalingState == RTCSignalingState.closed)
                return;
            signalingState = RTCSignalingState.closed;
            channels = _dataChannels.ToArray();
        }
        foreach (var channel in channels)
            channel.close();
        _rtpIceChannel.Close();
        onsignalingstatechange?.Invoke();
        connectionState = RTCPeerConnectionState.closed;
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    public void Dispose() => close();

    /// <summary>Sends have no path to go out on here; a send on a closed connection throws.</summary>
    private void EnsureOpen()
    {
        lock (_sync) ThrowIfClosed();
    }

    private void ThrowIfClosed()
    {
        if (signalingState == RTCSignalingState.closed)
            throw new InvalidOperationException("the peer connection is closed");
    }

    private void SetSignalingState(RTCSignalingState state)
    {
        lock (_sync)
        {
            if (signalingState == state)
                return;
            signalingState = state;
        }
        onsignalingstatechange?.Invoke();
    }

    private void NewIceCredentials()
    {
        // RFC 8839 §5.4: ufrag of at least 4 and password of at least 22 ice-chars.
        _iceUfrag = RandomIceChars(8);
        _icePwd = RandomIceChars(24);
    }

    private static string RandomIceChars(int length)
    {
        const string iceChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
        return RandomNumberGenerator.GetString(iceChars, length);
    }

    private static string? RemoteIceUfrag(SDP? sdp) =>
        sdp is null ? null : sdp.GetAttribute("ice-ufrag") ?? sdp.Media.Select(m => m.GetAttribute("ice-ufrag")).FirstOrDefault(u => u != null);

    private SDP NewSessionDescription()
    {
        var sdp = new SDP();
        sdp.SessionLines.Add("v=0");
        sdp.SessionLines.Add(string.Create(CultureInfo.InvariantCulture, $"o=- {_sessionId} {++_sessionVersion} IN IP4 127.0.0.1"));
        sdp.SessionLines.Add("s=-");
        sdp.SessionLines.Add("t=0 0");
        sdp.SessionLines.Add("a=ice-options:trickle");
        return sdp;
    }

    private static void AddBundleGroup(SDP sdp)
    {
        var mids = sdp.Media.Where(m => m.Port != 0).Select(m => m.GetAttribute("mid")).Where(m => m != null).ToList();
        if (mids.Count > 0)
            sdp.SessionLines.Insert(4, "a=group:BUNDLE " + string.Join(' ', mids));
    }

    private List<string> TransportLines(string mid, string setup) =>
    [
        "c=IN IP4 0.0.0.0",
        "a=ice-ufrag:" + _iceUfrag,
        "a=ice-pwd:" + _icePwd,
        "a=setup:" + setup,
        "a=mid:" + mid,
    ];

    private SDPMediaAnnouncement TrackAnnouncement(MediaStreamTrack track, List<SDPAudioVideoMediaFormat> formats,
        MediaStreamStatusEnum direction, string mid, string setup, IEnumerable<RTPHeaderExtension> extensions)
    {
        var m = new SDPMediaAnnouncement
        {
            MediaName = track.Kind.ToString(),
            Port = 9,
            Transport = "UDP/TLS/RTP/SAVPF",
            Lines = TransportLines(mid, setup),
        };
        foreach (var ext in extensions)
            m.Lines.Add(string.Create(CultureInfo.InvariantCulture, $"a=extmap:{ext.Id} {ext.Uri}"));
        m.Lines.Add("a=" + direction switch
        {
            MediaStreamStatusEnum.SendOnly => "sendonly",
            MediaStreamStatusEnum.RecvOnly => "recvonly",
            MediaStreamStatusEnum.Inactive => "inactive",
            _ => "sendrecv",
        });
        m.Lines.Add("a=rtcp-mux");

        foreach (var format in formats)
        {
            m.Formats.Add(format.ID.ToString(CultureInfo.InvariantCulture));
            m.Lines.Add(string.Create(CultureInfo.InvariantCulture, $"a=rtpmap:{format.ID} {format.Rtpmap}"));
            if (!string.IsNullOrEmpty(format.Fmtp))
                m.Lines.Add(string.Create(CultureInfo.InvariantCulture, $"a=fmtp:{format.ID} {format.Fmtp}"));
        }
        return m;
    }

    /// <summary>The track's formats, with RFC 4733 telephone events added to audio unless the track leaves them out.</summary>
    private static List<SDPAudioVideoMediaFormat> OfferedFormats(MediaStreamTrack track)
    {
        var formats = new List<SDPAudioVideoMediaFormat>(track.Capabilities);
        if (track.Kind == SDPMediaTypesEnum.audio && !track.NoDtmfSupport &&
            !formats.Any(f => string.Equals(f.Name, "telephone-event", StringComparison.OrdinalIgnoreCase)))
        {
            int id = 101;
            while (formats.Any(f => f.ID == id)) id++;
            formats.Add(new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, id, "telephone-event", 8000, 1, "0-16"));
        }
        return formats;
    }

    private SDPMediaAnnouncement ApplicationAnnouncement(string mid, string setup)
    {
        var m = new SDPMediaAnnouncement
        {
            MediaName = "application",
            Port = 9,
            Transport = "UDP/DTLS/SCTP",
            Formats = { "webrtc-datachannel" },
            Lines = TransportLines(mid, setup),
        };
        m.Lines.Add(string.Create(CultureInfo.InvariantCulture, $"a=sctp-port:{SCTP_PORT}"));
        return m;
    }

    /// <summary>
    /// The offered formats, with the offer's payload types, whose encoding name and clock rate a
    /// capability of <paramref name="track"/> has; an RTX format only if its apt names an accepted one.
    /// </summary>
    private static List<SDPAudioVideoMediaFormat> MatchFormats(SDPMediaAnnouncement offered, MediaStreamTrack track)
    {
        var kind = track.Kind;
        var rtpmaps = new Dictionary<int, string>();
        var fmtps = new Dictionary<int, string>();
        foreach (var value in offered.GetAttributes("rtpmap"))
            if (SplitPayloadValue(value) is { } r) rtpmaps[r.Id] = r.Value;
        foreach (var value in offered.GetAttributes("fmtp"))
            if (SplitPayloadValue(value) is { } f) fmtps[f.Id] = f.Value;

        var accepted = new List<SDPAudioVideoMediaFormat>();
        var rtx = new List<SDPAudioVideoMediaFormat>();
        foreach (var formatText in offered.Formats)
        {
            if (!int.TryParse(formatText, NumberStyles.None, CultureInfo.InvariantCulture, out var id) ||
                !rtpmaps.TryGetValue(id, out var rtpmap))
                continue;
            var parts = rtpmap.Split('/');
            if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var clock))
                continue;
            int channels = parts.Length > 2 && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var ch) ? ch : 1;
            fmtps.TryGetValue(id, out var fmtp);
            if (!track.Capabilities.Any(c => string.Equals(c.Name, parts[0], StringComparison.OrdinalIgnoreCase) && c.ClockRate == clock))
                continue;
            var format = new SDPAudioVideoMediaFormat(kind, id, parts[0], clock, channels, fmtp);
            if (string.Equals(parts[0], "rtx", StringComparison.OrdinalIgnoreCase))
                rtx.Add(format);
            else
                accepted.Add(format);
        }
        foreach (var format in rtx)
        {
            var apt = format.Fmtp?.Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith("apt=", StringComparison.Ordinal));
            if (apt != null && int.TryParse(apt[4..], NumberStyles.None, CultureInfo.InvariantCulture, out var aptId) &&
                accepted.Any(a => a.ID == aptId))
                accepted.Add(format);
        }
        return accepted;
    }

    /// <summary>The track's header extensions the offer also names, under the offer's ids.</summary>
    private static List<RTPHeaderExtension> MatchExtensions(SDPMediaAnnouncement offered, MediaStreamTrack track)
    {
        var matched = new List<RTPHeaderExtension>();
        foreach (var value in offered.GetAttributes("extmap"))
        {
            var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !int.TryParse(parts[0].Split('/')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                continue;
            var ext = track.HeaderExtensions.Values.FirstOrDefault(e => e.Uri == parts[1]);
            if (ext is null)
                continue;
            matched.Add(ext.Id == id ? ext : new AnsweredHeaderExtension(id, ext.Uri));
        }
        return matched;
    }

    private static (int Id, string Value)? SplitPayloadValue(string value)
    {
        int space = value.IndexOf(' ');
        if (space <= 0 || !int.TryParse(value.AsSpan(0, space), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
            return null;
        return (id, value[(space + 1)..].Trim());
    }

    private static MediaStreamStatusEnum ParseDirection(SDPMediaAnnouncement m) =>
        m.GetAttribute("sendonly") != null ? MediaStreamStatusEnum.SendOnly
        : m.GetAttribute("recvonly") != null ? MediaStreamStatusEnum.RecvOnly
        : m.GetAttribute("inactive") != null ? MediaStreamStatusEnum.Inactive
        : MediaStreamStatusEnum.SendRecv;

    /// <summary>RFC 8829 §5.3.1: we send only if the remote receives, and receive only if it sends.</summary>
    private static MediaStreamStatusEnum AnswerDirection(MediaStreamStatusEnum local, MediaStreamStatusEnum offered)
    {
        bool send = local is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly
                    && offered is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly;
        bool recv = local is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.RecvOnly
                    && offered is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;
        return (send, recv) switch
        {
            (true, true) => MediaStreamStatusEnum.SendRecv,
            (true, false) => MediaStreamStatusEnum.SendOnly,
            (false, true) => MediaStreamStatusEnum.RecvOnly,
            _ => MediaStreamStatusEnum.Inactive,
        };
    }

    /// <summary>A local header extension under the id the remote offer gave it.</summary>
    private sealed class AnsweredHeaderExtension(int id, string uri) : RTPHeaderExtension(id, uri);
}
