using System.ComponentModel;

using NAudio.Wave;

using NortaRel.Core;
using NortaRel.Media.Video;

namespace NortaRel.Media.Audio;

/// <summary>
/// Barebone audio playback service. Receives Opus bytes via callback,
/// decodes into a single reusable PCM buffer on the SIP/audio thread,
/// and DEEP-COPIES each frame into a rented buffer appended to a
/// BufferedWaveProvider. NAudio's WaveOutEvent reads from that provider
/// on its own thread.
///
/// NO DSP (no LowPass filter, no overlap-and-add):
///   • Reusable decoder (no per-frame Decoder allocation)
///   • Deep copy into a rented buffer (no pool buffer aliasing)
///   • Standard AddSamples API
///   • NAudio.WinMM.WaveOutEvent output
///
/// Robust against decode failures (just logs). Adapts to underruns
/// by rebuffering with silence until enough audio has arrived again.
/// </summary>
internal sealed class AudioPlaybackService : IDisposable
{
    private static readonly string _logFile = LogHelper.GetPath("audioplay.log");

    private const int OPUS_SAMPLE_RATE = 48000;
    private const int OPUS_CHANNELS    = 1;
    private const int BITS_PER_SAMPLE  = 16;

    /// <summary>
    /// Initial prebuffer target that the adaptive controller adjusts from.
    /// </summary>
    private const int INITIAL_BUFFER_MS = 150;

    /// <summary>
    /// Physical provider/buffer limit. The adaptive target is intentionally much
    /// smaller: the physical buffer may hold enough audio to ride out a Frigate
    /// half-second pacing gap, but normal playback is immediately trimmed back to
    /// the current adaptive target unless a confirmed underrun
    /// forces the target to grow again.
    /// </summary>
    private const int PHYSICAL_BUFFER_MS = 800;

    private ReusableOpusDecoder? _opusDecoder;
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _waveProvider;
    private UnderrunTrackingWaveProvider? _trackingProvider;
    private bool _intentionalSilence;
    private volatile bool _started;

    // Stats
    private long _statPacketsReceived;
    private long _statSamplesDecoded;
    private long _statDecodeErrors;
    private long _statPotentialUnderruns;
    private long _statConfirmedUnderruns;
    private long _statConfirmedUnderrunBytes;
    private long _statBufferOverflows;
    private long _statOverflowBytes;
    private long _statLatencyTrims;
    private long _statLatencyTrimmedBytes;
    private long _lastLatencyTrimTick;
    private long _statDeviceStarts;
    private long _statDeviceStartFailures;
    private long _statRebuffers;
    private long _statRebufferRecoveries;
    private long _lastRebufferTick;
    private long _startedTick;
    private long _lastPacketTick;
    private long _lastUnderrunTick;
    private long _lastConfirmedUnderrunTick;
    private int _playbackPrimed;
    private int _playbackStartGate;

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    // ADAPTIVE JITTER CONTROLLER
    private readonly AdaptiveJitterController _jitterCtrl = new();
    private readonly AudioSilenceSuspensionPolicy _silencePolicy = new(peakThreshold: 64, silentFramesBeforeSuspend: 25);
    private volatile int _adaptiveTargetMs = INITIAL_BUFFER_MS;

