namespace NortaRel.Media.Audio;

/// <summary>
/// Captures the system sound (loopback of the default playback device), mixed with the default
/// microphone when <c>useMicCapture</c> is set, and delivers the mix as 20 ms Opus frames.
/// </summary>
internal sealed class AudioMixCaptureService : IAudioSource
{
    private readonly OpusCaptureEncoder _encoder;

    public event Action<uint, byte[]>? OnEncodedSample;

    internal AudioMixCaptureService(bool useMicCapture)
    {
        _encoder = new OpusCaptureEncoder(true, useMicCapture, useMicCapture ? "loopback+mic" : "loopback",
            (units, frame) => OnEncodedSample?.Invoke(units, frame));
    }

    public bool MicMuted { get => _encoder.MicMuted; set => _encoder.MicMuted = value; }

    public void Start() => _encoder.Start();

    public void Stop() => _encoder.Stop();

    public AudioCaptureTelemetrySnapshot GetTelemetrySnapshot() => _encoder.GetTelemetrySnapshot();

    public void Dispose() => _encoder.Dispose();
}
