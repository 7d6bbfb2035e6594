/*
 * Scales dirty rectangles from source pixels onto a 16×16 block grid laid over a target surface of
 * possibly different size, then merges the flagged blocks into a bounded list of rectangles. Build
 * validates its input, sizes and clears the scratch arrays, lets MarkChangedBlocks flag every
 * block a scaled rectangle touches, and then runs Coalesce. Coalesce scans row by row, turns each
 * horizontal run of flagged blocks into a rectangle, and stretches a rectangle downward when the
 * next row has a run with identical columns. If more than the region limit would be needed,
 * Regions is emptied and the result reports TooFragmented. Scratch arrays only grow and are reused
 * across calls.
 */
namespace NortaRel.Core;

/// <summary>
/// Converts source-dirty rectangles to target-space macroblocks and coalesces
/// changed runs into a bounded set. The scratch storage is allocated lazily and
/// then reused when the target geometry is stable.
/// </summary>
public sealed class MacroblockRegionMap
{
    public const int BlockSize = 16;
    public const int DefaultMaxRegions = 256;
    private readonly int _maxRegions;
    private int _regionCount;
    /// <summary>
    /// One byte per block in row-major order, nonzero when changed. Its length may exceed the
    /// current grid.
    /// </summary>
    private byte[] _blocks = Array.Empty<byte>();
    private (int X, int Y, int Width, int Height)[] _regions = Array.Empty<(int, int, int, int)>();
    /// <summary>
    /// These four arrays are indexed by a run's start column and hold the run's exclusive end
    /// column and region index, for the previous and current row. A region of -1 means no run
    /// starts at that column.
    /// </summary>
    private int[] _previousRunEnd = Array.Empty<int>();
    private int[] _previousRunRegion = Array.Empty<int>();
    private int[] _currentRunEnd = Array.Empty<int>();
    private int[] _currentRunRegion = Array.Empty<int>();

