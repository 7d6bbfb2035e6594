/*
 * Decodes mono 48 kHz Opus packets into 16-bit PCM and plays them through an NAudio WaveOutEvent
 * fed by a BufferedWaveProvider. Start builds the buffer, a tracking wrapper and the device, but
 * does not call Play. OnAudioPacket decodes each packet, trims excess backlog, records overflow
 * and appends the samples. It starts the device once the prebuffer reaches the start target. When
 * the device's pull comes up short, the wrapper raises the adaptive target and plays zeros until a
 * recovery level is buffered. Start, Stop, packet handling and Dispose share one lock, while the
 * device read callback and telemetry use Interlocked/Volatile fields without it.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;
using NortaRel.Media.Video;

namespace NortaRel.Media.Audio;

internal sealed class AudioPlaybackService : IDisposable
{
    private const int OPUS_SAMPLE_RATE = 48000;
    private const int OPUS_CHANNELS = 1;
    private const int BITS_PER_SAMPLE = 16;
    /// <summary>
    /// Starting adaptive target, also used as the device's DesiredLatency and as the ceiling of the
    /// threshold that first starts playback.
    /// </summary>
    private const int INITIAL_BUFFER_MS = 150;

    // Buffer física do NAudio: precisa ser >= target máximo adaptivo (400ms)
    // com folga para acomodar bursts sem overflow. 800ms cobre jitter normal.
    private const int PHYSICAL_BUFFER_MS = 800;

    /// <summary>
    /// All diagnostics from this class go to this one log file through Log.
    /// </summary>
    private static readonly string _logFile = NortaRel.Core.LogHelper.GetPath("audioplay.log");

    private bool _disposed;
    /// <summary>
    /// Serializes Start, Stop, OnAudioPacket and Dispose. The device read callbacks never take this
    /// lock.
    /// </summary>
    private readonly object _lifecycleLock = new();

    private ReusableOpusDecoder? _opusDecoder;
    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _waveProvider;
    private UnderrunTrackingWaveProvider? _trackingProvider;
    /// <summary>
    /// Set after each enqueue from the silence policy and read by OnPlaybackReadDeficit, so
    /// shortfalls during a run of quiet frames are not counted as underruns.
    /// </summary>
    private bool _intentionalSilence;
    /// <summary>
    /// Volatile because the PlaybackStopped handler and TryStartPlaybackWhenBuffered can clear it
    /// as well as Start and Stop.
    /// </summary>
    private volatile bool _started;

    // ----- Stats para diagnostico -----
    private long _statPacketsReceived;
    private long _statSamplesDecoded;
    private long _statDecodeErrors;
    private long _statPotentialUnderruns;   // gap log-only: buffer esvaziou relativo ao target
    private long _statConfirmedUnderruns;   // WaveOut realmente faltou amostra de audio
    private long _statConfirmedUnderrunBytes;
    private long _statBufferOverflows;
    private long _statOverflowBytes;
    private long _statLatencyTrims;
    private long _statLatencyTrimmedBytes;
    /// <summary>
    /// Tick of the last latency trim claim, used to allow at most one trim attempt per 2 seconds.
    /// </summary>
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
    /// <summary>
    /// Becomes 1 only after Play succeeds. Trimming, low-buffer counting and confirmed-underrun
    /// counting are all skipped while it is 0.
    /// </summary>
    private int _playbackPrimed;
    /// <summary>
    /// Compare-and-swap gate so only one Play attempt runs per Start. It is reset to 0 if Play
    /// throws.
    /// </summary>
    private int _playbackStartGate;

    private static void Log(string msg) => NortaRel.Core.LogHelper.Write(_logFile, msg);

    // Jitter buffer adaptivo: pre-buffer dinamico em funcao da variancia real do gap entre pacotes
    private readonly AdaptiveJitterController _jitterCtrl = new();
    /// <summary>
    /// Threshold 64 replaces the class default of 4, so a frame whose peak magnitude is at most 64
    /// counts as quiet. After 25 quiet frames in a row the stream is marked silent.
    /// </summary>
    private readonly AudioSilenceSuspensionPolicy _silencePolicy = new(
        peakThreshold: 64,
        silentFramesBeforeSuspend: AudioSilenceSuspensionPolicy.DefaultSilentFramesBeforeSuspend);
    /// <summary>
    /// Written both on the packet path and from the device read callback, hence volatile.
    /// </summary>
    private volatile int _adaptiveTargetMs = INITIAL_BUFFER_MS;

    // ===== Telemetria publica =====
    // Expoe estatisticas ja coletadas. Todos os campos vem de _statPacketsReceived etc. + jitter + buffer.
    public AudioPlaybackTelemetrySnapshot GetTelemetrySnapshot()
    {
        // Read without the lifecycle lock, so the fields in one snapshot may come from slightly
        // different moments. Age fields report -1 when the event has never happened since Start.
        AdaptiveJitterSnapshot jitter = _jitterCtrl.GetSnapshot();

        // Buffer level: BufferedDuration em ms (mutacao thread-safe do NAudio)
        double bufferLevelMs = 0;
        try { bufferLevelMs = _waveProvider?.BufferedDuration.TotalMilliseconds ?? 0; }
        catch (InvalidOperationException) { /* provider em transicao - reporta 0 no frame */ }

        return new AudioPlaybackTelemetrySnapshot(
            Started: _started,
            PacketsReceived: Interlocked.Read(ref _statPacketsReceived),
            SamplesDecoded: Interlocked.Read(ref _statSamplesDecoded),
            DecodeErrors: Interlocked.Read(ref _statDecodeErrors),
            JitterTargetMs: jitter.TargetMs,
            JitterP95Ms: jitter.P95Ms,
            JitterWindowSamples: jitter.WindowCount,
            JitterLearnedFloorMs: jitter.LearnedFloorMs,
            JitterUnderrunAgeMs: jitter.LastUnderrunAgeMs,
            JitterFloorHoldRemainingMs: jitter.FloorHoldRemainingMs,
            PlaybackBufferMs: bufferLevelMs,
            PotentialUnderruns: Interlocked.Read(ref _statPotentialUnderruns),
            ConfirmedUnderruns: Interlocked.Read(ref _statConfirmedUnderruns),
            ConfirmedUnderrunBytes: Interlocked.Read(ref _statConfirmedUnderrunBytes),
            ConfirmedUnderrunAgeMs: Interlocked.Read(ref _lastConfirmedUnderrunTick) > 0
                ? Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastConfirmedUnderrunTick))
                : -1,
            PlaybackPrimed: Volatile.Read(ref _playbackPrimed) != 0,
            Rebuffering: _trackingProvider?.IsRebuffering == true,
            Rebuffers: Interlocked.Read(ref _statRebuffers),
            RebufferRecoveries: Interlocked.Read(ref _statRebufferRecoveries),
            RebufferAgeMs: Interlocked.Read(ref _lastRebufferTick) > 0
                ? Math.Max(0, Environment.TickCount64 - Interlocked.Read(ref _lastRebufferTick))
                : -1,
            BufferOverflows: Interlocked.Read(ref _statBufferOverflows),
            OverflowBytes: Interlocked.Read(ref _statOverflowBytes),
            LatencyTrims: Interlocked.Read(ref _statLatencyTrims),
            LatencyTrimmedBytes: Interlocked.Read(ref _statLatencyTrimmedBytes),
            DeviceStarts: Interlocked.Read(ref _statDeviceStarts),
            DeviceStartFailures: Interlocked.Read(ref _statDeviceStartFailures));
    }

    public float Volume
    {
        get => _volume;
        set
        {
            // Out-of-range values are clamped, so 1.5 becomes 1.0 and -0.2 becomes 0. The stored
            // value is also applied to each new device in StartCore.
            _volume = Math.Clamp(value, 0f, 1f);
            try
            {
                if (_waveOut != null) _waveOut.Volume = _volume;
            }
            catch (Exception ex)
            {
                Log("Volume set ERR: " + ex.Message);
            }
        }
    }
    private float _volume = 1.0f;

    public AudioPlaybackService()
    {
        // The decoder is created once here and kept across Stop/Start cycles. Only the output
        // chain is rebuilt on each Start.
        _opusDecoder = new ReusableOpusDecoder(OPUS_SAMPLE_RATE, OPUS_CHANNELS);
        // WaveOut e BufferedWaveProvider sao criados em Start().
    }

    public bool Start()
    {
        lock (_lifecycleLock)
        {
            return StartCore();
        }
    }

    private bool StartCore()
    {
        // Start after Dispose returns false. A second Start while running returns true without
        // rebuilding anything.
        if (_disposed) return false;
        if (_started) return true;

        try
        {
            // Reset do jitter controller a cada Start (cada call nova parte do INITIAL_BUFFER_MS)
            _jitterCtrl.Reset();
            _adaptiveTargetMs = INITIAL_BUFFER_MS;
            Interlocked.Exchange(ref _lastConfirmedUnderrunTick, 0);
            Interlocked.Exchange(ref _lastRebufferTick, 0);

            // 48000 Hz × 2 bytes × 1 channel gives 96000 bytes per second, so the 800 ms buffer
            // holds 76800 bytes.
            var format = new WaveFormat(OPUS_SAMPLE_RATE, BITS_PER_SAMPLE, OPUS_CHANNELS);
            _waveProvider = new BufferedWaveProvider(format)
            {
                BufferDuration = TimeSpan.FromMilliseconds(PHYSICAL_BUFFER_MS),
                DiscardOnBufferOverflow = true, // descarta em overflow ao inves de travar producer
            };

            // A device left over from an earlier Start is disposed before it is replaced.
            try { _waveOut?.Dispose(); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            _waveOut = new WaveOutEvent
            {
                DesiredLatency = INITIAL_BUFFER_MS,
                NumberOfBuffers = 3,
            };
            // The wrapper sits between the device and the buffer, so every pull by the device
            // passes through its deficit and rebuffering logic.
            _trackingProvider = new UnderrunTrackingWaveProvider(
                _waveProvider,
                OnPlaybackReadDeficit,
                GetRecoveryTargetBytes,
                OnPlaybackRecovered);

            // ReferenceEquals stops a replaced device that fires PlaybackStopped late from
            // clearing _started for the current one.
            _waveOut.PlaybackStopped += (sender, _) =>
            {
                // A stop of the current device clears _started, so later packets are dropped
                // until Start runs again.
                if (ReferenceEquals(sender, _waveOut)) _started = false;
            };

            // Init only prepares the device. Play is deferred to TryStartPlaybackWhenBuffered so
            // output starts with a prebuffer.
            _waveOut.Init(_trackingProvider);
            _waveOut.Volume = _volume;
            _started = true;
            _startedTick = Environment.TickCount64;
            _lastPacketTick = 0;
            _silencePolicy.Reset();
            Volatile.Write(ref _intentionalSilence, false);
            // Clearing the primed flag and the start gate makes the new device go through
            // prebuffering again.
            Interlocked.Exchange(ref _playbackPrimed, 0);
            Interlocked.Exchange(ref _playbackStartGate, 0);
            Interlocked.Increment(ref _statDeviceStarts);
            Log($"AudioPlayback READY ({OPUS_SAMPLE_RATE}Hz mono, prebuffer={_adaptiveTargetMs}ms, adaptive=[80..400]ms, vol={_volume:F2})");
            return true;
        }
        catch (Exception ex)
        {
            // On any failure the partial chain is dropped, so OnAudioPacket discards packets until
            // a later Start succeeds.
            Log("Start FAIL: " + ex.GetType().Name + ": " + ex.Message);

            Interlocked.Increment(ref _statDeviceStartFailures);
            _started = false;
            if (_waveOut != null)
            {
                try { _waveOut.Dispose(); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
                _waveOut = null;
            }
            _trackingProvider = null;
            _waveProvider = null;
            return false;
        }
    }

    public void Stop()
    {
        lock (_lifecycleLock)
        {
            StopCore();
        }
    }

    private void StopCore()
    {
        // Stop is idempotent. It stops the device without disposing it, and the next Start or
        // Dispose disposes it.
        if (!_started) return;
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
        catch (InvalidOperationException ex) { Log("Stop state ERR: " + ex.Message); }
        catch (System.ComponentModel.Win32Exception ex) { Log("Stop WaveOut ERR: " + ex.Message); }
    }

    /// <summary>
    /// Decodifica pacote Opus (mono 48k) em PCM int16 e enfileira para reproducao.
    /// </summary>
    public void OnAudioPacket(byte[] opusPayload)
    {
        lock (_lifecycleLock)
        {
            OnAudioPacketCore(opusPayload);
        }
    }

    private void OnAudioPacketCore(byte[] opusPayload)
    {
        // Packets are dropped silently when not started, including after the device stopped
        // itself.
        if (_disposed || !_started || _opusDecoder == null || _waveProvider is null) return;
        if (opusPayload == null || opusPayload.Length == 0) return;

        try
        {
            _statPacketsReceived++;

            // Mede gap entre pacotes para alimentar o controller adaptativo
            long now = Environment.TickCount64;
            // Exchange returns the previous arrival tick. A value of 0 means this is the first
            // packet since Start.
            long prevPacketTick = Interlocked.Exchange(ref _lastPacketTick, now);

            // Measuring normal arrival jitter and current device backlog is not
            // enough to detect playout starvation. Underrun detection lives in
            // UnderrunTrackingWaveProvider.Read(), where NAudio actually pulls audio.
            // This counter is therefore only a low-buffer observation.
            double bufferedMsNow = _waveProvider.BufferedDuration.TotalMilliseconds;
            // The low watermark is half the target with a 10 ms floor, so a 150 ms target gives 75
            // ms. A low-buffer count also needs more than 1 s since Start, primed playback, a gap
            // above 30 ms and 500 ms since the previous count.
            double lowWatermarkMs = Math.Max(10, _adaptiveTargetMs * 0.5);
            if (_startedTick > 0 &&
                now - _startedTick > 1000 &&
                Volatile.Read(ref _playbackPrimed) != 0 &&
                bufferedMsNow < lowWatermarkMs &&
                prevPacketTick > 0 &&
                (now - prevPacketTick) > 30 &&
                (now - Interlocked.Read(ref _lastUnderrunTick)) > 500)
            {
                Interlocked.Exchange(ref _lastUnderrunTick, now);
                Interlocked.Increment(ref _statPotentialUnderruns);
            }

            // The controller records this arrival. Its possibly changed target then replaces
            // _adaptiveTargetMs, which the trim, start and recovery thresholds read.
            _jitterCtrl.OnPacketArrived();
            int newTargetMs = _jitterCtrl.GetTargetMs();
            if (newTargetMs != _adaptiveTargetMs)
            {
                Log($"Adaptive target changed: {_adaptiveTargetMs}ms -> {newTargetMs}ms ({_jitterCtrl.GetStatsString()})");
                _adaptiveTargetMs = newTargetMs;
            }

            int samples;
            short[]? pcmBuffer;
            samples = _opusDecoder.Decode(opusPayload, out pcmBuffer);

            // A non-positive sample count skips the frame without counting an error.
            if (samples <= 0) return;

            ReadOnlySpan<short> decoded = pcmBuffer.AsSpan(0, samples);
            _statSamplesDecoded += samples;
            // The silence result is computed here but published only after the frame is enqueued.
            bool isSilence = _silencePolicy.ObserveFrame(decoded);

            // Two bytes per mono int16 sample, so a 960-sample frame (20 ms at 48 kHz) becomes
            // 1920 bytes.
            int byteCount = samples * 2;
            var byteBuffer = FrameBufferPool.Rent(byteCount);
            try
            {
                // Reinterprets the shorts as raw bytes in machine byte order and copies them into
                // the rented array.
                MemoryMarshal.AsBytes(decoded).CopyTo(byteBuffer);

                // Trimming runs before the new frame is added, so the newest audio is never among
                // the discarded bytes.
                TryBoundPlaybackLatency(now);

                // Detecta overflow (BufferedProvider com DiscardOnBufferOverflow joga fora silenciosamente)
                int bufferedNow = _waveProvider.BufferedBytes;
                int capacity = _waveProvider.BufferLength;
                // Because the provider drops overflow silently, the loss is estimated here. For
                // example, 76000 buffered + 1920 new against a capacity of 76800 counts 1120
                // bytes.
                if (bufferedNow + byteCount > capacity)
                {
                    Interlocked.Increment(ref _statBufferOverflows);
                    Interlocked.Add(ref _statOverflowBytes, bufferedNow + byteCount - capacity);
                }

                _waveProvider.AddSamples(byteBuffer, 0, byteCount);
                Volatile.Write(ref _intentionalSilence, isSilence);
                TryStartPlaybackWhenBuffered();
            }
            finally
            {
                // AddSamples has already copied the data into the provider's own buffer, so the
                // rented array can go back to the pool.
                FrameBufferPool.Return(byteBuffer);
            }
        }
        catch (Exception ex)
        {
            // Any exception in the pipeline is counted here, not only decode failures. The first
            // one logs up to 16 payload bytes as hex, and after that every 50th is logged.
            _statDecodeErrors++;
            // Loga direto na primeira vez + a cada 50 erros
            if (_statDecodeErrors == 1)
            {
                int len = opusPayload?.Length ?? 0;
                var hex = new System.Text.StringBuilder();
                int n = Math.Min(16, len);
                for (int i = 0; i < n; i++) hex.Append(opusPayload![i].ToString("X2"));
                Log($"Decode ERR #1: {ex.GetType().Name}: {ex.Message} | payload_len={len} first_bytes={hex}{(len > n ? "..." : "")}");
            }
            else if (_statDecodeErrors % 50 == 0)
            {
                Log($"Decode ERR #{_statDecodeErrors}: {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Discards queued audio when the policy reports too much backlog. The time stamp is claimed
    /// before reading, so even a trim that removes nothing blocks another attempt for 2 s. At least
    /// max(160, target + 60) ms always stays queued. For example, a 150 ms target keeps 210 ms,
    /// which is 96000 × 210 / 1000 = 20160 bytes.
    /// </summary>
    private void TryBoundPlaybackLatency(long nowTick)
    {
        if (_waveProvider is null || Volatile.Read(ref _playbackPrimed) == 0)
            return;

        long lastTrimTick = Interlocked.Read(ref _lastLatencyTrimTick);
        if (lastTrimTick > 0 && nowTick - lastTrimTick < 2_000)
            return;

        WaveFormat format = _waveProvider.WaveFormat;
        double bufferedMs = _waveProvider.BufferedDuration.TotalMilliseconds;
        int discardBytes = AudioPlaybackLatencyPolicy.CalculateDiscardBytes(
            bufferedMs,
            _adaptiveTargetMs,
            format.AverageBytesPerSecond,
            format.BlockAlign);
        if (discardBytes <= 0)
            return;

        if (Interlocked.CompareExchange(ref _lastLatencyTrimTick, nowTick, lastTrimTick) != lastTrimTick)
            return;

        int retainMs = Math.Max(
            160,
            _adaptiveTargetMs + 60);
        int retainBytes = format.AverageBytesPerSecond * retainMs / 1000;
        // Byte counts are rounded down to whole sample frames (BlockAlign) so the stream never
        // splits a sample.
        retainBytes -= retainBytes % Math.Max(1, format.BlockAlign);

        int trimmed = 0;
        int chunkMax = Math.Min(65_536, discardBytes);
        chunkMax -= chunkMax % Math.Max(1, format.BlockAlign);
        byte[] scratch = FrameBufferPool.Rent(Math.Max(format.BlockAlign, chunkMax));
        try
        {
            while (trimmed < discardBytes)
            {
                // Bytes are read into the scratch array only to drop them. The loop stops when the
                // retained amount is reached, even if discardBytes is not yet met.
                int available = Math.Max(0, _waveProvider.BufferedBytes - retainBytes);
                int requested = Math.Min(available, Math.Min(scratch.Length, discardBytes - trimmed));
                requested -= requested % Math.Max(1, format.BlockAlign);
                if (requested <= 0)
                    break;

                int read = _waveProvider.Read(scratch, 0, requested);
                if (read <= 0)
                    break;
                trimmed += read;
            }
        }
        finally
        {
            FrameBufferPool.Return(scratch);
        }

        if (trimmed <= 0)
            return;

        Interlocked.Increment(ref _statLatencyTrims);
        Interlocked.Add(ref _statLatencyTrimmedBytes, trimmed);
        double trimmedMs = (double)trimmed * 1000 / format.AverageBytesPerSecond;
        Log($"AudioPlayback latency bounded: buffer={bufferedMs:F0}ms target={_adaptiveTargetMs}ms discarded={trimmedMs:F0}ms");
    }

    /// <summary>
    /// Starts the device once the prebuffer reaches the target clamped to [MIN_MS, 150]. A 400 ms
    /// target therefore still starts at 150 ms. If Play throws, the gate reopens but _started is
    /// cleared, so packets are dropped until Start runs again.
    /// </summary>
    private void TryStartPlaybackWhenBuffered()
    {
        if (!_started || _waveOut is null || _waveProvider is null)
            return;
        if (Volatile.Read(ref _playbackPrimed) != 0)
            return;

        double bufferedMs = _waveProvider.BufferedDuration.TotalMilliseconds;
        int startTargetMs = Math.Clamp(_adaptiveTargetMs, AdaptiveJitterController.MIN_MS, INITIAL_BUFFER_MS);
        if (bufferedMs < startTargetMs)
            return;

        if (Interlocked.CompareExchange(ref _playbackStartGate, 1, 0) != 0)
            return;

        try
        {
            _waveOut.Play();
            Volatile.Write(ref _playbackPrimed, 1);
            Log($"AudioPlayback PLAY prebuffered={bufferedMs:F0}ms target={startTargetMs}ms");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            Interlocked.Exchange(ref _playbackStartGate, 0);
            _started = false;
            Log("AudioPlayback PLAY ERR: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The recovery level is the target plus 30 ms, clamped to 150–250 ms. A 100 ms target gives
    /// 150 ms (14400 bytes), and 300 ms gives 250 ms (24000 bytes). When the provider is null, the
    /// fixed format values 96000 bytes/s and BlockAlign 2 are used.
    /// </summary>
    private int GetRecoveryTargetBytes()
    {
        int targetMs = Math.Clamp(_adaptiveTargetMs + 30, INITIAL_BUFFER_MS, 250);
        int bytesPerSecond = _waveProvider?.WaveFormat.AverageBytesPerSecond ?? OPUS_SAMPLE_RATE * OPUS_CHANNELS * (BITS_PER_SAMPLE / 8);
        int blockAlign = _waveProvider?.WaveFormat.BlockAlign ?? (OPUS_CHANNELS * (BITS_PER_SAMPLE / 8));
        int bytes = Math.Max(blockAlign, bytesPerSecond * targetMs / 1000);
        return bytes - (bytes % blockAlign);
    }

    private void OnPlaybackRecovered(int availableBytes)
    {
        Interlocked.Increment(ref _statRebufferRecoveries);
        // Converts bytes to milliseconds at 96000 bytes per second.
        double bufferedMs = availableBytes * 1000.0 / (OPUS_SAMPLE_RATE * OPUS_CHANNELS * (BITS_PER_SAMPLE / 8));
        Log($"AudioPlayback REBUFFER recovered={bufferedMs:F0}ms target={_adaptiveTargetMs}ms");
    }

    /// <summary>
    /// Called only from inside <see cref="UnderrunTrackingWaveProvider.Read"/>. A shortfall
    /// while playback is running means the output callback asked for audio that is
    /// not present: the only signal that can safely be called user-audible starvation.
    /// </summary>
    private void OnPlaybackReadDeficit(int requestedBytes, int availableBytes)
    {
        // Shortfalls before priming, after stop, or during intentional silence are not counted.
        if (!_started || Volatile.Read(ref _playbackPrimed) == 0)
            return;
        if (Volatile.Read(ref _intentionalSilence))
            return;

        int deficit = Math.Max(0, requestedBytes - availableBytes);
        if (deficit == 0)
            return;

        // Missing bytes always accumulate, but counted events, target learning and rebuffering are
        // limited to one per 100 ms.
        Interlocked.Add(ref _statConfirmedUnderrunBytes, deficit);

        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastConfirmedUnderrunTick);
        if (last > 0 && now - last < 100)
            return;

        Interlocked.Exchange(ref _lastConfirmedUnderrunTick, now);
        long count = Interlocked.Increment(ref _statConfirmedUnderruns);
        int learnedTargetMs = _jitterCtrl.OnConfirmedUnderrun();
        // The learned value can only raise the target here, never lower it.
        _adaptiveTargetMs = Math.Max(_adaptiveTargetMs, learnedTargetMs);
        // EnterRebuffering returns true only on the 0→1 transition, so each rebuffer episode is
        // counted once.
        if (_trackingProvider?.EnterRebuffering() == true)
        {
            Interlocked.Increment(ref _statRebuffers);
            Interlocked.Exchange(ref _lastRebufferTick, now);
        }

        // Logs the first three confirmed underruns and every 25th after that.
        if (count <= 3 || count % 25 == 0)
        {
            double deficitMs = deficit * 1000.0 / (OPUS_SAMPLE_RATE * OPUS_CHANNELS * (BITS_PER_SAMPLE / 8));
            Log($"Confirmed underrun #{count}: available={availableBytes} requested={requestedBytes} deficit_ms={deficitMs:F1}");
        }
    }

    public void Dispose()
    {
        lock (_lifecycleLock)
        {
            if (_disposed) return;
            _disposed = true;
            DisposeCore();
        }
    }

    /// <summary>
    /// Stops and disposes the device and drops the provider references, after which telemetry
    /// reports a zero buffer level. The decoder field is left as is.
    /// </summary>
    private void DisposeCore()
    {
        try { StopCore(); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        try { _waveOut?.Dispose(); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        _waveOut = null;
        _trackingProvider = null;
        _waveProvider = null;
        Volatile.Write(ref _playbackPrimed, 0);
    }

    /// <summary>
    /// IWaveProvider handed to the device. It reports read shortfalls to the service and can play
    /// zeros while the buffer refills.
    /// </summary>
    private sealed class UnderrunTrackingWaveProvider : IWaveProvider
    {
        private readonly BufferedWaveProvider _inner;
        private readonly Action<int, int> _onDeficit;
        private readonly Func<int> _getRecoveryTargetBytes;
        private readonly Action<int> _onRecovered;
        /// <summary>
        /// 0 or 1, stored as int so Interlocked.Exchange can test and set it atomically.
        /// </summary>
        private int _rebuffering;

        public UnderrunTrackingWaveProvider(BufferedWaveProvider inner, Action<int, int> onDeficit,
            Func<int> getRecoveryTargetBytes, Action<int> onRecovered)
        {
            _inner = inner;
            _onDeficit = onDeficit;
            _getRecoveryTargetBytes = getRecoveryTargetBytes;
            _onRecovered = onRecovered;
        }

        public WaveFormat WaveFormat => _inner.WaveFormat;

        public bool IsRebuffering => Volatile.Read(ref _rebuffering) != 0;

        public bool EnterRebuffering() =>
            Interlocked.Exchange(ref _rebuffering, 1) == 0;

        /// <summary>
        /// While rebuffering, each read returns a full block of zeros without consuming buffered
        /// audio. Once at least max(count, recovery target) bytes are queued, the flag clears,
        /// recovery is reported and a normal read follows. The buffered amount is sampled before
        /// the inner read, because afterwards it would already be reduced.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (IsRebuffering)
            {
                int buffered = _inner.BufferedBytes;
                int recoveryTarget = Math.Max(count, _getRecoveryTargetBytes());
                if (buffered < recoveryTarget)
                {
                    Array.Clear(buffer, offset, count);
                    return count;
                }

                Interlocked.Exchange(ref _rebuffering, 0);
                _onRecovered(buffered);
            }

            int available = _inner.BufferedBytes;
            int read = _inner.Read(buffer, offset, count);
            if (available < count)
                _onDeficit(count, Math.Max(0, available));
            return read;
        }
    }
}

/// <summary>
/// Deterministic low-signal suspension policy: a run of consecutive low-signal
/// frames marks the stream as intentionally silent.
/// </summary>
internal sealed class AudioSilenceSuspensionPolicy
{
    /// <summary>
    /// Default peak magnitude at or below which a frame counts as quiet.
    /// </summary>
    internal const int DefaultPeakThreshold = 4;
    internal const int DefaultSilentFramesBeforeSuspend = 25;

    private readonly int _peakThreshold;
    private readonly int _silentFramesBeforeSuspend;
    private int _consecutiveSilentFrames;

    internal AudioSilenceSuspensionPolicy(
        int peakThreshold = DefaultPeakThreshold,
        int silentFramesBeforeSuspend = DefaultSilentFramesBeforeSuspend)
    {
        // A negative threshold or a non-positive frame count throws ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfNegative(peakThreshold);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(silentFramesBeforeSuspend);
        _peakThreshold = peakThreshold;
        _silentFramesBeforeSuspend = silentFramesBeforeSuspend;
    }

    internal bool ObserveFrame(ReadOnlySpan<short> samples)
        => ObserveSignal(HasMeaningfulSignal(samples, _peakThreshold));

    internal bool ObserveSignal(bool hasMeaningfulSignal)
    {
        if (hasMeaningfulSignal)
        {
            Reset();
            return false;
        }

        // Returns true from the Nth consecutive quiet frame onward. With N = 25, frames 1–24
        // return false and frame 25 returns true. Any frame with signal resets the count to 0.
        return Interlocked.Increment(ref _consecutiveSilentFrames) >= _silentFramesBeforeSuspend;
    }

    internal void Reset() => Interlocked.Exchange(ref _consecutiveSilentFrames, 0);

    internal int ConsecutiveSilentFrames => Math.Max(0, Volatile.Read(ref _consecutiveSilentFrames));

    internal static bool HasMeaningfulSignal(ReadOnlySpan<short> samples, int peakThreshold = DefaultPeakThreshold)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            int sample = samples[i];
            // Math.Abs(short.MinValue) would throw OverflowException, so that sample is mapped to
            // 32768 directly.
            int magnitude = sample == short.MinValue ? 32768 : Math.Abs(sample);
            // The comparison is strict, so with threshold 64 a peak of 64 is quiet and 65 is
            // signal. An empty span counts as quiet.
            if (magnitude > peakThreshold)
                return true;
        }
        return false;
    }
}
