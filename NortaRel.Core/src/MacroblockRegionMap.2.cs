/*
 * Marks which 16×16 target blocks are touched by dirty source rectangles after scaling them from
 * source to target resolution, then merges the marked blocks into rectangles clipped to the target
 * size. Build clears a block grid, MarkChangedBlocks sets one byte per touched block and counts
 * each block once, and Coalesce scans rows left to right. Coalesce turns each horizontal run into
 * a rectangle, or extends the rectangle directly above when the run has the same start and end.
 * All buffers are reused and only grown across calls, and Regions views them, so its contents
 * change with the next Build.
 */
namespace NortaRel.Core;

/// <summary>
/// Collapses dirty source rectangles into clipped target-space macroblock
/// regions.
/// </summary>
public sealed class MacroblockRegionMap
{
    public const int BlockSize = 16;
    public const int DefaultMaxRegions = 256;

    private readonly int _maxRegions;
    private int _regionCount;
    /// <summary>
    /// One byte per target block in row-major order, where 1 means dirty; only the first
    /// columns*rows entries are used.
    /// </summary>
    private byte[] _blocks = Array.Empty<byte>();
    private (int X, int Y, int Width, int Height)[] _regions = Array.Empty<(int, int, int, int)>();
    /// <summary>
    /// Run tables are indexed by a run's start column: RunEnd holds the exclusive end column and
    /// RunRegion holds the region index, or -1 where no run started. The previous tables hold the
    /// row above and the current tables hold the row being scanned; they swap after each row.
    /// </summary>
    private int[] _previousRunEnd = Array.Empty<int>();
    private int[] _previousRunRegion = Array.Empty<int>();
    private int[] _currentRunEnd = Array.Empty<int>();
    private int[] _currentRunRegion = Array.Empty<int>();

