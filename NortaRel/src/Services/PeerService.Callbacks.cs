/*
 * Groups the small state-holding helpers of PeerService whose methods run as callbacks for the
 * current session. RemoteReportHandler turns incoming video RTCP into loss, jitter and RTT
 * telemetry, TWCC results, keyframe requests and NACK-driven retransmissions, and ignores reports
 * once the session epoch has moved on. TcpPunchRunner and UdpPunchRunner each drive one hole-punch
 * attempt through their coordinators. After the TCP attempt, TcpPunchRunner closes the ICE
 * traversal window and copies the outcome into service fields, but only if the epoch and peer
 * connection are still current. The remaining helpers signal ICE gathering progress, apply mic
 * mute, queue RTX packets through the pacer, and periodically sample connection health.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SIPSorcery.Net;
using NortaRel.Core;
using NortaRel.Media.Audio;
using NortaRel.Media.Rtp;
using NortaRel.Network.Signaling;
using NortaRel.Network.Nat;

namespace NortaRel.Services;

internal sealed partial class PeerService : IDisposable, IPingTransport
{
    // RTCP feedback for adaptive bitrate control, keyframe requests and NACK retransmission.
    private sealed partial class RemoteReportHandler
    {
        /// <summary>
        /// Only video reports from the session this handler was created for are processed; every
        /// part of the compound packet is handled in one pass.
        /// </summary>
        internal void OnReceiveReport(IPEndPoint remoteEp, SDPMediaTypesEnum mediaType, RTCPCompoundPacket report)
        {
            // A handler from an earlier session can still receive callbacks after reconnection, so
            // its reports are dropped instead of changing the current session's statistics.
            if (pcEpoch != Owner.CurrentSessionEpoch)
                return;
            if (mediaType != SDPMediaTypesEnum.video || report == null)
                return;

            try
            {
                // Reception report blocks can arrive inside either a receiver report or a sender
                // report, and both kinds go through the same per-block handling.
                var receiverReports = report.ReceiverReport?.ReceptionReports;
                if (receiverReports != null)
                {
                    foreach (var rr in receiverReports)
                        OnReceptionReport(rr);
                }

                var senderReports = report.SenderReport?.ReceptionReports;
                if (senderReports != null)
                {
                    foreach (var rr in senderReports)
                        OnReceptionReport(rr);
                }

                if (report.TWCCFeedback != null)
                {
                    // The processor's result is published to subscribers, and the processor itself
                    // is not reached through this handler in any other way.
                    var twccResult = Owner.TwccProcessor.ProcessFeedback(report.TWCCFeedback);
                    Owner.TwccFeedbackProcessed?.Invoke(twccResult);
                }

                if (report.Feedback != null)
                {
                    RTCPFeedback feedback = report.Feedback;
                    RTCPReportTypesEnum packetType = feedback.Header.PacketType;
                    if (packetType == RTCPReportTypesEnum.PSFB)
                    {
                        PSFBFeedbackTypesEnum psfbType = feedback.Header.PayloadFeedbackMessageType;
                        // PLI and FIR are treated alike, and either one asks the encoder for a
                        // fresh keyframe.
                        if (psfbType == PSFBFeedbackTypesEnum.PLI || psfbType == PSFBFeedbackTypesEnum.FIR)
                        {
                            Log("PLI/FIR received - firing KeyframeRequested");
                            Owner.LogRecentSentFrameDiagnostics("pli");
                            Owner.KeyframeRequested?.Invoke();
                        }
                    }
                    else if (packetType == RTCPReportTypesEnum.RTPFB
                             && feedback.Header.FeedbackMessageType == RTCPFeedbackTypesEnum.NACK
                             && Owner.RtxRetransmissionEnabled)
                    {
                        // In a generic NACK, PID is the first lost sequence number and BLP is a
                        // bitmask over the next 16. For example, PID=100 and BLP=0b101 retransmit
                        // 100, 101 and 103. The ushort cast wraps, so PID 65535 with bit 0 set
                        // requests 0.
                        ushort pid = feedback.PID;
                        ushort blp = feedback.BLP;
                        Owner.TryRetransmit(pid);
                        for (int bit = 0; bit < 16; bit++)
                        {
                            if ((blp & (1 << bit)) != 0)
                                Owner.TryRetransmit((ushort)(pid + bit + 1));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and absorbed here, so a malformed report ends only its
                // own processing.
                Log("OnReceiveReport ERR: " + ex.Message);
            }
        }

        internal void OnReceptionReport(ReceptionReportSample rr)
        {
            // FractionLost is an 8-bit field scaled here against 255. For example, 128 gives
            // 0.502, which is recorded as 50.2 percent.
            double lossFraction = rr.FractionLost / 255d;
            // Jitter is in RTP timestamp units, and dividing by 90 treats it as a 90 kHz video
            // clock, so 900 units become 10 ms.
            double jitterMs = rr.Jitter / 90d;
            PerfCounter.Record("net.loss_pct", lossFraction * 100d);
            PerfCounter.Record("net.jitter_ms", jitterMs);

            // The value -1 marks an unknown RTT and is passed on as-is to RtcpReportReceived
            // subscribers.
            double rttMs = -1d;
            // An LSR of zero means the peer has not yet seen a sender report from this side, so no
            // round trip can be computed.
            if (rr.LastSenderReportTimestamp != 0u)
            {
                // All three values are 16.16 compact NTP, and RTT = now − LSR − DLSR. Because this
                // is uint arithmetic, a negative result wraps to a very large value.
                uint rttNtp = RTCPSession.DateTimeToNtpTimestamp32(DateTime.Now)
                              - rr.LastSenderReportTimestamp
                              - rr.DelaySinceLastSenderReport;
                // 327680 is 5 × 65536, which caps accepted RTTs below 5 seconds and also rejects
                // wrapped values. For example, 6554 converts to about 100.0 ms.
                if (rttNtp < 327680u)
                {
                    rttMs = rttNtp * 1000d / 65536d;
                    Owner.UpdateMediaRtt(rttMs);
                }
            }

            Owner.LossReportReceived?.Invoke(lossFraction);
            Owner.RtcpReportReceived?.Invoke(rttMs, lossFraction, jitterMs);
        }
    }

    /// <summary>
    /// Holds the inputs for one TCP punch attempt; these fields are assigned before
    /// RunTcpPunchAsync or EndTraversalWindow is called.
    /// </summary>
    private sealed class TcpPunchRunner
    {
        public RtpIceChannel channel = null!;
        public long tcpTraversal;
        public PeerService Service = null!;
        public ConnectionAttemptTrace trace = null!;
        public string role = null!;
        public string signalingId = null!;
        public string candidateUploadPath = null!;
        public CancellationTokenSource cts = null!;
        public int punchAttempt;
        public int punchEpoch;
        public RTCPeerConnection pcLocal = null!;

        /// <summary>
        /// Closes the traversal window straight away, with no grace period.
        /// </summary>
        internal void EndTraversalWindow()
        {
            channel.X_EndTcpTraversalWindow(tcpTraversal, 0);
        }

        internal async Task RunTcpPunchAsync()
        {
            // The fallback timer starts before the attempt and is not tied to cts, so it keeps
            // running even if the attempt is cancelled.
            Task fallbackDelay = Service._tcpPunchFallbackDelayMs > 0
                ? Task.Delay(Service._tcpPunchFallbackDelayMs, CancellationToken.None)
                : Task.CompletedTask;
            bool socketReady = false;
            TcpPunchResult result;
            try
            {
                try
                {
                    trace.Event("tcp_punch_start", "role=" + role);
                    result = await TcpPunchCoordinator.TryEstablishAsync(
                        signalingId,
                        role,
                        candidateUploadPath,
                        channel,
                        Volatile.Read(ref Service._tcpPunchIpv4Route),
                        fallbackDelay,
                        OnConnectionMessage,
                        cts.Token,
                        punchAttempt,
                        PeerEndpointHistory.ShouldAvoidPunchListener(Service.RemoteProfileKey)).ConfigureAwait(false);

                    // socketReady decides the grace period in the finally block below.
                    socketReady = result.Success;
                    var mapping = result.NatMapping;
                    if (mapping != null && mapping.AnySuccess)
                    {
                        // The new NAT mapping and port are swapped in atomically. The old mapping
                        // is released with its own port only when it is a different object, so a
                        // reused mapping is never released while it is still in use.
                        var previousMapping = Interlocked.Exchange(ref Service._tcpPunchNatMapping, result.NatMapping);
                        int previousPort = Interlocked.Exchange(ref Service._tcpPunchNatMappedLocalPort, result.NatMappedLocalPort);
                        if (previousMapping != null && !ReferenceEquals(previousMapping, result.NatMapping))
                            ReleaseNatMapping(previousMapping, previousPort, true);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Known failure kinds are turned into a failed result so the rest of the
                    // method still runs. Other exception types propagate once the finally block
                    // has finished.
                    result = new TcpPunchResult(false, "cancelled", 0, string.Empty, string.Empty, string.Empty,
                        default, null, 0, 0, "");
                }
                catch (SocketException ex)
                {
                    result = new TcpPunchResult(false, "socket_" + ex.SocketErrorCode, 0, string.Empty, string.Empty, string.Empty,
                        default, null, 0, 0, "");
                }
                catch (InvalidOperationException ex)
                {
                    Log("TCP punch invalid state: " + ex.Message);
                    result = new TcpPunchResult(false, "invalid_state", 0, string.Empty, string.Empty, string.Empty,
                        default, null, 0, 0, "");
                }
            }
            finally
            {
                // A ready socket on a live attempt keeps the window open for 6000 ms so ICE has
                // time to use it. Otherwise the window closes at once.
                int graceMs = socketReady && !cts.IsCancellationRequested ? 6000 : 0;
                channel.X_EndTcpTraversalWindow(tcpTraversal, graceMs);
                trace.Event("tcp_ice_window_end",
                    $"socket_ready={(socketReady ? 1 : 0)} grace_ms={graceMs} ice={channel.IceConnectionState}");
            }

            // If the session was restarted or the peer connection replaced while awaiting, the
            // outcome belongs to a finished session and is not recorded.
            if (punchEpoch != Service.CurrentSessionEpoch || !ReferenceEquals(pcLocal, Service._pc))
                return;

            // Each field is written with Volatile so threads that read telemetry see the latest
            // values; the set as a whole is not written atomically.
            Volatile.Write(ref Service._lastTcpPunchReason, result.Reason);
            Volatile.Write(ref Service._lastTcpPunchElapsedMs, result.ElapsedMs);
            Volatile.Write(ref Service._lastTcpPunchLocalPort, PortOf(result.LocalEndPoint));
            Volatile.Write(ref Service._lastTcpPunchPeerPort, PortOf(result.PeerEndPoint));
            Volatile.Write(ref Service._lastTcpPunchPublicPort, PortOf(result.PublicEndPoint));
            Volatile.Write(ref Service._lastTcpPunchRegisterMs, result.Phases.RegisterMs);
            Volatile.Write(ref Service._lastTcpPunchPlanMs, result.Phases.PlanMs);
            Volatile.Write(ref Service._lastTcpPunchSyncMs, result.Phases.SyncMs);
            Volatile.Write(ref Service._lastTcpPunchSocketMs, result.Phases.SocketMs);
            Volatile.Write(ref Service._lastTcpPunchAttempt, result.Attempt);
            Volatile.Write(ref Service._lastTcpPunchMode, result.Mode);
            // The success counter is incremented only for the current session, because stale
            // attempts returned earlier.
            if (result.Success)
                Interlocked.Increment(ref Service._tcpPunchSuccesses);

            trace.Event("tcp_punch_end",
                $"success={(result.Success ? 1 : 0)} reason={result.Reason} elapsed_ms={result.ElapsedMs} " +
                $"attempt={result.Attempt} local_endpoint={result.LocalEndPoint} peer_endpoint={result.PeerEndPoint} public_endpoint={result.PublicEndPoint} " +
                $"register_ms={result.Phases.RegisterMs} plan_ms={result.Phases.PlanMs} sync_ms={result.Phases.SyncMs} socket_ms={result.Phases.SocketMs}");
        }

        /// <summary>
        /// Every message is logged. A message shaped like "connection_event tcp_sync peer=1" also
        /// becomes trace event "tcp_sync" with details "peer=1". Messages with no space after the
        /// name are only logged.
        /// </summary>
        internal void OnConnectionMessage(string message)
        {
            Log(message);
            if (message.StartsWith("connection_event ", StringComparison.Ordinal))
            {
                string rest = message["connection_event ".Length..];
                int space = rest.IndexOf(' ', StringComparison.Ordinal);
                if (space > 0)
                    trace.Event(rest[..space], rest[(space + 1)..]);
            }
        }
    }

    /// <summary>
    /// Cancellation and disposal during the UDP punch end the task quietly; any other exception
    /// faults the returned task.
    /// </summary>
    private sealed class UdpPunchRunner
    {
        public string signalingId = null!;
        public string role = null!;
        public RtpIceChannel channel = null!;
        public ConnectionAttemptTrace trace = null!;
        public CancellationTokenSource cts = null!;

        internal async Task RunUdpPunchAsync()
        {
            try
            {
                await UdpPunchCoordinator.RunAsync(
                    signalingId,
                    role,
                    channel,
                    (name, details) => trace.Event(name, details),
                    cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// ready completes on the first server-reflexive candidate or when gathering completes,
    /// whichever comes first. TrySetResult makes the later signal a no-op, and the two flags show
    /// which one fired.
    /// </summary>
    private sealed class IceGatheringSignals
    {
        public bool srflxSeen;
        public TaskCompletionSource<bool> ready = null!;
        public bool gatheringComplete;

        internal void OnIceCandidate(RTCIceCandidate c)
        {
            // Host and relay candidates are ignored because only a public reflexive address counts
            // as ready.
            if (c == null || c.type != RTCIceCandidateType.srflx)
                return;
            srflxSeen = true;
            ready.TrySetResult(true);
        }

        internal void OnGatheringStateChanged(RTCIceGatheringState state)
        {
            if (state != RTCIceGatheringState.complete)
                return;
            gatheringComplete = true;
            ready.TrySetResult(true);
        }
    }

    private sealed class MicMuteSetter
    {
        public bool value;

        /// <summary>
        /// Applies the mute value captured in this object to whichever audio source it is given.
        /// </summary>
        internal void ApplyMute(IAudioSource device)
        {
            device.MicMuted = value;
        }
    }

    /// <summary>
    /// seq is the original sequence number of the packet being resent.
    /// </summary>
    private sealed class RetransmitContext
    {
        public PeerService ownerService = null!;
        public ushort seq;
        public RtpPacer pacer = null!;

        internal void SendRetransmission(byte[] payload, uint ts, int marker, int pt)
        {
            (ushort rtxSeq, uint rtxSsrc) = ownerService.NextRtxIdentity();
            // RTX payload layout is a 2-byte big-endian original sequence number followed by the
            // original payload, so the buffer needs two extra bytes.
            byte[] buffer = RtpPayloadPool.Shared.Rent(payload.Length + 2);
            BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(0, 2), seq);
            Buffer.BlockCopy(payload, 0, buffer, 2, payload.Length);
            // When the pacer accepts the packet, RecycleAfterSend hands buffer ownership to the
            // pacer. When it rejects the packet, the buffer is returned to the pool here so the
            // rental does not leak. The 600 ms age limit lets a late retransmission be discarded.
            if (!pacer.Enqueue(new PacedPacket
                {
                    Payload = buffer,
                    Timestamp = ts,
                    MarkerBit = marker,
                    PayloadTypeId = NortaRel.Network.Transport.Rfc4588RtxBridge.RtxPayloadType,
                    SeqNum = rtxSeq,
                    SyncSourceOverride = rtxSsrc,
                    IsRetransmission = true,
                    RecycleAfterSend = true,
                    MaxQueueAgeMs = 600,
                }))
            {
                RtpPayloadPool.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// Holds the service and a health window so one sampling call can log RTX and NACK stats,
    /// detect path changes and record a health snapshot; the state argument is unused.
    /// </summary>
    private sealed class ConnectionSampler
    {
        public PeerService owner = null!;
        public ConnectionHealthWindow healthWindow = null!;

        internal void SampleConnection(object? state)
        {
            try
            {
                Log(owner._rtxBuffer.DumpStats());
                Log(owner._nackSender.DumpStats());

                string nominatedPath = owner.GetNominatedPathTelemetry();
                // active_path_changed is emitted only when the nominated path text differs from
                // the last one recorded, so repeated samples of the same path produce no event.
                if (!string.Equals(nominatedPath, owner._traceLastNominatedPath, StringComparison.Ordinal))
                {
                    owner._activeConnectionTrace?.Event("active_path_changed", nominatedPath);
                    owner._traceLastNominatedPath = nominatedPath;
                }

                double rttMs = owner.RttMs;
                double pacerDelayMs = owner.VideoPacerQueueDelayMs;

                RTCPeerConnection? pc = owner._pc;
                bool unhealthy;
                // A sample is unhealthy when there is no peer connection, it is not connected, or
                // the control data channel is missing or not open.
                if (pc == null || pc.connectionState != RTCPeerConnectionState.connected)
                {
                    unhealthy = true;
                }
                else
                {
                    RTCDataChannel? control = owner._channel;
                    unhealthy = control == null || control.readyState != RTCDataChannelState.open;
                }

                // The health window combines this sample with RTT, pacer delay and pacer drop
                // counters and returns a label. A label of "bad" triggers an anomaly capture
                // below.
                string health = healthWindow.Observe(unhealthy, rttMs, pacerDelayMs,
                    owner.VideoPacerDroppedStale, owner.VideoPacerDroppedFull);

                // The liveness snapshot is taken three separate times, so the three age values can
                // come from slightly different moments.
                string sample =
                    $"pc={owner._pc?.connectionState.ToString() ?? "none"} ice={owner._pc?.iceConnectionState.ToString() ?? "none"} " +
                    $"control_dc={owner._channel?.readyState.ToString() ?? "none"} input_move_dc={owner._inputMoveChannel?.readyState.ToString() ?? "none"} " +
                    $"input_high_dc={owner._inputHighChannel?.readyState.ToString() ?? "none"} file_dc={owner._fileChannel?.readyState.ToString() ?? "none"} " +
                    $"network_available={(NetworkInterface.GetIsNetworkAvailable() ? 1 : 0)} " +
                    $"rtt_ms={SessionQualityTelemetry.F(rttMs, "F1")} pacer_ms={SessionQualityTelemetry.F(pacerDelayMs, "F1")} " +
                    $"pacer_packets={owner.VideoPacerQueueCount} pacer_drop_stale={owner.VideoPacerDroppedStale} " +
                    $"pacer_drop_full={owner.VideoPacerDroppedFull} tcp_queue_bytes={owner.DirectTcpQueuedBytes} " +
                    $"tcp_priority_bytes={owner.DirectTcpPriorityQueuedBytes} tcp_queue_age_ms={SessionQualityTelemetry.F(owner.DirectTcpQueueAgeMs, "F1")} " +
                    $"tcp_dropped={owner.DirectTcpDroppedPackets} tcp_send_failures={owner.DirectTcpSendFailures} " +
                    $"inbound_data_age_ms={owner.GetTransportLivenessSnapshot().InboundDataAgeMs} " +
                    $"inbound_rtp_age_ms={owner.GetTransportLivenessSnapshot().InboundRtpAgeMs} " +
                    $"pong_age_ms={owner.GetTransportLivenessSnapshot().PongAgeMs} " +
                    $"health={health} {nominatedPath}";

                owner._activeConnectionTrace?.Event("connection_sample", sample);
                AnomalyTelemetryRecorder.Record("connection_sample", sample);
                if (health == "bad")
                    AnomalyTelemetryRecorder.Trigger("connection_health_bad", sample, owner.TelemetrySessionId);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }
    }

    private sealed partial class InputWatchdogContext
    {
        public PeerService Owner = null!;
        /// <summary>
        /// watchdogEpoch records the session epoch this watchdog context was created for.
        /// </summary>
        public int watchdogEpoch;
    }
}
