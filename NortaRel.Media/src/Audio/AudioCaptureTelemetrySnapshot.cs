namespace NortaRel.Media.Audio;

/// <summary>
/// Read-only copy of an audio capture source's counters, returned by
/// <see cref="IAudioSource.GetTelemetrySnapshot"/>. Loopback and Mic figures are for the system
/// loopback and microphone inputs; Mode names the source configuration.
/// </summary>
internal readonly record struct AudioCaptureTelemetrySnapshot(
    bool Started,
    string Mode,
    bool MicMuted,
    bool HasMic,
    long FramesEncoded,
    long Errors,
    long SilenceLoopbackFrames,
    long SilenceMicFrames,
    double LoopbackBufferMs,
    double MicBufferMs,
    long LoopbackTrimmedSamples,
    long MicTrimmedSamples,
    long LoopbackRestarts,
    long MicRestarts);
