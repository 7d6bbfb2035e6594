using System.Diagnostics;
using Concentus;
using Concentus.Enums;
using NortaRel.Core;

namespace NortaRel.Media.Audio;

/// <summary>
/// The encode side shared by the capture sources: every 20 ms it takes one frame (960 samples,
/// 48 kHz mono) from the loopback and/or microphone channels, mixes them, encodes it with Opus
/// (tuned as <see cref="OpusQualityTuner"/> describes) and hands it on. A channel with nothing
/// buffered contributes silence, so the stream keeps its timing; a muted microphone is drained
/// and replaced by silence.
/// </summary>
internal sealed class OpusCaptureEncoder : IDisposable
{
    internal const int FrameSamples = WasapiCaptureChannel.SampleRate / 50;
    private const int MaxPacketBytes = 1275;
    /// <summary>Above this backlog (ms) a channel is cut back to <see cref="KeepMs"/>.</summary>
    private const int MaxBacklogMs = 200;
    private const int KeepMs = 60;

    private static readonly string _logFile = LogHelper.GetPath("audio.log");

    private readonly WasapiCaptureChannel? _loopback;
    private readonly WasapiCaptureChannel? _mic;
    private readonly string _mode;
    private readonly Action<uint, byte[]> _emit;
    private readonly object _gate = new();
    private Thread? _thread;
    private volatile bool _stop;
    private volatile bool _started;
    private volatile bool _micMuted;
    private long _framesEncoded, _errors, _silenceLoopback, _silenceMic;

    internal OpusCaptureEncoder(bool loopback, bool mic, string mode, Action<uint, byte[]> emit)
    {
        _loopback = loopback ? new WasapiCaptureChannel(true, Log) : null;
        _mic = mic ? new WasapiCaptureChannel(false, Log) : null;
        _mode = mode;
        _emit = emit;
    }

    internal bool MicMuted { get => _micMuted; set => _micMuted = value; }

    private static void Log(string msg) => LogHelper.Write(_logFile, msg);

    internal void Start()
    {
        lock (_gate)
        {
            if (_started) return;
            bool any = false;
            if (_loopback?.Start() == true) any = true;
            if (_mic?.Start() == true) any = true;
            if (!any)
            {
                Log($"Audio capture ({_mode}): nenhuma fonte iniciou");
                return;
            }
            _stop = false;
            _thread = new Thread(EncodeLoop) { IsBackground = true, Name = "NortaRel audio encode", Priority = ThreadPriority.AboveNormal };
            _started = true;
            _thread.Start();
        }
    }

    internal void Stop()
    {
        Thread? thread;
        lock (_gate)
        {
            if (!_started) return;
            _started = false;
            _stop = true;
            thread = _thread;
            _thread = null;
        }
        thread?.Join(1000);
        _loopback?.Dispose();
        _mic?.Dispose();
    }

    internal AudioCaptureTelemetrySnapshot GetTelemetrySnapshot()
    {
        // A source whose every channel stopped for good no longer counts as started, so the
        // recovery supervisor rebuilds it.
        bool alive = _started && ((_loopback?.Running ?? false) || (_mic?.Running ?? false));
        return new AudioCaptureTelemetrySnapshot(
            alive,
            _mode,
            _micMuted,
            _mic?.Running ?? false,
            Interlocked.Read(ref _framesEncoded),
            Interlocked.Read(ref _errors) + (_loopback?.Errors ?? 0) + (_mic?.Errors ?? 0),
            Interlocked.Read(ref _silenceLoopback),
            Interlocked.Read(ref _silenceMic),
            _loopback?.BufferedMs ?? 0,
            _mic?.BufferedMs ?? 0,
            _loopback?.TrimmedSamples ?? 0,
            _mic?.TrimmedSamples ?? 0,
            _loopback?.Restarts ?? 0,
            _mic?.Restarts ?? 0);
    }

    private void EncodeLoop()
    {
        IOpusEncoder encoder;
        try
        {
            encoder = OpusCodecFactory.CreateEncoder(WasapiCaptureChannel.SampleRate, 1, OpusApplication.OPUS_APPLICATION_AUDIO);
            OpusQualityTuner.Apply(encoder);
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _errors);
            Log($"Audio capture ({_mode}): encoder Opus falhou: {ex.Message}");
            _started = false;
            return;
        }

        var mix = new short[FrameSamples];
        var part = new short[FrameSamples];
        var packet = new byte[MaxPacketBytes];
        var clock = Stopwatch.StartNew();
        long framesDone = 0;
        while (!_stop)
        {
            // As many frames as wall-clock time asks for, so a late wake-up catches up.
            long due = clock.ElapsedMilliseconds / 20;
            if (framesDone >= due)
            {
                Thread.Sleep(5);
                continue;
            }
            framesDone++;
            try
            {
                Array.Clear(mix);
                if (_loopback is not null && !Take(_loopback, part, mute: false, mix))
                    Interlocked.Increment(ref _silenceLoopback);
                if (_mic is not null && !Take(_mic, part, _micMuted, mix))
                    Interlocked.Increment(ref _silenceMic);
                int length = encoder.Encode(mix, FrameSamples, packet, packet.Length);
                if (length <= 0) continue;
                Interlocked.Increment(ref _framesEncoded);
                _emit(FrameSamples, packet.AsSpan(0, length).ToArray());
            }
            catch (Exception ex)
            {
                if (Interlocked.Increment(ref _errors) <= 5)
                    Log($"Audio capture ({_mode}) encode ERR: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Adds one frame of <paramref name="channel"/> into <paramref name="mix"/>; false when the
    /// frame was silence (nothing buffered, or muted).
    /// </summary>
    private static bool Take(WasapiCaptureChannel channel, short[] part, bool mute, short[] mix)
    {
        if (channel.BufferedMs > MaxBacklogMs)
            channel.TrimTo(WasapiCaptureChannel.SampleRate * KeepMs / 1000);
        int read = channel.Read(part);
        if (read == 0 || mute) return false;
        for (int i = 0; i < read; i++)
            mix[i] = (short)Math.Clamp(mix[i] + part[i], short.MinValue, short.MaxValue);
        return true;
    }

    public void Dispose() => Stop();
}
