/*
 * Reduces a BGRA frame to a compact signature and grades a decoded frame's signature against the
 * source's. Compute samples 32 by 24 pixel positions. It averages each 4 by 4 block into a luma
 * byte and a colour-spread byte for each cell of the 8 by 6 grid, and adds dark and near-gray
 * percentages plus an edge total. Compare turns per-cell and whole-frame differences into a good,
 * warn, bad or invalid verdict. The two methods share no state.
 */
namespace NortaRel.Core;

/// <summary>
/// Compact structure that can cross the wire in diagnostic frames. The signature is an
/// analysis grid: 32 by 24 samples are reduced to 8 by 6 luma/chroma-activity cells. Sixteen
/// samples per cell are averaged first, preventing isolated text pixels from dominating.
/// </summary>
public static class VisualFrameDiagnostics
{
    public const int GridColumns = 8;
    public const int GridRows = 6;
    public const int ValuesPerCell = 2;
    public const int SignatureBytes = GridColumns * GridRows * ValuesPerCell;
    private const int SamplesPerAxis = 4;

    public static VisualFrameSignature Compute(
        ReadOnlySpan<byte> bgra,
        int stride,
        int width,
        int height)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        int minimumStride = checked(width * 4);
        ArgumentOutOfRangeException.ThrowIfLessThan(stride, minimumStride);
        // Only the last row's pixel bytes must exist, not a full final stride, and checked
        // arithmetic throws OverflowException on huge sizes.
        int required = checked((height - 1) * stride + minimumStride);
        if (bgra.Length < required)
            throw new ArgumentException("BGRA buffer is smaller than dimensions", nameof(bgra));

        var cells = new byte[SignatureBytes];
        int darkPixels = 0, lowSaturationPixels = 0, totalPixels = 0;
        int cellOffset = 0;
        for (int row = 0; row < GridRows; row++)
        {
            for (int column = 0; column < GridColumns; column++)
            {
                int lumaSum = 0, saturationSum = 0;
                for (int sy = 0; sy < SamplesPerAxis; sy++)
                {
                    // Sample i of 24 sits at (2i+1)/48 of the height, the centre of its band, so
                    // at 1080 rows i=0 gives y=22.
                    int oddNinetySixthY = (row * SamplesPerAxis + sy) * 2 + 1;
                    int y = Math.Min(height - 1, oddNinetySixthY * height / 48);
                    for (int sx = 0; sx < SamplesPerAxis; sx++)
                    {
                        int oddOneHundredTwentyEighthX = (column * SamplesPerAxis + sx) * 2 + 1;
                        // Likewise x sits at the centre of one of 32 columns, so a width of 1920
                        // gives x=30 for the first sample.
                        int x = Math.Min(width - 1, oddOneHundredTwentyEighthX * width / 64);
                        int offset = checked(y * stride + x * 4);
                        int b = bgra[offset], g = bgra[offset + 1], r = bgra[offset + 2];
                        // The weights sum to 256, so white stays 255, and saturation below is the
                        // spread between the largest and smallest channel.
                        int luma = (77 * r + 150 * g + 29 * b) >> 8;
                        int saturation = Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b));
                        lumaSum += luma;
                        saturationSum += saturation;
                        if (luma < 24) darkPixels++;
                        if (saturation < 10) lowSaturationPixels++;
                        totalPixels++;
                    }
                }
                // This is the average of 16 samples, quartered to 0..63, so an average of 200
                // stores 50.
                cells[cellOffset++] = (byte)(lumaSum / 16 >> 2);
                cells[cellOffset++] = (byte)(saturationSum / 16 >> 2);
            }
        }

        // Sums luma steps over 42 horizontal and 40 vertical neighbour pairs, which is at most
        // 82*63 = 5166.
        int edgeEnergy = 0;
        for (int row = 0; row < GridRows; row++)
        {
            for (int column = 0; column < GridColumns; column++)
            {
                int offset = (row * GridColumns + column) * ValuesPerCell;
                int luma = cells[offset];
                if (column + 1 < GridColumns)
                    edgeEnergy += Math.Abs(luma - cells[offset + ValuesPerCell]);
                if (row + 1 < GridRows)
                    edgeEnergy += Math.Abs(luma - cells[offset + GridColumns * ValuesPerCell]);
            }
        }

        // totalPixels is always 768, so the percentages round to nearest: 384 dark samples give
        // (38400+384)/768 = 50.
        return new VisualFrameSignature(
            cells,
            (byte)Math.Clamp((darkPixels * 100 + totalPixels / 2) / totalPixels, 0, 100),
            (byte)Math.Clamp((lowSaturationPixels * 100 + totalPixels / 2) / totalPixels, 0, 100),
            (ushort)Math.Min(ushort.MaxValue, edgeEnergy));
    }

    public static VisualFrameComparison Compare(VisualFrameSignature source, VisualFrameSignature decoded)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(decoded);
        var expected = source.Cells.Span;
        var actual = decoded.Cells.Span;
        // A signature of the wrong length reports all 48 cells mismatched.
        if (expected.Length != SignatureBytes || actual.Length != SignatureBytes)
            return new VisualFrameComparison("invalid", 0, 0, 0, 0, 48, 0, 0, 0);

        int totalLumaDifference = 0, totalSaturationDifference = 0;
        int maximumLumaDifference = 0, maximumSaturationDifference = 0, mismatchedCells = 0;
        for (int index = 0; index < SignatureBytes; index += ValuesPerCell)
        {
            int luma = Math.Abs(expected[index] - actual[index]);
            int saturation = Math.Abs(expected[index + 1] - actual[index + 1]);
            totalLumaDifference += luma;
            totalSaturationDifference += saturation;
            maximumLumaDifference = Math.Max(maximumLumaDifference, luma);
            maximumSaturationDifference = Math.Max(maximumSaturationDifference, saturation);
            // Thresholds are in 0..63 cell units, so 7 is about 28 of 255 luma levels.
            if (luma >= 7 || saturation >= 10)
                mismatchedCells++;
        }

        double lumaMean = totalLumaDifference / (double)(GridColumns * GridRows);
        double saturationMean = totalSaturationDifference / (double)(GridColumns * GridRows);
        int darkDifference = Math.Abs(source.DarkPercent - decoded.DarkPercent);
        int grayDifference = Math.Abs(source.GrayPercent - decoded.GrayPercent);
        int edgeDifference = Math.Abs(source.EdgeEnergy - decoded.EdgeEnergy);
        // A large shift in the dark share counts as a loss only when luma differences also show
        // it.
        bool deepDarkLoss = darkDifference >= 15
            && (mismatchedCells >= 2 || maximumLumaDifference >= 9 || lumaMean >= 2.5);
        // && binds tighter than ||, so the dark term reads darkDifference >= 25 && deepDarkLoss,
        // and a 30-point dark shift with no luma differences is only warn. The edge difference
        // never affects the verdict, and saturation affects it only through mismatchedCells.
        string health = mismatchedCells >= 6 || maximumLumaDifference >= 16
            || lumaMean >= 5.0 || darkDifference >= 25 && deepDarkLoss ? "bad"
            : mismatchedCells >= 2 || maximumLumaDifference >= 9 || lumaMean >= 2.5
            || darkDifference >= 15 || grayDifference >= 15 ? "warn"
            : "good";
        return new VisualFrameComparison(
            health, lumaMean, saturationMean, maximumLumaDifference,
            maximumSaturationDifference, mismatchedCells, darkDifference,
            grayDifference, edgeDifference);
    }
}
