namespace NortaRel.Media.Audio;

/// <summary>
/// Captures one source (the default microphone or loopback of the default playback device) and
/// delivers it as 20 ms Opus frames.
/// </summary>
internal sealed class AudioCaptureService : OpusCaptureSource
{
    internal enum SourceType
    {
        Microphone,
        SystemLoopback,
    }

    internal AudioCaptureService(SourceType source)
        : base(source != SourceType.Microphone, source == SourceType.Microphone,
            source == SourceType.Microphone ? "mic" : "loopback")
    {
    }
}
