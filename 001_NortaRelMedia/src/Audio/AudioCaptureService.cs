namespace NortaRel.Media.Audio;

/// <summary>
/// Captures one source (the default microphone or loopback of the default playback device) and
/// delivers it as 20 ms Opus frames.
/// </summary>
internal sealed class AudioCaptureService : IAudioSource
{
    internal enum SourceType
    {
        Microphone,
        SystemLoopback,
    }

    private readonly OpusCaptureEncoder _encoder;

    public event Action<uint, byte[]>? OnEncodedSample;

    internal AudioCaptureService(SourceType source)
    {
        bool mic = source == SourceType.Microphone;
        _encoder = new OpusCaptureEncoder(!mic, mic, mic ? "mic" : "loopback",
            (units, frame) => OnEncodedSample?.Invoke(units, frame));
    }

    public bool MicMuted { get => _encoder.MicMuted; set => _encoder.MicMuted = value; }

    public void Start() => _encoder.Start();

    public void Stop() => _encoder.Stop();

    public AudioCaptureTelemetrySnapshot GetTelemetrySnapshot() => _encoder.GetTelemetrySnapshot();

    public void Dispose() => _encoder.Dispose();
}
