namespace NortaRel.Media.Audio;

/// <summary>
/// Captures the system sound (loopback of the default playback device), mixed with the default
/// microphone when <c>useMicCapture</c> is set, and delivers the mix as 20 ms Opus frames.
/// </summary>
internal sealed class AudioMixCaptureService : OpusCaptureSource
{
    internal AudioMixCaptureService(bool useMicCapture)
        : base(true, useMicCapture, useMicCapture ? "loopback+mic" : "loopback")
    {
    }
}
