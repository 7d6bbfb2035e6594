/*
 * Keeps a peer connection's data moving. It holds file transfers back until a data channel's send
 * buffer drains. It starts and stops audio capture and playback through self-restarting device
 * wrappers. It decides whether encoded video frames may enter the pacer, and it reports pacer and
 * transport state as thread-safe counters. Drop and failure events are written by the send path
 * into packed integer slots; other callers read and reset them atomically, so each event is seen
 * once. On the receive side, per-frame packet trackers are filled and turned into diagnostics.
 * Video members fall back to zero, false or infinity when no pacer or peer connection exists.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using NortaRel.Core;
using NortaRel.Media.Audio;
using NortaRel.Media.Rtp;
using NortaRel.Media.Video;
using NortaRel.Network.Signaling;
using SIPSorcery.Net;

namespace NortaRel.Services
{
    internal sealed partial class PeerService : IDisposable, IPingTransport
    {
        /// <summary>
        /// Uses hysteresis between two thresholds. It returns true at once if the buffer is already
        /// at or below maxBytes. Otherwise it polls every 5 ms until the buffer falls to the lower
        /// resume threshold. It returns false when the channel stops being ready, the wait is
        /// cancelled, or no progress is made for 60 seconds.
        /// </summary>
        public async Task<bool> WaitForBufferDrainAsync(ulong maxBytes, bool useDedicatedFileChannel,
            CancellationToken ct = default)
        {
            if (!IsFileTransferReady(useDedicatedFileChannel))
                return false;
            var buffered = GetFileTransferBufferedAmount(useDedicatedFileChannel);
            if (buffered <= maxBytes)
                return true;
            // Waiting down to this value rather than to maxBytes keeps the caller from waking and
            // refilling on every small dip just under the limit.
            var resumeBytes = FileTransferTuning.ResumeThreshold(maxBytes);
            var bestBuffered = buffered;
            // Progress means reaching a new lowest buffered amount. The clock starts at entry, so
            // a buffer that never shrinks aborts after 60 seconds.
            var lastProgressTick = Environment.TickCount64;
            while (buffered > resumeBytes)
            {
                if (!IsFileTransferReady(useDedicatedFileChannel))
                {
                    Log(
                        $"FileDrain abort reason=channel_closed buffered={buffered} resume={resumeBytes} dedicated={(useDedicatedFileChannel ? 1 : 0)}");
                    return false;
                }

                var now = Environment.TickCount64;
                // Only a strictly new minimum resets the timer. For example, with best = 800 KB, a
                // buffer swinging between 900 KB and 1 MB never counts as progress and aborts 60 s
                // after the 800 KB reading.
                if (buffered < bestBuffered)
                {
                    bestBuffered = buffered;
                    lastProgressTick = now;
                }
                else if (now - lastProgressTick >= 60_000)
                {
                    Log(
                        $"FileDrain abort reason=no_progress buffered={buffered} best={bestBuffered} resume={resumeBytes} dedicated={(useDedicatedFileChannel ? 1 : 0)}");
                    return false;
                }

                try
                {
                    // Cancellation is turned into a false result, so callers see the same outcome
                    // as a closed channel and no exception.
                    await Task.Delay(5, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return false;
                }

                // A channel that closes between checks reads as 0 here, which ends the loop. The
                // readiness check after the loop then turns that into false instead of a false
                // "drained".
                buffered = GetFileTransferBufferedAmount(useDedicatedFileChannel);
            }

            return IsFileTransferReady(useDedicatedFileChannel);
        }

        /// <summary>
        /// Picks the dedicated file channel or the shared channel. It returns 0 when the chosen
        /// channel is missing or not open, so a zero result alone does not mean the data was sent.
        /// </summary>
        public ulong GetFileTransferBufferedAmount(bool useDedicatedFileChannel)
        {
            var ch = useDedicatedFileChannel ? _fileChannel : _channel;
            if (ch == null || ch.readyState != RTCDataChannelState.open)
                return 0;
            return ch.bufferedAmount;
        }

        public bool MicMuted
        {
            get => _micMuted;
            // The flag and the push to the live device change together under the lifecycle lock. A
            // device being attached at the same moment therefore cannot pick up a stale value.
            // Logging happens after the lock is released.
            set
            {
                lock (_audioLifecycleLock)
                {
                    _micMuted = value;
                    _audioCaptureRecovery?.Update(new MicMuteSetter { value = value }.ApplyMute);
                }

                Log($"MicMuted = {value}");
            }
        }

        /// <summary>
        /// Does nothing unless both the peer connection and the audio track exist. The wrapper is
        /// built only when none exists, so mode is fixed at creation. A later call with a different
        /// mode just restarts the existing wrapper; DisableAudioCapture must run first to switch
        /// sources.
        /// </summary>
        public void EnableAudioCapture(AudioSourceMode mode = AudioSourceMode.SystemPlusMic)
        {
            lock (_audioLifecycleLock)
            {
                if (_pc == null || _audioTrack == null)
                    return;

                if (_audioCaptureRecovery == null)
                {
                    // Any mode other than MicOnly and SystemPlusMic falls to the system-loopback
                    // source. The start delegate reports success from the device's own telemetry,
                    // not from Start returning.
                    _audioCaptureRecovery = new RecoveringAudioDevice<IAudioSource>(
                        () => mode switch
                        {
                            AudioSourceMode.MicOnly => new AudioCaptureService(AudioCaptureService.SourceType.Microphone),
                            AudioSourceMode.SystemPlusMic => new AudioMixCaptureService(useMicCapture: true),
                            _ => new AudioCaptureService(AudioCaptureService.SourceType.SystemLoopback)
                        },
                        device =>
                        {
                            device.Start();
                            return device.GetTelemetrySnapshot().Started;
                        },
                        device => device.GetTelemetrySnapshot().Started,
                        device =>
                        {
                            // The current mute state is copied onto each newly attached device
                            // before it is subscribed. A device recreated after an endpoint change
                            // therefore starts out matching MicMuted.
                            device.MicMuted = _micMuted;
                            device.OnEncodedSample += OnEncodedAudioSample;
                        },
                        device => device.OnEncodedSample -= OnEncodedAudioSample,
                        changed => new AudioEndpointWatcher(
                            mode != AudioSourceMode.MicOnly,
                            mode != default(AudioSourceMode),
                            changed),
                        Log,
                        retryMs: InputWatchdogIntervalMs,
                        400);
                }

                _audioCaptureRecovery.Start();
                Log($"AudioCapture requested (mode={mode}, micMuted={_micMuted}, started={AudioCapture?.GetTelemetrySnapshot().Started == true})");
            }
        }

        /// <summary>
        /// Clears the field before disposing, inside the lock. Any later Enable call builds a fresh
        /// wrapper, and repeated Disable calls are no-ops.
        /// </summary>
        public void DisableAudioCapture()
        {
            lock (_audioLifecycleLock)
            {
                var recovery = _audioCaptureRecovery;
                _audioCaptureRecovery = null;
                recovery?.Dispose();
            }
        }

        /// <summary>
        /// Unlike capture, playback has no preconditions. The wrapper is created once and only
        /// restarted on later calls.
        /// </summary>
        public void EnableAudioPlayback()
        {
            lock (_audioLifecycleLock)
            {
                _audioPlaybackRecovery ??= new RecoveringAudioDevice<AudioPlaybackService>(
                    () => new AudioPlaybackService(),
                    device => device.Start(),
                    device => device.GetTelemetrySnapshot().Started,
                    AttachAudioPlaybackHandlers,
                    DetachAudioPlaybackHandlers,
                    changed => new AudioEndpointWatcher(
                        true,
                        false,
                        changed),
                    Log,
                    retryMs: InputWatchdogIntervalMs,
                    400);

                _audioPlaybackRecovery.Start();
            }
        }

        public void DisableAudioPlayback()
        {
            lock (_audioLifecycleLock)
            {
                var recovery = _audioPlaybackRecovery;
                _audioPlaybackRecovery = null;
                recovery?.Dispose();
            }
        }

        /// <summary>
        /// Reads the peer connection once into a local, so a concurrent teardown that nulls the
        /// field cannot cause a null dereference mid-send. Every exception is caught so the capture
        /// callback keeps running.
        /// </summary>
        private void OnEncodedAudioSample(uint rtpUnits, byte[] encoded)
        {
            var pc = _pc;
            if (pc == null) return;
            try
            {
                pc.SendAudio(rtpUnits, encoded);
                var sent = Interlocked.Increment(ref _audioFramesSent);
                // Logs the first five frames and then every 250th, which keeps a per-frame audio
                // path from flooding the log.
                if (sent <= 5 || sent % 250 == 0)
                    Log($"SendAudio #{sent} dur={rtpUnits} len={encoded.Length}");
            }
            catch (ObjectDisposedException) { /* shutdown race — drop frame silently */ }
            catch (InvalidOperationException ex) { Log("SendAudio state ERR: " + ex.Message); }
            catch (Exception ex) { Log("SendAudio ERR: " + ex.Message); }
        }
        /// <summary>
        /// Reference-counts overlapping transfers. Only the 0→1 transition logs the start, and only
        /// reaching 0 logs the totals.
        /// </summary>
        public void NotifyFileTransferBusy(bool busy)
        {
            if (busy)
            {
                if (Interlocked.Increment(ref _fileTransferBusyCount) == 1)
                    Log("FileQoS: transferencia ativa; arquivo cede ao video/input");
                return;
            }

            var remaining = Interlocked.Decrement(ref _fileTransferBusyCount);
            // An unmatched "not busy" call would push the count below zero. It is reset to 0 so
            // the next busy call still counts as the first.
            if (remaining < 0)
            {
                Interlocked.Exchange(ref _fileTransferBusyCount, 0);
                remaining = 0;
            }

            if (remaining == 0)
            {
                Log(
                    $"FileQoS: transferencia encerrada evaluations={Interlocked.Read(ref _fileTransferQosEvaluations)} yields={Interlocked.Read(ref _fileTransferQosYieldDecisions)}");
            }
        }

        /// <summary>
        /// Collects RTT, video pacer and congestion figures, plus input channel buffering, into one
        /// sample for the policy. Every call is counted, and results whose high watermark is 512
        /// KiB or less are also counted as yield decisions.
        /// </summary>
        public FileTransferQoSDecision GetFileTransferQoSDecision()
        {
            var sample = new FileTransferQoSSample(
                RttMs,
                VideoPacerQueueDelayMs,
                VideoPacerQueuedBytes,
                VideoBytesInFlight,
                VideoCongestionWindowBytes,
                InputHighChannelBufferedAmount,
                InputMoveChannelBufferedAmount);
            var result = FileTransferQoSPolicy.Evaluate(in sample);
            Interlocked.Increment(ref _fileTransferQosEvaluations);
            if (result.BufferedAmountHighWatermarkBytes <= 512UL * 1024UL)
                Interlocked.Increment(ref _fileTransferQosYieldDecisions);
            return result;
        }

        public long FileTransferQosEvaluations => Interlocked.Read(ref _fileTransferQosEvaluations);

        public long FileTransferQosYieldDecisions => Interlocked.Read(ref _fileTransferQosYieldDecisions);

        public void SetPacingRate(int targetBitrateKbps)
        {
            _pacer?.SetPacingRate(targetBitrateKbps);
        }

        /// <summary>
        /// Negative inputs are stored as 0.
        /// </summary>
        public void SetVideoCongestionWindowBytes(long bytes) =>
            Interlocked.Exchange(ref _videoCongestionWindowBytes, Math.Max(0, bytes));

        public long VideoCongestionWindowBytes => Interlocked.Read(ref _videoCongestionWindowBytes);
        // No-drain CC must account its own unacked packets.
        public long VideoBytesInFlight => TwccProcessor.ExpireStalePackets(Environment.TickCount64);

        /// <summary>
        /// A missing pacer rejects with infinite delay. Otherwise the queue policy decides first,
        /// and only an admitted frame is then checked against pacer packet capacity.
        /// </summary>
        public VideoQueueAdmissionDecision EvaluateVideoQueueAdmission(int estimatedFrameBytes, bool keyframePending)
        {
            var pacer = _pacer;
            if (pacer == null)
                return new VideoQueueAdmissionDecision(false, false, "queue-no-pacer", double.PositiveInfinity);

            var (queuedBytes, transportAgeMs) = GetVideoTransportBacklog();
            var decision = VideoQueueControllerPolicy.EvaluateAdmission(
                pacer.QueueDelayMs,
                pacer.NormalQueuedBytes,
                estimatedFrameBytes,
                pacer.SustainedPacingRateBps,
                keyframePending,
                transportAgeMs,
                queuedBytes);
            if (!decision.Admit)
                return decision;

            const int payloadBudgetPerPacket = 1100 + 60;
            // Estimates packets as ceil(bytes / 1160) + 8, with at least 1 byte assumed. A
            // 5000-byte frame gives (5000 + 1159) / 1160 = 5, plus 8 = 13 packets. A 0-byte frame
            // gives 1 + 8 = 9.
            var estimatedPackets = Math.Max(1, (Math.Max(1, estimatedFrameBytes) + payloadBudgetPerPacket - 1) / payloadBudgetPerPacket + 8);
            if (!pacer.CanAcceptNormalFrame(estimatedPackets, keyframePending))
                return decision with { Admit = false, Reason = "queue-capacity" };
            return decision;
        }

        /// <summary>
        /// Returns (0, 0) when there is no peer connection or RTP channel. The age is reported only
        /// while media bytes are queued, so an empty media queue never reports a stale age.
        /// </summary>
        private (long QueuedBytes, double AgeMs) GetVideoTransportBacklog()
        {
            var channel = _pc?.GetRtpChannel();
            if (channel == null)
                return (0, 0d);

            // The high-priority path is traffic-class bounded and always interleaved
            // ahead of media. Counting it here creates a nominal queue stall and
            // freezes video output while input-plane recovery runs.
            var mediaQueuedBytes = Math.Max(
                0,
                Math.Max(0, channel.DirectTcpQueuedBytes) - Math.Max(0, channel.DirectTcpPriorityQueuedBytes));
            return (mediaQueuedBytes, mediaQueuedBytes > 0 ? channel.DirectTcpQueueAgeMs : 0d);
        }

        public bool CanAdmitVideoFrame(int estimatedFrameBytes, bool keyframePending)
            => EvaluateVideoQueueAdmission(estimatedFrameBytes, keyframePending).Admit;

        /// <summary>
        /// Returns the pacer's discard count, or 0 when there is no pacer.
        /// </summary>
        public int PruneVideoQueueForFreshness() => _pacer?.DiscardNormalQueueForFreshKeyframe() ?? 0;

        public ReadyEncodedFrameDrainDecision EvaluateReadyVideoFrameDrain(int encodedFrameBytes, bool isKeyframe, double frameAgeMs)
        {
            const int payloadBudgetPerPacket = 1100 + 60;
            // Uses the same packet estimate as queue admission, so both checks size a frame
            // identically.
            var estimatedPackets = Math.Max(1, (Math.Max(1, encodedFrameBytes) + payloadBudgetPerPacket - 1) / payloadBudgetPerPacket + 8);
            var pacer = _pacer;
            // Without a pacer, the policy is given no capacity, infinite queue delay, zero rate
            // and zero queued bytes.
            var hasCapacity = pacer?.CanAcceptNormalFrame(estimatedPackets, isKeyframe) ?? false;
            var (queuedBytes, transportAgeMs) = GetVideoTransportBacklog();
            return ReadyEncodedFrameDrainPolicy.Evaluate(
                true,
                hasCapacity,
                isKeyframe,
                pacer?.QueueDelayMs ?? double.PositiveInfinity,
                frameAgeMs,
                transportAgeMs,
                queuedBytes,
                encodedFrameBytes,
                pacer?.SustainedPacingRateBps ?? 0,
                pacer?.NormalQueuedBytes ?? 0);
        }

        /// <summary>
        /// Passes a frame age of 0, so age plays no part in this shortcut's verdict.
        /// </summary>
        public bool CanDrainReadyVideoFrame(int encodedFrameBytes, bool isKeyframe) =>
            EvaluateReadyVideoFrameDrain(encodedFrameBytes, isKeyframe, 0).Drain;

        public void SetPacingProfile(bool isLan, bool strictCeiling = false)
        {
            // LAN paths pace at 1.5× and WAN paths at 1.15×. strictCeiling overrides both to 1.0.
            // The profile is logged even when no pacer exists to receive it.
            var factor = isLan ? 1.5 : 1.15;
            if (strictCeiling)
                factor = 1.0;
            _pacer?.SetPacingFactor(factor);
            Log($"Pacing profile: direct-p2p path={(isLan ? "lan" : "wan")} factor={factor:F2} strict_ceiling={(strictCeiling ? 1 : 0)}");
        }

        public double VideoPacerQueueDelayMs => _pacer?.QueueDelayMs ?? 0;
        public long VideoPacerSendErrors => _pacer?.TotalSendErrors ?? 0;
        public string VideoPacerLastSendErrorType => _pacer?.LastSendErrorType ?? string.Empty;
        public int VideoPacerLastSocketErrorCode => _pacer?.LastSocketErrorCode ?? 0;
        public long VideoPacerSendPending => _pacer?.TotalSendPending ?? 0;
        public long VideoPacerSendStalls => _pacer?.TotalSendStalls ?? 0;
        public int VideoBoostRateKbps => _pacer?.LastBoostRateKbps ?? 0;
        public int VideoBoostRequestedKbps => _pacer?.LastBoostRequestedKbps ?? 0;
        /// <summary>
        /// Returns 0 with no active ICE path. Otherwise it returns a fingerprint of both endpoints,
        /// so it changes when the nominated pair changes.
        /// </summary>
        public int NominatedPathId
        {
            get
            {
                var path = GetActiveIcePath();
                return path == null ? 0 :
                    NominatedPathFingerprint.Compute(path.Value.LocalIp, path.Value.LocalPort,
                        path.Value.RemoteIp, path.Value.RemotePort);
            }
        }
        public long VideoPacerEnqueued => _pacer?.TotalEnqueued ?? 0;
        public long VideoPacerSent => _pacer?.TotalSent ?? 0;
        public long VideoBudgetEscapes => _pacer?.TotalBudgetEscapes ?? 0;
        public int NominatedLocalPort => GetActiveIcePath()?.LocalPort ?? 0;
        public int NominatedRemotePort => GetActiveIcePath()?.RemotePort ?? 0;
        public double VideoPacerPriorityQueueDelayMs => _pacer?.PriorityQueueDelayMs ?? 0;
        public long VideoPacerQueuedBytes => _pacer?.QueuedBytes ?? 0;
        public long VideoPacerNormalQueuedBytes => _pacer?.NormalQueuedBytes ?? 0;
        public int VideoPacerQueueCount => _pacer?.QueueCount ?? 0;
        /// <summary>
        /// The fallback matches the WAN pacing factor used by SetPacingProfile.
        /// </summary>
        public double VideoPacerFactor => _pacer?.PacingFactor ?? 1.15;
        public long VideoPacerSustainedRateBps => _pacer?.SustainedPacingRateBps ?? 0;
        public double VideoPacerProjectedDrainMs(int estimatedFrameBytes)
            => FrameAdmissionFreshnessPolicy.ProjectedDrainMs(_pacer?.NormalQueuedBytes ?? 0, estimatedFrameBytes, _pacer?.SustainedPacingRateBps ?? 0);
        public int VideoPacerPriorityCount => _pacer?.PriorityQueueCount ?? 0;
        public long VideoPacerDroppedStale => _pacer?.DroppedTooOld ?? 0;
        public long VideoPacerDroppedFull => _pacer?.DroppedQueueFull ?? 0;
        public long VideoPacerDroppedPriority => _pacer?.DroppedPriorityFull ?? 0;
        public long VideoPacerDroppedSuperseded => _pacer?.DroppedSuperseded ?? 0;
        public long VideoPacerDroppedSupersededFrames => _pacer?.DroppedSupersededFrames ?? 0;
        public long VideoPacerDroppedStaleFrames => _pacer?.DroppedStaleFrames ?? 0;
        public long VideoPacerStartupBoostedFrames => _pacer?.StartupBoostedFrames ?? 0;
        public long VideoPacerRecoveryBoostedFrames => _pacer?.RecoveryBoostedFrames ?? 0;
        public long VideoFramesDroppedBeforePacketization =>
            Interlocked.Read(ref _videoFramesDroppedBeforePacketization);
        public long VideoDeadlineDrops => Interlocked.Read(ref _videoDeadlineDrops);
        public long VideoCapacityDrops => Interlocked.Read(ref _videoCapacityDrops);
        public long VideoPacketTtlDrops => Interlocked.Read(ref _videoPacketTtlDrops);
        public long VideoAtomicRejectDrops => Interlocked.Read(ref _videoAtomicRejectDrops);
        public int LastVideoAtomicRejectReasonCode => Volatile.Read(ref _lastVideoAtomicRejectReason);
        public int VideoLastDropReasonCode => Volatile.Read(ref _lastVideoDropReasonCode);
        public int VideoLastDropPacketCount => Volatile.Read(ref _lastVideoDropPacketCount);
        /// <summary>
        /// Stored in whole microseconds and converted back to milliseconds on read.
        /// </summary>
        public double VideoLastDropAgeMs => Interlocked.Read(ref _lastVideoDropAgeUs) / 1000d;
        public bool VideoLastDropWasKeyframe => Volatile.Read(ref _lastVideoDropWasKeyframe) != 0;

        /// <summary>
        /// The exchange with 0 clears the slot while reading it, so each recorded drop is reported
        /// once. Only the most recent drop survives, because recording overwrites the slot. Bits
        /// 0–7 hold the reason and bit 8 the keyframe flag.
        /// </summary>
        public bool TryConsumeVideoBackpressureDrop(out VideoFrameDropReason reason, out bool wasKeyframe)
        {
            var packed = Interlocked.Exchange(ref _videoBackpressureDropPending, 0);
            reason = (VideoFrameDropReason)(packed & 0xFF);
            wasKeyframe = (packed & 0x100) != 0;
            return reason != VideoFrameDropReason.None;
        }

        /// <summary>
        /// Every call raises the total. Only deadline, capacity, packet-TTL and atomic-reject
        /// reasons also have their own counter; any other reason counts only toward the total.
        /// </summary>
        private void RecordVideoPrePacketizationDrop(
            VideoFrameDropReason reason,
            bool wasKeyframe,
            int packetCount,
            double ageMs,
            RtpFrameEnqueueRejectReason atomicRejectReason = RtpFrameEnqueueRejectReason.None)
        {
            Interlocked.Increment(ref _videoFramesDroppedBeforePacketization);
            switch (reason)
            {
                case VideoFrameDropReason.DeadlineExpired:
                    Interlocked.Increment(ref _videoDeadlineDrops);
                    break;
                case VideoFrameDropReason.PacerCapacity:
                    Interlocked.Increment(ref _videoCapacityDrops);
                    break;
                case VideoFrameDropReason.PacketTtlExpired:
                    Interlocked.Increment(ref _videoPacketTtlDrops);
                    break;
                case VideoFrameDropReason.AtomicEnqueueRejected:
                    Interlocked.Increment(ref _videoAtomicRejectDrops);
                    Volatile.Write(ref _lastVideoAtomicRejectReason, (int)atomicRejectReason);
                    break;
            }

            // A keyframe drop with reason code r packs to r | 0x100 (256 + r). The reason is
            // masked to 8 bits so it cannot spill into the flag bit.
            var packed = ((int)reason & 0xFF) | (wasKeyframe ? 0x100 : 0);
            Interlocked.Exchange(ref _videoBackpressureDropPending, packed);
            Volatile.Write(ref _lastVideoDropReasonCode, (int)reason);
            Volatile.Write(ref _lastVideoDropPacketCount, Math.Max(0, packetCount));
            // Negative ages become 0. Milliseconds are rounded to microseconds, so 12.3456 ms is
            // stored as 12346.
            Interlocked.Exchange(
                ref _lastVideoDropAgeUs,
                (long)Math.Clamp(Math.Round(Math.Max(0, ageMs) * 1000), 0, long.MaxValue));
            Volatile.Write(ref _lastVideoDropWasKeyframe, wasKeyframe ? 1 : 0);
            AnomalyTelemetryRecorder.Record(
                "video_prepacket_drop",
                $"reason={reason} atomic_reason={atomicRejectReason} key={(wasKeyframe ? 1 : 0)} packets={packetCount} age_ms={ageMs:F1}");
        }

        /// <summary>
        /// A non-positive start tick means the capture time is unknown and yields 0. A start tick
        /// that is later than the current tick also yields 0 rather than a negative age.
        /// </summary>
        private static double FrameAgeMs(long captureStartedTicks)
        {
            if (captureStartedTicks <= 0)
                return 0;
            return Math.Max(0, Stopwatch.GetTimestamp() - captureStartedTicks)
                * 1000.0 / Stopwatch.Frequency;
        }

        // Consumes every transport failure recorded since the last call. A lost keyframe
        // takes precedence over a lost delta frame.
        public bool TryConsumeVideoTransportFailure(out bool wasKeyframe)
        {
            var packed = Interlocked.Exchange(ref _videoTransportFailurePending, 0);
            // A value of 2 is only written for a keyframe failure, so any value of 2 or more means
            // at least one keyframe was lost.
            wasKeyframe = packed >= 2;
            return packed != 0;
        }

        private void RecordVideoTransportFailure(uint timestamp, bool wasKeyframe, int packetCount)
        {
            Volatile.Write(ref _lastVideoSendFailureTimestamp, timestamp);
            Interlocked.Exchange(ref _lastVideoSendFailureTickMs, Environment.TickCount64);
            Interlocked.Increment(ref _txIncompleteFrames);
            // Encode as (wasKeyframe ? 2 : 1) so the precedence rule "any keyframe loss wins
            // over a delta loss" holds even when failures race on the codec threads, without a
            // lock. The consumer resets the slot to 0 with an atomic exchange.
            var packed = wasKeyframe ? 2 : 1;
            // The loop only ever raises the slot. If it already holds packed or higher, the loop
            // exits without writing, so a delta failure never downgrades a pending 2. On
            // contention it retries with the value it observed.
            for (int expected = Volatile.Read(ref _videoTransportFailurePending); expected < packed;)
            {
                int actual = Interlocked.CompareExchange(
                    ref _videoTransportFailurePending, packed, expected);
                if (actual == expected)
                    break;
                expected = actual;
            }

            Log($"FRAME TX SOCKET FAILURE ts={timestamp} key={(wasKeyframe ? 1 : 0)} dropped_packets={packetCount} recovery_pending=1");
            AnomalyTelemetryRecorder.Trigger(
                "video_socket_frame_failure",
                $"rtp_ts={timestamp} key={(wasKeyframe ? 1 : 0)} dropped_packets={packetCount}",
                TelemetrySessionId);
        }

        public NortaRel.Core.TelemetryDistributionSnapshot CaptureToRenderLatency =>
            _captureToRenderLatency.Snapshot(false);

        public long RxLateAfterFinalizeTotal => Interlocked.Read(ref _rxLateAfterFinalize);

        public long RxGapEventsTotal => Interlocked.Read(ref _rxGapEvents);

        /// <summary>
        /// Samples the current tick once so every age in the snapshot is measured from the same
        /// instant.
        /// </summary>
        public VideoTransportDiagnosticSnapshot GetVideoTransportDiagnosticSnapshot()
        {
            // Returns -1 for a tick that was never set (0 or below), keeping "never happened"
            // distinct from "just now".
            static long Age(long current, long tick) => tick <= 0 ? -1 : Math.Max(0, current - tick);

            var now = Environment.TickCount64;
            return new VideoTransportDiagnosticSnapshot(
                Interlocked.Read(ref _frameSendCount),
                Interlocked.Read(ref _videoRtpPacketsSent),
                Interlocked.Read(ref _videoRtpBytesSent),
                Interlocked.Read(ref _videoRtxPacketsSent),
                Volatile.Read(ref _lastVideoFrameQueuedTimestamp),
                Volatile.Read(ref _lastVideoPacketSentTimestamp),
                Volatile.Read(ref _lastVideoMarkerSentTimestamp),
                Volatile.Read(ref _lastVideoSendFailureTimestamp),
                Age(now, Interlocked.Read(ref _lastVideoFrameQueuedTickMs)),
                Age(now, Interlocked.Read(ref _lastVideoPacketSentTickMs)),
                Age(now, Interlocked.Read(ref _lastVideoMarkerSentTickMs)),
                Age(now, Interlocked.Read(ref _lastVideoSendFailureTickMs)),
                Interlocked.Read(ref _rtpPktCount),
                Interlocked.Read(ref _videoFramesReceived),
                Volatile.Read(ref _lastVideoRtpReceivedTimestamp),
                Volatile.Read(ref _lastVideoFrameReceivedTimestamp),
                Age(now, Interlocked.Read(ref _lastVideoRtpReceivedTickMs)),
                Age(now, Interlocked.Read(ref _lastVideoFrameReceivedTickMs)),
                _rxVideoFrames.Count,
                _completedRxVideoFrames.Count);
        }

        /// <summary>
        /// Only timestamps the tracker can complete produce a latency, so unknown or
        /// already-completed timestamps are ignored. Latencies of 500 ms or more also raise a
        /// triggered anomaly.
        /// </summary>
        public void ObserveRenderedFrame(uint rtpTimestamp)
        {
            if (!_frameLatencyTracker.TryComplete(rtpTimestamp, out var latencyMs))
                return;
            PerfCounter.Record("net.capture_to_render_ack_ms", latencyMs);
            _captureToRenderLatency.Add(latencyMs);
            AnomalyTelemetryRecorder.Record(
                "video_e2e",
                $"capture_to_render_ms={latencyMs:F1}");
            if (latencyMs >= 500)
            {
                AnomalyTelemetryRecorder.Trigger(
                    "video_e2e_latency_high",
                    $"capture_to_render_ms={latencyMs:F1} rtp_ts={rtpTimestamp}",
                    TelemetrySessionId);
            }
            // The compare-exchange from 0 to 1 makes the first-render trace event fire once per
            // value of the flag, even under concurrent calls.
            if (Interlocked.CompareExchange(ref _traceFirstRenderedAck, 1, 0) == 0)
                _activeConnectionTrace?.Event(
                    "first_video_render_ack",
                    $"rtp_ts={rtpTimestamp} capture_to_render_ack_ms={SessionQualityTelemetry.F(latencyMs, "F1")}");
        }

        private static int ExpectedRtpPacketsForNal(int nalLength)
        {
            return H264RtpPacketization.ExpectedPacketCountForNal(nalLength);
        }

        // ----- Diagnóstico do transporte mídia ------------------
        //
        // Contadores forenses por frame montados de pacotes RTP/H264 recebidos do
        // peer: faixa de sequência, faltantes estimados, fora-de-ordem e markers.
        private void TrackReceivedVideoPacket(bool acceptedStage, uint timestamp, ushort sequence,
            int payloadBytes, int markerBit, uint ssrc)
        {
            // Taken once so the tracker, the lateness check and the cleanup all use the same
            // receive time.
            var receivedTicks = Stopwatch.GetTimestamp();
            // A packet that reaches the accepted stage for a timestamp already finalized is
            // counted as late. It is still tracked below.
            if (acceptedStage && _completedRxVideoFrames.ContainsKey(timestamp))
            {
                Interlocked.Increment(ref _rxLateAfterFinalize);
                _activeConnectionTrace?.Event("rtp_late_after_finalize", $"rtp_ts={timestamp} seq={sequence} marker={markerBit} payload_bytes={payloadBytes}");
                AnomalyTelemetryRecorder.Record("rtp_late", $"rtp_ts={timestamp} seq={sequence} marker={markerBit}");
            }
            // Each acquire is paired with the Release in the finally block. The early return
            // inside the lock still releases the frame state.
            var frame = AcquireRxFrameState(timestamp);
            try
            {
                // Sequence continuity is measured only at the delivered stage, per SSRC, and any
                // gap it reports is added to this frame's inter-frame missing count.
                if (!acceptedStage)
                {
                    // Only the sequence gap between consecutively delivered frames is a
                    // signal. Packets dropped before depacketization leave no trace in the
                    // in-frame RTP sequence range; counting arithmetic gaps made ordinary
                    // H.264 single-NAL frames look full of missing RTP packets.
                    var interFrameMissingCount = _deliveredSequenceContinuity.Observe(ssrc, sequence);
                    if (interFrameMissingCount > 0)
                        Interlocked.Add(ref frame.InterFrameMissingCount, interFrameMissingCount);
                }
                // Accepted-stage and delivered-stage packets are kept in separate trackers, each
                // with its own lock.
                var packetState = acceptedStage ? frame.Accepted : frame.Delivered;
                lock (packetState.Sync)
                    if (!packetState.Tracker.Observe(sequence, payloadBytes, markerBit, receivedTicks))
                        return;
            }
            finally
            {
                frame.Release();
            }
            // Cleanup runs after the frame state is released, using this packet's receive time.
            MaybeCleanupReceivedVideoDiagnostics(receivedTicks);
        }

        /// <summary>
        /// A missing state or an empty tracker gives an all-zero record. Receive time spans the
        /// first to last packet, converted from Stopwatch ticks. For example, 20000 ticks at 10 MHz
        /// is 2 ms.
        /// </summary>
        private static VideoFrameTransportDiagnostics BuildTransportDiagnostics(uint timestamp, RxFramePacketState? state)
        {
            if (state == null)
                return new VideoFrameTransportDiagnostics(timestamp, 0, 0, 0, 0, 0, 0, 0, 0);
            lock (state.Sync)
            {
                var s = state.Tracker.Snapshot();
                if (s.PacketCount <= 0)
                    return new VideoFrameTransportDiagnostics(timestamp, 0, 0, 0, 0, 0, 0, 0, 0);
                var receiveMs = (s.LastTick - s.FirstTick) * 1000.0 / Stopwatch.Frequency;
                return new VideoFrameTransportDiagnostics(timestamp, s.FirstSequence, s.LastSequence,
                    s.PacketCount, s.PayloadBytes, s.MissingEstimated, s.OutOfOrderCount,
                    s.MarkerCount, receiveMs);
            }
        }

        /// <summary>
        /// Returns null when there is no state for the frame. Otherwise it reads the tracker under
        /// its lock, as BuildTransportDiagnostics does.
        /// </summary>
        private static ushort? FirstMissingSequence(RxFramePacketState? state)
        {
            if (state == null) return null;
            lock (state.Sync)
                return state.Tracker.FirstMissingSequence();
        }
    }
}
