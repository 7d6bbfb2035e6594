/*
 * Reduces a BGRA frame to a fixed 96-byte signature and grades how far a decoded frame's signature
 * drifts from its source's. Compute samples 16 pixels in each cell of an 8×6 grid. It stores each
 * cell's mean luma and mean saturation scaled to 0–63, then adds whole-frame dark and
 * low-saturation percentages plus an edge sum over neighbouring cells' luma. Compare walks both
 * cell arrays pair by pair and maps the differences to "good", "warn" or "bad" through fixed
 * thresholds. Both methods are static and keep no state.
 */
namespace NortaRel.Core;

/// <summary>Compact, deterministic video-domain signature computed after BGRA capture/composition and compared with the host->privacy->viewer NV12 decode. No network field, frame, timestamp, pacing or speculative quality state is involved; it is diagnostic only.</summary>
public static class VisualFrameDiagnostics
{
    public const int GridColumns = 8;
    public const int GridRows = 6;
    public const int ValuesPerCell = 2; // luma (77R+150G+29B)/256 + local max-min colour saturation
    public const int SignatureBytes = GridColumns * GridRows * ValuesPerCell;

    private const int SamplesPerAxis = 4;

    public static VisualFrameSignature Compute(ReadOnlySpan<byte> bgra, int stride, int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        // Checked arithmetic makes an oversized width throw OverflowException rather than wrap the
        // row size.
        int rowBytes = checked(width * 4);
        ArgumentOutOfRangeException.ThrowIfLessThan(stride, rowBytes);
        // The last row needs only its pixel bytes, not a full stride: 1920×1080 at stride 7680
        // requires 1079·7680 + 7680 = 8,294,400 bytes.
        int required = checked((height - 1) * stride + rowBytes);
        if (bgra.Length < required) throw new ArgumentException("BGRA buffer is smaller than dimensions", nameof(bgra));
        var cells = new byte[SignatureBytes];
        int dark = 0, lowSaturation = 0, samples = 0;
        int write = 0;
        for (int cellRow = 0; cellRow < GridRows; cellRow++)
        {
            for (int cellColumn = 0; cellColumn < GridColumns; cellColumn++)
            {
                int luma = 0, saturation = 0;
                for (int sampleRow = 0; sampleRow < SamplesPerAxis; sampleRow++)
                {
                    // Odd numerators over 48 put samples at the centres of 24 equal strips; for
                    // height 1080 the sampled rows run from 22 to 1057.
                    int outY = (cellRow * SamplesPerAxis + sampleRow) * 2 + 1;
                    int y = Math.Min(height - 1, outY * height / (GridRows * SamplesPerAxis * 2));
                    for (int sampleColumn = 0; sampleColumn < SamplesPerAxis; sampleColumn++)
                    {
                        int outX = (cellColumn * SamplesPerAxis + sampleColumn) * 2 + 1;
                        int x = Math.Min(width - 1, outX * width / (GridColumns * SamplesPerAxis * 2));
                        int offset = checked(y * stride + x * 4);
                        int b = bgra[offset], g = bgra[offset + 1], r = bgra[offset + 2];
                        // The weights sum to 256, so the shifted luma stays within 0–255.
                        int value = (77 * r + 150 * g + 29 * b) >> 8;
                        int local = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
                        luma += value; saturation += local;
                        // The dark and low-saturation counts use raw per-pixel values and span all
                        // 768 samples, not single cells.
                        if (value < 24) dark++;
                        if (local < 10) lowSaturation++;
                        samples++;
                    }
                }
                // Averaging 16 samples and then dividing by 4 scales each cell value to 0–63.
                cells[write++] = (byte)(luma / (SamplesPerAxis * SamplesPerAxis) / 4);
                cells[write++] = (byte)(saturation / (SamplesPerAxis * SamplesPerAxis) / 4);
            }
        }
        // Edge energy sums absolute luma differences to the right and lower neighbours only: 82
        // pairs, so at most 82·63 = 5166, which fits in a ushort.
        int edge = 0;
        for (int row = 0; row < GridRows; row++)
        {
            for (int column = 0; column < GridColumns; column++)
            {
                int cell = (row * GridColumns + column) * ValuesPerCell;
                int value = cells[cell];
                if (column + 1 < GridColumns) edge += Math.Abs(value - cells[cell + ValuesPerCell]);
                if (row + 1 < GridRows) edge += Math.Abs(value - cells[cell + GridColumns * ValuesPerCell]);
            }
        }
        // Adding samples/2 rounds the percentages to the nearest whole number; for example, 100
        // dark samples out of 768 give 10384/768 = 13.
        return new VisualFrameSignature(cells, (byte)Math.Clamp((dark * 100 + samples / 2) / samples, 0, 100), (byte)Math.Clamp((lowSaturation * 100 + samples / 2) / samples, 0, 100), (ushort)Math.Min(ushort.MaxValue, edge));
    }

    public static VisualFrameComparison Compare(VisualFrameSignature source, VisualFrameSignature decoded)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(decoded);
        const int MeanDivisor = SignatureBytes / ValuesPerCell;
        var a = source.Cells.Span; var b = decoded.Cells.Span;
        // Wrong-length cell data yields "invalid", with all 48 cells counted as differing.
        if (a.Length != SignatureBytes || b.Length != SignatureBytes) return new VisualFrameComparison("invalid", 0, 0, 0, 0, SignatureBytes / ValuesPerCell, 0, 0, 0);
        int lumaTotal = 0, gradeTotal = 0, lumaMax = 0, gradeMax = 0, big = 0;
        for (int i = 0; i < SignatureBytes; i += ValuesPerCell)
        {
            int l = Math.Abs(a[i] - b[i]), g = Math.Abs(a[i + 1] - b[i + 1]);
            lumaTotal += l; gradeTotal += g; lumaMax = Math.Max(lumaMax, l); gradeMax = Math.Max(gradeMax, g);
            // A cell counts as markedly different when its luma moves by 7 or its saturation by 10
            // on the 0–63 scale.
            if (l >= 7 || g >= 10) big++;
        }
        double meanLuma = (double)lumaTotal / MeanDivisor;
        double meanGrade = (double)gradeTotal / MeanDivisor;
        int darkDelta = Math.Abs(source.DarkPercent - decoded.DarkPercent);
        int saturationDelta = Math.Abs(source.GrayPercent - decoded.GrayPercent);
        int edgeDelta = Math.Abs(source.EdgeEnergy - decoded.EdgeEnergy);
        bool severeFrozenGame = darkDelta >= 15 && (big >= 2 || lumaMax >= 9 || meanLuma >= 2.5);
        // Because severeFrozenGame already requires darkDelta ≥ 15, a darkDelta of 25 or more
        // makes the result bad only when a warn-level luma signal is also present. For example,
        // darkDelta 30 with 3 big cells is bad, while darkDelta 30 alone is warn. meanGrade,
        // gradeMax and edgeDelta are reported but do not enter the grade directly.
        string health = big >= 6 || lumaMax >= 16 || meanLuma >= 5 || (darkDelta >= 25 && severeFrozenGame) ? "bad" : (big >= 2 || lumaMax >= 9 || meanLuma >= 2.5 || darkDelta >= 15 || saturationDelta >= 15 ? "warn" : "good");
        return new VisualFrameComparison(health, meanLuma, meanGrade, lumaMax, gradeMax, big, darkDelta, saturationDelta, edgeDelta);
    }
}
