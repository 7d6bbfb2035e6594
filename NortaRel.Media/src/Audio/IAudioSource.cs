namespace NortaRel.Media.Audio;

/// <summary>
/// Fonte de áudio que entrega frames Opus codificados via <see cref="OnEncodedSample"/>.
/// </summary>
internal interface IAudioSource : IDisposable
{
    /// <summary>
    /// The arguments are a duration and the encoded Opus frame bytes.
    /// </summary>
    event Action<uint, byte[]>? OnEncodedSample;

    /// <summary>
    /// Muting keeps the source running while the mic input is silenced.
    /// </summary>
    bool MicMuted { get; set; }
    void Start();
    void Stop();

    /// <summary>
    /// Snapshot da telemetria de captura.
    /// </summary>
    AudioCaptureTelemetrySnapshot GetTelemetrySnapshot();
}
