/*
 * Keeps per-frame capture metadata in three reusable slots selected by a caller-supplied buffer
 * index. Store or StoreFullQuality fills a slot and marks it pending. TryConsume hands the
 * contents out once and clears the flag, so a second consume of the same index fails until that
 * slot is stored again. The class takes no lock.
 */
using System;

namespace NortaRel.Core;

/// <summary>
/// Turns the GPU-readback fence index into the correct immutable metadata slot.
/// This removes the dependence on a separate C# write counter that can drift
/// from the native producer write parity.
/// </summary>
public sealed class FrameMetadataBufferSchedule
{
    /// <summary>
    /// Valid buffer indices are 0, 1 and 2.
    /// </summary>
    private readonly Slot[] _slots =
    [
        new Slot(),
        new Slot(),
        new Slot()
    ];

    public void Store(
        int bufferIndex,
        ReadOnlySpan<(int X, int Y, int Width, int Height)> regions,
        int regionCount,
        int sourceWidth,
        int sourceHeight,
        bool useRoi,
        bool forceKeyframe,
        bool visualRefreshKeyframe = false)
    {
        ValidateIndex(bufferIndex);
        // The unsigned comparison also rejects a negative count, since -1 becomes a very large
        // value.
        if ((uint)regionCount > (uint)regions.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(regionCount));
        }

        Slot slot = _slots[bufferIndex];
        // Without ROI, the supplied regions are ignored and nothing is copied.
        int retainedRegionCount = useRoi ? regionCount : 0;
        slot.EnsureCapacity(retainedRegionCount);
        if (retainedRegionCount > 0)
        {
            regions[..retainedRegionCount].CopyTo(slot.Regions);
        }

        slot.RegionCount = retainedRegionCount;
        slot.SourceWidth = sourceWidth;
        slot.SourceHeight = sourceHeight;
        // A ROI request with zero regions is stored as a full-frame update.
        slot.UseRoi = useRoi && retainedRegionCount > 0;
        slot.ForceKeyframe = forceKeyframe;
        slot.VisualRefreshKeyframe = visualRefreshKeyframe;
        slot.Pending = true;
    }

    /// <summary>
    /// Stores metadata for a bounded full-quality adaptive still. No retained
    /// dirty rectangles are associated with the slot.
    /// </summary>
    public void StoreFullQuality(
        int bufferIndex,
        int sourceWidth,
        int sourceHeight,
        bool forceKeyframe,
        bool visualRefreshKeyframe = false)
    {
        ValidateIndex(bufferIndex);
        Slot slot = _slots[bufferIndex];
        // Only the count is reset; old rectangles stay in the array but lie beyond the count that
        // TryConsume exposes.
        slot.RegionCount = 0;
        slot.SourceWidth = sourceWidth;
        slot.SourceHeight = sourceHeight;
        slot.UseRoi = false;
        slot.ForceKeyframe = forceKeyframe;
        slot.VisualRefreshKeyframe = visualRefreshKeyframe;
        slot.Pending = true;
    }

    public bool TryConsume(
        int bufferIndex,
        out BufferedFrameMetadata metadata)
    {
        ValidateIndex(bufferIndex);
        Slot slot = _slots[bufferIndex];
        if (!slot.Pending)
        {
            metadata = default;
            return false;
        }

        slot.Pending = false;
        // The returned memory points into the slot's own array rather than a copy, so a later
        // Store to the same index overwrites what the consumer sees.
        metadata = new BufferedFrameMetadata(
            slot.Regions.AsMemory(0, slot.RegionCount),
            slot.RegionCount,
            slot.SourceWidth,
            slot.SourceHeight,
            slot.UseRoi,
            slot.ForceKeyframe,
            slot.VisualRefreshKeyframe);
        return true;
    }

    public void Reset()
    {
        // Source sizes and grown region arrays are kept; only the flags and counts are cleared.
        foreach (Slot slot in _slots)
        {
            slot.Pending = false;
            slot.RegionCount = 0;
            slot.UseRoi = false;
            slot.ForceKeyframe = false;
            slot.VisualRefreshKeyframe = false;
        }
    }

    private void ValidateIndex(int bufferIndex)
    {
        if ((uint)bufferIndex >= (uint)_slots.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(bufferIndex));
        }
    }

    private sealed class Slot
    {
        public (int X, int Y, int Width, int Height)[] Regions = new (int X, int Y, int Width, int Height)[16];
        public int RegionCount;
        public int SourceWidth;
        public int SourceHeight;
        public bool UseRoi;
        public bool ForceKeyframe;
        public bool VisualRefreshKeyframe;
        public bool Pending;

        public void EnsureCapacity(int count)
        {
            if (count <= Regions.Length)
            {
                return;
            }

            // Growth at least doubles: a 16-entry array asked for 20 becomes 32, while a request
            // for 40 becomes 40.
            int newCapacity = Math.Max(count, Regions.Length * 2);
            Array.Resize(ref Regions, newCapacity);
        }
    }
}

public readonly record struct BufferedFrameMetadata(
    ReadOnlyMemory<(int X, int Y, int Width, int Height)> Regions,
    int RegionCount,
    int SourceWidth,
    int SourceHeight,
    bool UseRoi,
    bool ForceKeyframe,
    bool VisualRefreshKeyframe = false);