    private float _volume = 1.0f;
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = Math.Clamp(value, 0f, 1f);
            try
            {
                if (_waveOut is not null) _waveOut.Volume = _volume;
            }
            catch (Exception ex)
            {
                Log($"Volume set ERR: {ex.Message}");
            }
        }
    }

    public AudioPlaybackService()
    {
        _opusDecoder = new ReusableOpusDecoder(sampleRate: OPUS_SAMPLE_RATE, channels: OPUS_CHANNELS);
    }

    public bool Start()
    {
        // Repeat calls after a successful Start do nothing; a failed Start leaves _started false
        // so it can be retried.
        if (_started) return true;
        try
        {
            // Reset adaptive controller for the new session
            _jitterCtrl.Reset();
            _adaptiveTargetMs = INITIAL_BUFFER_MS;
            Interlocked.Exchange(ref _lastConfirmedUnderrunTick, 0L);
            Interlocked.Exchange(ref _lastRebufferTick, 0L);

            var format = new WaveFormat(OPUS_SAMPLE_RATE, BITS_PER_SAMPLE, OPUS_CHANNELS);

            // Physical provider can ride out a half-second pressure/pacing gap, but
            // prebuffer/output latency is controlled separately by the adaptive
            // jitter controller. Do NOT allow the provider to become a second high-latency
            // jitter buffer.
            // Keep the physical provider deeper than the adaptive target: it is only
            // a trim/overflow ceiling, not the latency control used by the jitter
            // controller. This avoids reacting to ordinary Frigate two-peer pressure
            // gaps while normal playback remains near the adaptive target.
            _waveProvider = new BufferedWaveProvider(format)
            {
                BufferDuration = TimeSpan.FromMilliseconds(PHYSICAL_BUFFER_MS),
                DiscardOnBufferOverflow = true
            };

            // WaveOutEvent: callback-driven Windows waveOut with backpressure.
            try { _waveOut?.Dispose(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            _waveOut = new WaveOutEvent
            {
                // IMPORTANT: keep the WaveOut/device latency smaller than the BufferedWaveProvider.
                // NAudio will otherwise recreate/extend the provider buffer to match DesiredLatency,
                // undoing the intended 800 ms ceiling.
                DesiredLatency = INITIAL_BUFFER_MS,
                NumberOfBuffers  = 3
            };
            _trackingProvider = new UnderrunTrackingWaveProvider(
                _waveProvider,
                OnPlaybackReadDeficit,
                GetRecoveryTargetBytes,
                OnPlaybackRecovered);
            _waveOut.Init(_trackingProvider);
            _waveOut.Volume = _volume;
            _started = true;
            _startedTick = Environment.TickCount64;
            _lastPacketTick = 0;
            _silencePolicy.Reset();
            Volatile.Write(ref _intentionalSilence, false);
            // Playback is not started here; the device waits until TryStartPlaybackWhenBuffered
            // sees enough prebuffer.
            Interlocked.Exchange(ref _playbackPrimed, 0);
            Interlocked.Exchange(ref _playbackStartGate, 0);
            Interlocked.Increment(ref _statDeviceStarts);

            Log($"AudioPlayback READY ({OPUS_SAMPLE_RATE}Hz mono, prebuffer={_adaptiveTargetMs}ms, adaptive=[80..400]ms, vol={_volume:F2})");
            return true;
        }
        catch (Exception ex)
        {
            Log($"Start FAIL: {ex.GetType().Name}: {ex.Message}");
            Interlocked.Increment(ref _statDeviceStartFailures);
            _started = false;
            if (_waveOut is not null)
            {
                try { _waveOut.Dispose(); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                catch (Win32Exception) { }
                _waveOut = null;
            }
            _trackingProvider = null;
            _waveProvider = null;
            return false;
        }
    }

    public void Stop()
    {
        if (!_started) return;
        // _playbackPrimed and the start gate are not cleared here; Start resets them before the
        // next session.
        _started = false;
        Volatile.Write(ref _intentionalSilence, false);
        _silencePolicy.Reset();
        try
        {
            _waveOut?.Stop();
            Log($"STOP - stats: pkts={_statPacketsReceived} samples={_statSamplesDecoded} decodeErr={_statDecodeErrors} " +
                $"lowBuffer={_statPotentialUnderruns} underruns={_statConfirmedUnderruns} underrunBytes={_statConfirmedUnderrunBytes} rebuffers={_statRebuffers} recovered={_statRebufferRecoveries} {_jitterCtrl.GetStatsString()}");
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException ex)
        {
            Log($"Stop state ERR: {ex.Message}");
        }
        catch (Win32Exception ex)
        {
            Log($"Stop WaveOut ERR: {ex.Message}");
        }
    }

    public void OnAudioPacket(byte[]? opusPayload)
    {
        if (!_started || _opusDecoder is null || _waveProvider is null) return;
        if (opusPayload is null || opusPayload.Length == 0) return;

        try
        {
            _statPacketsReceived++;

            // Adaptive jitter monitoring. Record inter-packet TIMING, not a
            // playback-buffer scale derived from decoded PCM bytes.
            long now = Environment.TickCount64;
            // Exchange returns the previous arrival time; zero means this is the first packet
            // since Start.
            long lastTick = Interlocked.Exchange(ref _lastPacketTick, now);
            double contiguousMs = _waveProvider.BufferedDuration.TotalMilliseconds;
            // Half the adaptive target, never under 10 ms; for example, 150 ms gives 75 ms.
            double lowBufferThresholdMs = Math.Max(10, _adaptiveTargetMs * 0.5);
            // A low buffer counts as a potential underrun only after 1 s of uptime, once playback
            // has started, when the packet gap exceeds 30 ms, and at most once per 500 ms.
            if (_startedTick > 0 &&
                now - _startedTick > 1000 &&
                Volatile.Read(ref _playbackPrimed) != 0 &&
                contiguousMs < lowBufferThresholdMs &&
                lastTick > 0 &&
                now - lastTick > 30 && // unusual inter-packet gap, not just local buffer depth
                now - Interlocked.Read(ref _lastUnderrunTick) > 500)
            {
                Interlocked.Exchange(ref _lastUnderrunTick, now);
                Interlocked.Increment(ref _statPotentialUnderruns);
            }

            // Feed adaptive jitter controller for the prebuffer/output target.
            _jitterCtrl.OnPacketArrived();
            int newTargetMs = _jitterCtrl.GetTargetMs();
            if (newTargetMs != _adaptiveTargetMs)
            {
                Log($"Adaptive target changed: {_adaptiveTargetMs}ms -> {newTargetMs}ms ({_jitterCtrl.GetStatsString()})");
                _adaptiveTargetMs = newTargetMs;
            }

            // Decode the Opus payload into a reusable PCM buffer. No MemoryStream and no
            // per-frame PCM array are allocated by the decoder path.
            var decodedCount = _opusDecoder.Decode(opusPayload.AsSpan(), out var decoded);
            // Zero or a negative count means no samples came out, so nothing is appended and no
            // trim or start is attempted.
            if (decodedCount <= 0) return;

            ReadOnlySpan<short> pcmSamples = decoded.AsSpan(0, decodedCount);
            _statSamplesDecoded += decodedCount;
            bool globallyMute = _silencePolicy.ObserveFrame(pcmSamples);
            // 16-bit mono PCM, so two bytes per sample.
            int totalBytes = decodedCount * 2;

            // Do NOT pass the reusable decoder buffer to AddSamples. Rent a buffer,
            // copy into it, append it, then return it.
            byte[] ownedPcm = FrameBufferPool.Rent(totalBytes);
            try
            {
                System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcmSamples).CopyTo(ownedPcm);

                // Bound latency first, then append. The old order deliberately appended
                // logically silent PCM while muting output; every drained frame then had
                // to drain that silent backlog before live phone audio resumed. Mute must
                // mean "do not add new audio", not "append silence and play it later".
                TryBoundPlaybackLatency(now);

                // If the decoder produced more audio than the player will accept, the
                // provider drops old buffered data. That is a latency/convergence event.
                // Include it in diagnostics.
                int availableBefore = _waveProvider.BufferedBytes;
                int bufferLength = _waveProvider.BufferLength;
                if (availableBefore + totalBytes > bufferLength)
                {
                    Interlocked.Increment(ref _statBufferOverflows);
                    Interlocked.Add(ref _statOverflowBytes, availableBefore + totalBytes - bufferLength);
                }
                _waveProvider.AddSamples(ownedPcm, 0, totalBytes);
                // Set after the append, so deficits on the output thread during sustained silence
                // are not counted as underruns.
                Volatile.Write(ref _intentionalSilence, globallyMute);
                TryStartPlaybackWhenBuffered();
            }
            finally
            {
                FrameBufferPool.Return(ownedPcm);
            }
        }
        catch (Exception ex)
        {
            // Any exception in packet handling, not just a decode failure, lands here. The first
            // one is logged with up to 16 payload bytes, then every 50th.
            _statDecodeErrors++;
            if (_statDecodeErrors == 1)
            {
                var bytes = opusPayload.Length;
                var hex = new System.Text.StringBuilder();
                var n = Math.Min(16, bytes);
                for (int i = 0; i < n; i++) hex.Append(opusPayload[i].ToString("X2"));
                Log($"Decode ERR #1: {ex.GetType().Name}: {ex.Message} | payload_len={bytes} first_bytes={hex}{(bytes > n ? "..." : "")}");
            }
            else if (_statDecodeErrors % 50 == 0)
            {
                Log($"Decode ERR #{_statDecodeErrors}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Drops the oldest buffered PCM down to the adaptive target plus a margin. Runs only after
    /// playback has started and at most once per 2000 ms, so the provider can run deeper than the
    /// target between trims.
    /// </summary>
    private void TryBoundPlaybackLatency(long nowTick)
    {
        if (_waveProvider is null || Volatile.Read(ref _playbackPrimed) == 0) return;

        var lastTrim = Interlocked.Read(ref _lastLatencyTrimTick);
        if (lastTrim > 0 && nowTick - lastTrim < 2000) return;

        var format = _waveProvider.WaveFormat;
        double bufferedMs = _waveProvider.BufferedDuration.TotalMilliseconds;
        int discard = AudioPlaybackLatencyPolicy.CalculateDiscardBytes(
            bufferedMs, _adaptiveTargetMs, format.AverageBytesPerSecond, format.BlockAlign);
        if (discard <= 0) return;

        // Claim the trim slot before consuming. This simple compare-and-swap keeps
        // normal Opus packet processing from performing latency trims continuously.
        if (Interlocked.CompareExchange(ref _lastLatencyTrimTick, nowTick, lastTrim) != lastTrim) return;

        // Leave a little margin above the target so the deferred output start is
        // less likely to stall immediately after trimming. The Read call is the
        // actual non-blocking, buffer-lock-protected discard operation.
        int targetBytes = Math.Max(160, _adaptiveTargetMs + 60);
        int targetWithMarginBytes = format.AverageBytesPerSecond * targetBytes / 1000;
        targetWithMarginBytes -= targetWithMarginBytes % Math.Max(1, format.BlockAlign);
        int discarded = 0;
        int chunk = Math.Min(discard, 64 * 1024);
        chunk -= chunk % Math.Max(1, format.BlockAlign);
        byte[] discardBuffer = FrameBufferPool.Rent(Math.Max(format.BlockAlign, chunk));
        try
        {
            // Each pass re-reads BufferedBytes because the output thread drains the same provider
            // concurrently; the loop stops at the margin even if the policy asked for more.
            while (discarded < discard)
            {
                int wanted = Math.Min(
                    Math.Max(0, _waveProvider.BufferedBytes - targetWithMarginBytes),
                    Math.Min(discardBuffer.Length, discard - discarded));
                wanted -= wanted % Math.Max(1, format.BlockAlign);
                if (wanted <= 0) break;
                int read = _waveProvider.Read(discardBuffer, 0, wanted);
                if (read <= 0) break;
                discarded += read;
            }
        }
        finally
        {
            FrameBufferPool.Return(discardBuffer);
        }

        if (discarded > 0)
        {
            Interlocked.Increment(ref _statLatencyTrims);
            Interlocked.Add(ref _statLatencyTrimmedBytes, discarded);
            double discardedMs = discarded * 1000.0 / format.AverageBytesPerSecond;
            Log($"AudioPlayback latency bounded: buffer={bufferedMs:F0}ms target={_adaptiveTargetMs}ms discarded={discardedMs:F0}ms");
        }
    }

    /// <summary>
    /// Keep the Windows output callback stopped until the bounded buffer is
    /// prebuffered enough to start cleanly. Once started, NAudio's callback thread
    /// remains running for the call so output silence can be a real PCM buffer
    /// rather than a stopped device.
    /// </summary>
    private void TryStartPlaybackWhenBuffered()
    {
        if (!_started || _waveOut is null || _waveProvider is null) return;
        if (Volatile.Read(ref _playbackPrimed) != 0) return;

        // The start threshold is capped at INITIAL_BUFFER_MS, so a grown adaptive target never
        // delays first output past 150 ms; the floor is 80 ms.
        int prebufferTarget = Math.Clamp(_adaptiveTargetMs, 80, INITIAL_BUFFER_MS);
        double availableMs = _waveProvider.BufferedDuration.TotalMilliseconds;
        if (availableMs < prebufferTarget) return;
        // The gate makes concurrent packets attempt Play only once. It is reopened if Play throws,
        // so a later packet can retry.
        if (Interlocked.CompareExchange(ref _playbackStartGate, 1, 0) != 0) return;

        try
        {
            _waveOut.Play();
            Volatile.Write(ref _playbackPrimed, 1);
            Log($"AudioPlayback PLAY prebuffered={availableMs:F0}ms target={prebufferTarget}ms");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            Interlocked.Exchange(ref _playbackStartGate, 0);
            Log($"AudioPlayback PLAY ERR: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Recovery threshold is the adaptive target plus 30 ms, clamped to 150..250 ms. Example: a 100
    /// ms target gives 150 ms, which is 14,400 bytes at 96,000 bytes/s.
    /// </summary>
    private int GetRecoveryTargetBytes()
    {
        int targetMs = Math.Clamp(
            _adaptiveTargetMs + 30,
            INITIAL_BUFFER_MS,
            250);
        // The fallbacks match 48 kHz mono 16-bit: 96,000 bytes/s and 2-byte blocks.
        var averageBytesPerSecond = _waveProvider?.WaveFormat.AverageBytesPerSecond ?? 96_000;
        var blockAlign = _waveProvider?.WaveFormat.BlockAlign ?? 2;
        int targetBytes = Math.Max(blockAlign, averageBytesPerSecond * targetMs / 1000);
        return targetBytes - (targetBytes % blockAlign);
    }

    private void OnPlaybackRecovered(int availableBytes)
    {
        Interlocked.Increment(ref _statRebufferRecoveries);
        // Assumes the fixed 96,000 bytes/s format (48 kHz × 2 bytes × 1 channel).
        double availableMs = availableBytes * 1000.0 / 96_000.0;
        Log($"AudioPlayback REBUFFER recovered={availableMs:F0}ms target={_adaptiveTargetMs}ms");
    }

    /// <summary>
    /// NAudio's provider has no sequence/timing metadata, so a transient empty read and
    /// deliberate silence are otherwise indistinguishable. Count an underrun only when
    /// the buffered provider data cannot satisfy the requested read and the output is
    /// not intentionally silent.
    /// </summary>
    private void OnPlaybackReadDeficit(int requestedBytes, int availableBytes)
    {
        if (!_started || Volatile.Read(ref _playbackPrimed) == 0) return;
        if (Volatile.Read(ref _intentionalSilence)) return;

        // Potential underruns are counted on the packet thread from arrival gaps. This is the
        // confirmed path: it runs on the output callback when a read really came up short.
        int deficitBytes = Math.Max(0, requestedBytes - availableBytes);
        if (deficitBytes == 0) return;

        Interlocked.Add(ref _statConfirmedUnderrunBytes, deficitBytes);

        long now = Environment.TickCount64;
        long lastEvent = Interlocked.Read(ref _lastConfirmedUnderrunTick);
        // Deficit bytes are always accumulated, but events within 100 ms of the last one collapse
        // into one, so a single dropout spanning several callbacks grows the jitter target only
        // once.
        if (lastEvent > 0 && now - lastEvent < 100) return;
        Interlocked.Exchange(ref _lastConfirmedUnderrunTick, now);

        var underrunEvents = Interlocked.Increment(ref _statConfirmedUnderruns);
        int newTarget = _jitterCtrl.OnConfirmedUnderrun();
        // Takes the maximum so an underrun can only raise the target here; lowering it is left to
        // the packet path through GetTargetMs.
        _adaptiveTargetMs = Math.Max(_adaptiveTargetMs, newTarget);

        if (_trackingProvider?.EnterRebuffering() == true)
        {
            Interlocked.Increment(ref _statRebuffers);
            Interlocked.Exchange(ref _lastRebufferTick, now);
        }

        if (underrunEvents <= 3 || underrunEvents % 25 == 0)
        {
            double deficitMs = deficitBytes * 1000.0 / 96_000.0;
            Log($"Confirmed underrun #{underrunEvents}: available={availableBytes} requested={requestedBytes} deficit_ms={deficitMs:F1}");
        }
    }

    /// <summary>Diagnostic-only snapshot; does not alter jitter or playback state.</summary>
    public AudioPlaybackTelemetrySnapshot GetTelemetrySnapshot()
    {
        var jitter = _jitterCtrl.GetSnapshot();
        double bufferedMs = 0;
        try { bufferedMs = _waveProvider?.BufferedDuration.TotalMilliseconds ?? 0; }
        catch (InvalidOperationException) { /* Stop/Dispose race */ }

        return new AudioPlaybackTelemetrySnapshot(
            _started,
            Interlocked.Read(ref _statPacketsReceived),
            Interlocked.Read(ref _statSamplesDecoded),
            Interlocked.Read(ref _statDecodeErrors),
            jitter.TargetMs,
            jitter.P95Ms,
            jitter.WindowCount,
            jitter.LearnedFloorMs,
            jitter.LastUnderrunAgeMs,
            jitter.FloorHoldRemainingMs,
            bufferedMs,
            Interlocked.Read(ref _statPotentialUnderruns),
            Interlocked.Read(ref _statConfirmedUnderruns),
            Interlocked.Read(ref _statConfirmedUnderrunBytes),
            Interlocked.Read(ref _lastConfirmedUnderrunTick) > 0
                ? Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastConfirmedUnderrunTick))
                : -1,
            Volatile.Read(ref _playbackPrimed) != 0,
            _trackingProvider?.IsRebuffering ?? false,
            Interlocked.Read(ref _statRebuffers),
            Interlocked.Read(ref _statRebufferRecoveries),
            Interlocked.Read(ref _lastRebufferTick) > 0
                ? Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastRebufferTick))
                : -1,
            Interlocked.Read(ref _statBufferOverflows),
            Interlocked.Read(ref _statOverflowBytes),
            Interlocked.Read(ref _statLatencyTrims),
            Interlocked.Read(ref _statLatencyTrimmedBytes),
            Interlocked.Read(ref _statDeviceStarts),
            Interlocked.Read(ref _statDeviceStartFailures));
    }

    public void Dispose()
    {
        try { Stop(); } catch (InvalidOperationException) { } catch (Win32Exception) { }
        try { _waveOut?.Dispose(); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
        _waveOut = null;
        _trackingProvider = null;
        _waveProvider = null;
        // Cleared last so callbacks still in flight stop treating read deficits as underruns.
        Volatile.Write(ref _playbackPrimed, 0);
    }

    /// <summary>
    /// Wraps the playback provider and detects underruns: reads where the
    /// underlying buffered bytes are less than what was requested.
    /// Each underrun = a potential crackle/pop heard by the user.
    /// </summary>
    private sealed class UnderrunTrackingWaveProvider : IWaveProvider
    {
        private readonly BufferedWaveProvider _inner;
        private readonly Action<int, int> _onDeficit;
        private readonly Func<int> _getRecoveryTargetBytes;
        private readonly Action<int> _onRecovered;
        private int _rebuffering;

        public UnderrunTrackingWaveProvider(
            BufferedWaveProvider inner,
            Action<int, int> onDeficit,
            Func<int> getRecoveryTargetBytes,
            Action<int> onRecovered)
        {
            _inner = inner;
            _onDeficit = onDeficit;
            _getRecoveryTargetBytes = getRecoveryTargetBytes;
            _onRecovered = onRecovered;
        }

        public WaveFormat WaveFormat => _inner.WaveFormat;
        public bool IsRebuffering => Volatile.Read(ref _rebuffering) != 0;
        public bool EnterRebuffering() => Interlocked.Exchange(ref _rebuffering, 1) == 0;

        /// <summary>
        /// While rebuffering, reads return zeroed buffers of the full requested count, so
        /// WaveOutEvent keeps running and hears silence rather than a stopped device.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            // A native output callback that drains an empty provider must not make
            // a 10 ms glitch immediately audible again. Once the provider is out of
            // PCM, hold silence until a small quantum has arrived and resume cleanly.
            if (IsRebuffering)
            {
                int bufferedDuringConvergence = _inner.BufferedBytes;
                // Recovery needs at least one full read request as well as the recovery target, so
                // playback does not resume only to underrun again on the next callback.
                int recoveryTarget = Math.Max(count, _getRecoveryTargetBytes());
                if (bufferedDuringConvergence < recoveryTarget)
                {
                    Array.Clear(buffer, offset, count);
                    return count;
                }
                Interlocked.Exchange(ref _rebuffering, 0);
                _onRecovered(bufferedDuringConvergence);
            }

            // Sampled before Read so the deficit reflects what the read could actually supply;
            // BufferedWaveProvider pads short reads with zeros, so the returned count alone would
            // not show it.
            int available = _inner.BufferedBytes;
            var read = _inner.Read(buffer, offset, count);
            if (available < count) _onDeficit(count, Math.Max(0, available));
            return read;
        }
    }
}
