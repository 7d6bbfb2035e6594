namespace NortaRel.Core;

/// <summary>
/// A fixed native video canvas.
///
/// The canvas equals the native source size, so the complete source-pixel field is
/// shown. Nothing crops, zooms, or resizes the source.
/// </summary>
public static class FixedVideoCanvas
{
    /// <summary>
    /// Creates a canvas whose content rectangle is exactly the native source size.
    /// </summary>
    public static FixedVideoCanvasLayout Calculate(
        int sourceWidth,
        int sourceHeight)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        // The 8192 cap per side keeps width times height far from int overflow, though the area
        // check below is still done in long.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sourceWidth, NonNegotiableNortaRelContract.MaximumNativeWidth);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(sourceHeight, NonNegotiableNortaRelContract.MaximumNativeHeight);

        // RGBA receive + encoder margins remain bounded on a constrained client.
        if ((long)sourceWidth * sourceHeight > NonNegotiableNortaRelContract.MaximumNativePixels)
            throw new ArgumentOutOfRangeException(
                nameof(sourceWidth),
                "Resolucao nativa excede o limite seguro do encoder");

        // Canvas == native resolution: no crop, no zoom, no headroom margin.
        // Offsets stay in the layout so that point mapping remains generic.
        var canvasWidth = sourceWidth;
        var canvasHeight = sourceHeight;
        var offsetX = 0;
        var offsetY = 0;

        return new FixedVideoCanvasLayout(
            sourceWidth,
            sourceHeight,
            canvasWidth,
            canvasHeight,
            sourceWidth,
            sourceHeight,
            offsetX,
            offsetY);
    }

    /// <summary>
    /// Converts a coordinate expressed in fixed-canvas pixels into original-source
    /// coordinates. Returns <see langword="null"/> when the point is over the
    /// non-video background, never after clamping a background coordinate into image.
    /// </summary>
    public static (int X, int Y)? MapCanvasPointToSource(
        FixedVideoCanvasLayout layout,
        double canvasX,
        double canvasY)
    {
        var localX = canvasX - layout.OffsetX;
        var localY = canvasY - layout.OffsetY;

        // The right and bottom edges are inclusive; those points are clamped to the last source
        // pixel below.
        if (localX < 0 ||
            localY < 0 ||
            localX > layout.ContentWidth ||
            localY > layout.ContentHeight)
        {
            return null;
        }

        // Scale from content to source pixels; with the native layout this is the identity,
        // truncated, e.g. 1919.7 maps to 1919.
        var sourceX = Math.Clamp(
            (int)(localX / layout.ContentWidth * layout.SourceWidth),
            0,
            layout.SourceWidth - 1);
        var sourceY = Math.Clamp(
            (int)(localY / layout.ContentHeight * layout.SourceHeight),
            0,
            layout.SourceHeight - 1);

        return (sourceX, sourceY);
    }
}
