using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace NortaRel.Media.Audio;

/// <summary>
/// One WASAPI capture (the default microphone, or loopback of the default playback device)
/// turned into 48 kHz mono 16-bit samples in a ring buffer that the encoder drains. A capture that
/// stops with an error is started once more before it reports itself stopped.
/// </summary>
internal sealed class WasapiCaptureChannel : IDisposable
{
    /// <summary>
    /// Output rate every device rate is resampled to; BufferedMs and the step below both divide by
    /// it.
    /// </summary>
    internal const int SampleRate = 48000;
    /// <summary>Half a second of audio; older samples are dropped when the encoder falls behind.</summary>
    private const int BufferSamples = SampleRate / 2;

    private readonly bool _loopback;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly PcmSampleRingBuffer _ring = new(BufferSamples);
    private IWaveIn? _capture;
    private WasapiSampleFormat.SampleFormat _format;
    private int _deviceChannels;
    private double _step;       // device samples per output sample
    private double _position;   // fractional read position between _previous and the next input
    private float _previous;
    private volatile bool _running;
    private bool _disposed;
    private long _trimmed;
    private long _restarts;
    private long _errors;

    internal WasapiCaptureChannel(bool loopback, Action<string> log)
    {
        _loopback = loopback;
        _log = log;
    }

    internal bool Running => _running;
    internal long TrimmedSamples => Interlocked.Read(ref _trimmed);
    internal long Restarts => Interlocked.Read(ref _restarts);
    internal long Errors => Interlocked.Read(ref _errors);

    /// <summary>
    /// Taken under the gate so the count is not read while the capture callback is writing.
    /// </summary>
    internal double BufferedMs { get { lock (_gate) return _ring.Count * 1000.0 / SampleRate; } }

    internal bool Start()
    {
        lock (_gate)
        {
            // A disposed channel never starts again.
            if (_disposed) return false;
            try
            {
                IWaveIn capture = _loopback ? new WasapiLoopbackCapture() : new WasapiCapture();
                var format = WasapiSampleFormat.Resolve(capture.WaveFormat);
                if (!format.Supported)
                {
                    _log($"Audio capture ({Name}): formato nao suportado {capture.WaveFormat}");
                    capture.Dispose();
                    return false;
                }
                _format = format;
                // At least one channel, so the average at the mono mix never divides by zero.
                _deviceChannels = Math.Max(1, capture.WaveFormat.Channels);
                // A 96 kHz device gives a step of 2.0, one output per two inputs; 44.1 kHz gives
                // 0.91875, about 1.09 outputs per input.
                _step = capture.WaveFormat.SampleRate / (double)SampleRate;
                // A new capture starts at the left edge of the interval rather than carrying an
                // old fraction.
                _position = 0;
                // Handlers are attached before recording starts so the first buffer is not missed.
                capture.DataAvailable += OnDataAvailable;
                capture.RecordingStopped += OnRecordingStopped;
                // Stored before StartRecording so a throw still leaves it for
                // DisposeCaptureLocked, and so OnRecordingStopped's sender check matches this
                // capture.
                _capture = capture;
                capture.StartRecording();
                _running = true;
                _log($"Audio capture ({Name}) iniciada: {capture.WaveFormat}");
                return true;
            }
            catch (Exception ex)
            {
                Interlocked.Increment(ref _errors);
                _log($"Audio capture ({Name}) falhou ao iniciar: {ex.Message}");
                // Releases the capture if it was stored before the throw; with none stored it only
                // clears _running.
                DisposeCaptureLocked();
                return false;
            }
        }
    }

    /// <summary>Reads up to destination.Length samples; returns how many were read.</summary>
    internal int Read(Span<short> destination)
    {
        lock (_gate) return _ring.Read(destination);
    }

    /// <summary>Drops the oldest samples beyond <paramref name="keepSamples"/>.</summary>
    internal void TrimTo(int keepSamples)
    {
        lock (_gate)
        {
            // A keepSamples of zero or less empties the ring; a count already at or under it drops
            // nothing.
            int excess = _ring.Count - keepSamples;
            if (excess <= 0) return;
            // The ring only drains by reading, so excess samples are read into a 256-sample stack
            // scratch and thrown away.
            Span<short> sink = stackalloc short[256];
            int dropped = 0;
            while (dropped < excess)
            {
                int n = _ring.Read(sink[..Math.Min(sink.Length, excess - dropped)]);
                // Stops if the ring yields fewer samples than its count claimed, so the loop
                // cannot spin.
                if (n == 0) break;
                dropped += n;
            }
            Interlocked.Add(ref _trimmed, dropped);
        }
    }

    private string Name => _loopback ? "loopback" : "mic";

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        // Zero only while no supported format has been resolved; the guard keeps the division
        // below from throwing.
        int frameBytes = _format.BytesPerSample * _deviceChannels;
        if (frameBytes == 0) return;
        // Trailing bytes that do not make a whole frame are ignored and not carried to the next
        // buffer.
        int frames = e.BytesRecorded / frameBytes;
        lock (_gate)
        {
            long overflow = 0;
            for (int f = 0; f < frames; f++)
            {
                // Channels are averaged to mono.
                float sum = 0;
                int offset = f * frameBytes;
                for (int c = 0; c < _deviceChannels; c++)
                    sum += WasapiSampleFormat.ReadSample(e.Buffer, offset + c * _format.BytesPerSample, _format);
                float current = sum / _deviceChannels;
                // Linear interpolation between the previous and this input sample for every
                // output instant that falls between them.
                while (_position <= 1.0)
                {
                    float value = _previous + (current - _previous) * (float)_position;
                    // Samples outside -1..1 saturate instead of wrapping on the cast to short;
                    // what Write returns is counted as trimmed.
                    overflow += _ring.Write((short)Math.Clamp(value * 32767f, short.MinValue, short.MaxValue));
                    _position += _step;
                }
                // Carries the leftover fraction into the interval that starts at this sample.
                _position -= 1.0;
                _previous = current;
            }
            if (overflow > 0) Interlocked.Add(ref _trimmed, overflow);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A stop without an exception is neither restarted nor reported.
        if (e.Exception is null) return;
        Interlocked.Increment(ref _errors);
        _log($"Audio capture ({Name}) parou: {e.Exception.Message}");
        lock (_gate)
        {
            // Stops raised by a capture that was replaced or disposed are ignored.
            if (_disposed || !ReferenceEquals(sender, _capture)) return;
            try
            {
                _capture!.StartRecording();
                // Counted only when StartRecording returned without throwing.
                Interlocked.Increment(ref _restarts);
                return;
            }
            catch (Exception ex)
            {
                _log($"Audio capture ({Name}) restart falhou: {ex.Message}");
            }
            // Reached only when the restart threw.
            _running = false;
        }
    }

    private void DisposeCaptureLocked()
    {
        // Cleared first so a RecordingStopped raised by StopRecording fails the sender check and
        // is not restarted.
        var capture = _capture;
        _capture = null;
        _running = false;
        if (capture is null) return;
        // Unhooked before stopping so no further buffers land in the ring.
        capture.DataAvailable -= OnDataAvailable;
        capture.RecordingStopped -= OnRecordingStopped;
        // Teardown errors are swallowed; Start's failure path and Dispose must not throw.
        try { capture.StopRecording(); } catch (Exception) { }
        try { capture.Dispose(); } catch (Exception) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            DisposeCaptureLocked();
        }
    }
}