    public MacroblockRegionMap(int maxRegions = DefaultMaxRegions)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maxRegions);
        _maxRegions = maxRegions;
        // Starts with at most 64 slots and grows on demand, never beyond maxRegions.
        _regions = new (int, int, int, int)[Math.Min(maxRegions, 64)];
    }

    /// <summary>
    /// Rectangles from the last Build in target pixels; empty after a too-fragmented result.
    /// </summary>
    public ReadOnlyMemory<(int X, int Y, int Width, int Height)> Regions => _regions.AsMemory(0, _regionCount);

    public MacroblockRegionMapResult Build(ReadOnlySpan<(int X, int Y, int Width, int Height)> regions,
        int count, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        // The unsigned cast rejects negative counts and counts beyond the span in one comparison.
        if ((uint)count > (uint)regions.Length) throw new ArgumentOutOfRangeException(nameof(count));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetHeight);

        // Ceiling division: a 1920×1080 target gives 120 columns and 68 rows, 8160 blocks in all,
        // and the last row covers only 8 pixels.
        int columns = checked((targetWidth + BlockSize - 1) / BlockSize);
        int rows = checked((targetHeight + BlockSize - 1) / BlockSize);
        int totalBlocks = checked(columns * rows);
        EnsureCapacity(totalBlocks, columns);
        Array.Clear(_blocks, 0, totalBlocks);

        int changed = MarkChangedBlocks(regions, count, sourceWidth, sourceHeight, targetWidth, targetHeight, columns);
        // When more than maxRegions rectangles would be needed, the region list is dropped, but
        // changed-block counts are still reported.
        bool tooFragmented = !Coalesce(columns, rows, targetWidth, targetHeight);
        if (tooFragmented) _regionCount = 0;
        return new MacroblockRegionMapResult(
            RegionCount: _regionCount,
            ChangedBlocks: changed,
            TotalBlocks: totalBlocks,
            TooFragmented: tooFragmented,
            ChangedFraction: totalBlocks == 0 ? 0 : (double)changed / totalBlocks);
    }

    private int MarkChangedBlocks(ReadOnlySpan<(int X, int Y, int Width, int Height)> regions,
        int count, int sourceWidth, int sourceHeight, int targetWidth, int targetHeight, int columns)
    {
        int changed = 0;
        for (int i = 0; i < count; i++)
        {
            var r = regions[i];
            // Rectangles with zero or negative size are skipped; right and bottom are computed in
            // long so X+Width cannot overflow before clamping.
            if (r.Width <= 0 || r.Height <= 0) continue;
            long sourceRight = (long)r.X + r.Width;
            long sourceBottom = (long)r.Y + r.Height;
            int sourceX0 = Math.Clamp(r.X, 0, sourceWidth);
            int sourceY0 = Math.Clamp(r.Y, 0, sourceHeight);
            int sourceX1 = (int)Math.Clamp(sourceRight, 0, sourceWidth);
            int sourceY1 = (int)Math.Clamp(sourceBottom, 0, sourceHeight);
            if (sourceX1 <= sourceX0 || sourceY1 <= sourceY0) continue;

            // Left and top scale with floor. Example with source width 1920 and target width 1280:
            // source x 3..4 maps to 3*1280/1920 = 2 and (4*1280+1919)/1920 = 3.
            int targetX0 = (int)((long)sourceX0 * targetWidth / sourceWidth);
            int targetY0 = (int)((long)sourceY0 * targetHeight / sourceHeight);
            // Pack raises right/bottom even for one source pixel, so ceiling projection is
            // the exact ownership boundary for dirty target macroblocks.
            int targetX1 = (int)(((long)sourceX1 * targetWidth + sourceWidth - 1) / sourceWidth);
            int targetY1 = (int)(((long)sourceY1 * targetHeight + sourceHeight - 1) / sourceHeight);
            targetX0 = Math.Clamp(targetX0, 0, targetWidth);
            targetY0 = Math.Clamp(targetY0, 0, targetHeight);
            targetX1 = Math.Clamp(targetX1, 0, targetWidth);
            targetY1 = Math.Clamp(targetY1, 0, targetHeight);
            if (targetX1 <= targetX0 || targetY1 <= targetY0) continue;

            // Exclusive pixel edges become inclusive block indices; for example, pixels 10..40
            // cover columns 0 through 39/16 = 2.
            int firstColumn = targetX0 / BlockSize;
            int lastColumn = (targetX1 - 1) / BlockSize;
            int firstRow = targetY0 / BlockSize;
            int lastRow = (targetY1 - 1) / BlockSize;
            for (int row = firstRow; row <= lastRow; row++)
            {
                int rowBase = row * columns;
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int index = rowBase + column;
                    // Blocks that are already marked are skipped, so overlapping rectangles count
                    // each block once.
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
        // Resetting the previous row's table means row 0 has nothing above it to merge into.
        Array.Fill(_previousRunRegion, -1, 0, columns);
        Array.Fill(_currentRunRegion, -1, 0, columns);
        for (int row = 0; row < rows; row++)
        {
            // Each row starts with no runs; only start columns written in this row hold valid
            // entries.
            Array.Fill(_currentRunRegion, -1, 0, columns);
            int column = 0;
            while (column < columns)
            {
                if (_blocks[row * columns + column] == 0)
                {
                    column++;
                    continue;
                }
                int runStart = column;
                while (column < columns && _blocks[row * columns + column] != 0) column++;
                int runEnd = column;
                int region;
                // A run merges upward only when a run in the row above started and ended at the
                // same columns. Example: columns 2-4 dirty in rows 0 and 1 give one 48×32
                // rectangle, but columns 2-4 above columns 2-5 give two rectangles.
                if (_previousRunRegion[runStart] >= 0 && _previousRunEnd[runStart] == runEnd)
                {
                    region = _previousRunRegion[runStart];
                    var previous = _regions[region];
                    // Extending a region only moves its bottom edge, clipped to the target height.
                    int bottom = Math.Min(targetHeight, (row + 1) * BlockSize);
                    _regions[region] = (previous.X, previous.Y, previous.Width, bottom - previous.Y);
                }
                else
                {
                    // Returning false stops the scan at the first region past the limit, and Build
                    // then reports TooFragmented with zero regions.
                    if (_regionCount >= _maxRegions) return false;
                    EnsureRegionCapacity(_regionCount + 1);
                    int x = runStart * BlockSize;
                    int y = row * BlockSize;
                    // Clipping keeps edge blocks narrower than 16 pixels from reaching past the
                    // target.
                    int right = Math.Min(targetWidth, runEnd * BlockSize);
                    int bottom = Math.Min(targetHeight, (row + 1) * BlockSize);
                    region = _regionCount++;
                    _regions[region] = (x, y, right - x, bottom - y);
                }
                // Recording the run by its start column lets the next row find it by direct index.
                _currentRunEnd[runStart] = runEnd;
                _currentRunRegion[runStart] = region;
            }
            (_previousRunEnd, _currentRunEnd) = (_currentRunEnd, _previousRunEnd);
            (_previousRunRegion, _currentRunRegion) = (_currentRunRegion, _previousRunRegion);
        }
        return true;
    }

    private void EnsureCapacity(int totalBlocks, int columns)
    {
        // Buffers only grow; a smaller target reuses the larger arrays.
        if (_blocks.Length < totalBlocks) Array.Resize(ref _blocks, totalBlocks);
        // All four run tables are resized together, so checking one is enough.
        if (_previousRunEnd.Length >= columns) return;
        Array.Resize(ref _previousRunEnd, columns);
        Array.Resize(ref _previousRunRegion, columns);
        Array.Resize(ref _currentRunEnd, columns);
        Array.Resize(ref _currentRunRegion, columns);
    }

    private void EnsureRegionCapacity(int required)
    {
        if (_regions.Length >= required) return;
        // Growth doubles from at least 16 slots, capped at maxRegions; for example, 64 slots with
        // a limit of 256 grow to 128.
        int next = Math.Min(_maxRegions, Math.Max(required, Math.Max(BlockSize, _regions.Length * 2)));
        Array.Resize(ref _regions, next);
    }
}

/// <summary>
/// ChangedFraction is changed blocks over all target blocks; for example, 816 of 8160 gives 0.1.
/// </summary>
public readonly record struct MacroblockRegionMapResult(
    int RegionCount,
    int ChangedBlocks,
    int TotalBlocks,
    bool TooFragmented,
    double ChangedFraction);
