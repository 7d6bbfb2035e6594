/*
 * Flags a presentation that carried no metadata: the metadata buffer size is zero while the
 * present time or the accumulated frame count is nonzero.
 */
namespace NortaRel.Core;

public static class DxgiFrameSignalPolicy
{
    public static bool IsPresentationWithoutMetadata(
        long lastPresentTime,
        uint accumulatedFrames,
        uint totalMetadataBufferSize)
    {
        return totalMetadataBufferSize == 0 && (lastPresentTime != 0 || accumulatedFrames != 0);
    }
}
