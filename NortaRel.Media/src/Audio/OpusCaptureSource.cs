namespace NortaRel.Media.Audio;

/// <summary>
/// An <see cref="IAudioSource"/> that is one <see cref="OpusCaptureEncoder"/>: the capture
/// services name the channels it reads and the mode it logs; the rest is the encoder's.
/// </summary>
internal abstract class OpusCaptureSource : IAudioSource
{
    private readonly OpusCaptureEncoder _encoder;

    public event Action<uint, byte[]>? OnEncodedSample;

    private protected OpusCaptureSource(bool loopback, bool mic, string mode)
    {
        _encoder = new OpusCaptureEncoder(loopback, mic, mode,
            (units, frame) => OnEncodedSample?.Invoke(units, frame));
    }

    public bool MicMuted { get => _encoder.MicMuted; set => _encoder.MicMuted = value; }

    public void Start() => _encoder.Start();

    public void Stop() => _encoder.Stop();

    public AudioCaptureTelemetrySnapshot GetTelemetrySnapshot() => _encoder.GetTelemetrySnapshot();

    public void Dispose() => _encoder.Dispose();
}
