namespace NortaRel.Core;

/// <summary>
/// Single-producer, single-consumer publication of staging-texture indices.
/// Two indices alternate, so the frame being read is never the one being
/// written.
/// </summary>
public sealed class FrameReadbackBufferSchedule
{
    /// <summary>
    /// Start copying the next frame into buffer 0 and make buffer 1 the first
    /// CPU-encodable frame. This lets native GDI/DXGI readback run one frame
    /// ahead of FFmpeg instead of waiting a full frame period before encoding
    /// begins, without ever overwriting the frame that software is reading.
    /// </summary>
    public int WriteIndex { get; private set; } = 1;

    public int ReadyIndex { get; private set; }

    public bool HasReadyFrame { get; private set; }

    /// <summary>
    /// Publishes the just-written frame. The first frame additionally yields a
    /// one-frame head start to immediately pipeline the next copy. Steady-state
    /// rotation then alternates the ready and write indices.
    /// </summary>
    public int AdvanceAfterCopy()
    {
        // On the first copy, the written index (1 after construction or Reset) becomes ready and
        // writing moves to the other index.
        if (!HasReadyFrame)
        {
            int readyFirst = WriteIndex;
            ReadyIndex = readyFirst;
            WriteIndex = readyFirst == 0 ? 1 : 0;
            HasReadyFrame = true;
            return readyFirst;
        }

        // In steady state the indices swap. The returned value is the new ready index, as on the
        // first copy.
        int previousReady = ReadyIndex;
        ReadyIndex = WriteIndex;
        WriteIndex = previousReady;
        return ReadyIndex;
    }

    public void Reset()
    {
        // These values must match the property initializers so that a reset schedule behaves
        // exactly like a new one.
        ReadyIndex = 0;
        WriteIndex = 1;
        HasReadyFrame = false;
    }
}