    public MacroblockRegionMap(int maxRegions = DefaultMaxRegions)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRegions);
        _maxRegions = maxRegions;
        // Initial capacity is the smaller of maxRegions and 64. EnsureRegionCapacity grows it
        // later, up to maxRegions.
        _regions = new (int X, int Y, int Width, int Height)[Math.Min(maxRegions, 64)];
    }

    /// <summary>Borrowed view of the regions published by the latest successful build.</summary>
    public ReadOnlyMemory<(int X, int Y, int Width, int Height)> Regions
        => _regions.AsMemory(0, _regionCount);

    public MacroblockRegionMapResult Build(
        ReadOnlySpan<(int X, int Y, int Width, int Height)> regions, int count,
        int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        // The unsigned comparison rejects both a negative count and a count beyond the span.
        if ((uint)count > (uint)regions.Length) throw new ArgumentOutOfRangeException(nameof(count));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        // Ceiling division. A 1920×1080 target gives 120 columns and 68 rows, so 8160 blocks in
        // total.
        int columns = checked(targetWidth + BlockSize - 1) / BlockSize;
        int rows = checked(targetHeight + BlockSize - 1) / BlockSize;
        int total = checked(columns * rows);
        EnsureCapacity(total, columns);
        // Only the first total entries are cleared, because the array may be larger from an
        // earlier geometry.
        Array.Clear(_blocks, 0, total);

        int changed = MarkChangedBlocks(regions, count, sourceWidth, sourceHeight, targetWidth, targetHeight, columns);
        bool fragmented = !Coalesce(columns, rows, targetWidth, targetHeight);
        // When fragmented, no regions are published, but ChangedBlocks and ChangedFraction still
        // describe the marked blocks.
        if (fragmented) _regionCount = 0;
        return new MacroblockRegionMapResult(_regionCount, changed, total, fragmented,
            total == 0 ? 0 : (double)changed / total);
    }

    private int MarkChangedBlocks(
        ReadOnlySpan<(int X, int Y, int Width, int Height)> regions, int count,
        int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, int columns)
    {
        int changed = 0;
        for (int i = 0; i < count; i++)
        {
            var dirty = regions[i];
            if (dirty.Width <= 0 || dirty.Height <= 0) continue;
            // Summing in long keeps X + Width from overflowing int before clamping.
            long right = (long)dirty.X + dirty.Width;
            long bottom = (long)dirty.Y + dirty.Height;
            int sx = Math.Clamp(dirty.X, 0, sourceWidth);
            int sy = Math.Clamp(dirty.Y, 0, sourceHeight);
            int ex = (int)Math.Clamp(right, 0, sourceWidth);
            int ey = (int)Math.Clamp(bottom, 0, sourceHeight);
            if (ex <= sx || ey <= sy) continue;

            // Left and top edges round down and right and bottom edges round up, so the target
            // span covers every touched pixel. Source 1920 to target 1280 with x from 10 to 11
            // gives 6 to 8.
            int tx = (int)((long)sx * targetWidth / sourceWidth);
            int ty = (int)((long)sy * targetHeight / sourceHeight);
            int tr = (int)(((long)ex * targetWidth + sourceWidth - 1) / sourceWidth);
            int tb = (int)(((long)ey * targetHeight + sourceHeight - 1) / sourceHeight);
            tx = Math.Clamp(tx, 0, targetWidth);
            ty = Math.Clamp(ty, 0, targetHeight);
            tr = Math.Clamp(tr, 0, targetWidth);
            tb = Math.Clamp(tb, 0, targetHeight);
            if (tr <= tx || tb <= ty) continue;

            // tr and tb are exclusive, so the last block comes from tr − 1. For example, tr = 8
            // gives column 0.
            int firstColumn = tx / BlockSize;
            int lastColumn = (tr - 1) / BlockSize;
            int firstRow = ty / BlockSize;
            int lastRow = (tb - 1) / BlockSize;
            for (int row = firstRow; row <= lastRow; row++)
            {
                int rowBase = row * columns;
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int index = rowBase + column;
                    // Only 0→1 transitions are counted, so overlapping rectangles don't
                    // double-count blocks.
                    if (_blocks[index] != 0) continue;
                    _blocks[index] = 1;
                    changed++;
                }
            }
        }
        return changed;
    }

    private bool Coalesce(int columns, int rows, int targetWidth, int targetHeight)
    {
        _regionCount = 0;
        Array.Fill(_previousRunRegion, -1, 0, columns);
        Array.Fill(_currentRunRegion, -1, 0, columns);
        for (int row = 0; row < rows; row++)
        {
            // After the swap at the end of each row, this array holds the region indices from two
            // rows back and must be reset. End values need no reset, because they are read only
            // where a region is set.
            Array.Fill(_currentRunRegion, -1, 0, columns);
            int column = 0;
            while (column < columns)
            {
                if (_blocks[row * columns + column] == 0) { column++; continue; }
                int start = column;
                while (column < columns && _blocks[row * columns + column] != 0) column++;
                int end = column;
                int region;
                // Merging requires the run above to have the same start and end. With columns 2–4
                // flagged in rows 0 and 1, one region (32, 0, 48, 32) results. If row 1 flags
                // columns 2–5 instead, a new region starts.
                if (_previousRunRegion[start] >= 0 && _previousRunEnd[start] == end)
                {
                    region = _previousRunRegion[start];
                    var old = _regions[region];
                    // The bottom is clamped to targetHeight. With height 1080, row 67 ends at 1080
                    // rather than 1088.
                    int newBottom = Math.Min(targetHeight, (row + 1) * BlockSize);
                    _regions[region] = (old.X, old.Y, old.Width, newBottom - old.Y);
                }
                else
                {
                    // Returns before allocating when the limit is reached. Build then reports the
                    // map as too fragmented.
                    if (_regionCount >= _maxRegions) return false;
                    EnsureRegionCapacity(_regionCount + 1);
                    int left = start * BlockSize;
                    int top = row * BlockSize;
                    int right = Math.Min(targetWidth, end * BlockSize);
                    int bottom = Math.Min(targetHeight, (row + 1) * BlockSize);
                    region = _regionCount++;
                    _regions[region] = (left, top, right - left, bottom - top);
                }
                _currentRunEnd[start] = end;
                _currentRunRegion[start] = region;
            }
            (_previousRunEnd, _currentRunEnd) = (_currentRunEnd, _previousRunEnd);
            (_previousRunRegion, _currentRunRegion) = (_currentRunRegion, _previousRunRegion);
        }
        return true;
    }

    private void EnsureCapacity(int totalBlocks, int columns)
    {
        // Storage only grows, so switching to a smaller geometry keeps the larger arrays.
        if (_blocks.Length < totalBlocks) Array.Resize(ref _blocks, totalBlocks);
        if (_previousRunEnd.Length >= columns) return;
        Array.Resize(ref _previousRunEnd, columns);
        Array.Resize(ref _previousRunRegion, columns);
        Array.Resize(ref _currentRunEnd, columns);
        Array.Resize(ref _currentRunRegion, columns);
    }

    private void EnsureRegionCapacity(int required)
    {
        if (_regions.Length >= required) return;
        // Capacity doubles, with a floor of 16 and a cap of maxRegions. A length of 64 with a cap
        // of 256 grows to 128.
        int next = Math.Min(_maxRegions, Math.Max(required, Math.Max(BlockSize, _regions.Length * 2)));
        Array.Resize(ref _regions, next);
    }
}

public readonly record struct MacroblockRegionMapResult(
    int RegionCount, int ChangedBlocks, int TotalBlocks,
    bool TooFragmented, double ChangedFraction);
